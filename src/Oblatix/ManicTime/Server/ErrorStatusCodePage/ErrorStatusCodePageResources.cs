/*
 * Loads the HTML error page from an embedded resource once, when the class is first used.
 */
using Oblatix.ManicTime.Shared;

namespace Oblatix.ManicTime.Server.ErrorStatusCodePage;

public static class ErrorStatusCodePageResources
{
    public static readonly string Error = ResourceHelper.GetStringResourceByFullName("Oblatix.ManicTime.Server.ErrorStatusCodePage.Error.html");
}
