namespace Oblatix.ManicTime.Server.Security;

public enum Operation
{
    UiAccess,
    UiReportsAccess,
    ApiAccess,
    ViewUsers,
    EditSettings,
    EditScreenshotsSettings,
    CreateSetup,
    EditTimelines,
}
