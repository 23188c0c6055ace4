using Microsoft.AspNetCore.Builder;

namespace Oblatix.ManicTime.Server.Ui
{
    public static class UiConfigurationExtensions
    {
        /// <summary>
        /// Should be called in configuration after authentication middleware.
        /// Runs authentication for ui requests.
        /// </summary>
        public static IApplicationBuilder UseUi(this IApplicationBuilder app)
        {
            return app.UseMiddleware<UiRequestAuthenticationMiddleware>();
        }
    }
}
