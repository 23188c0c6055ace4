using System.Reactive.Linq;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider
{
    /// <summary>
    /// Caches the WebCat API key read from global app settings and rereads it only after a settings
    /// change has been published.
    /// </summary>
    public class CloudWebCatApiKeyProvider : IWebCatApiKeyProvider, IDisposable
    {
        private readonly GlobalAppSettings _appSettings;
        private readonly ILogger<CloudWebCatApiKeyProvider> _logger;
        private readonly IDisposable _appSettingsSubscription;

        private string? _apiKey;
        private readonly object _syncRoot = new();
        /// <summary>
        /// Starts true so the first call reads settings; the lock keeps this flag and _apiKey
        /// consistent between callers and the settings callback.
        /// </summary>
        private bool _refreshApiKey = true;

        public CloudWebCatApiKeyProvider(
            GlobalAppSettings appSettings,
            ILogger<CloudWebCatApiKeyProvider> logger)
        {
            _appSettings = appSettings;
            _logger = logger;

            _appSettingsSubscription = _appSettings.Subscribe(OnAppSettingsChanged);
        }

        public Task<string?> GetApiKeyAsync()
        {
            lock (_syncRoot)
            {
                if (_refreshApiKey)
                {
                    var oldApiKey = _apiKey;
                    _apiKey = _appSettings.GetSnapshot().Get<string?>("automaticCategoryAssignment.apiKey");
                    // Logs only when the value differs from the cached one, so repeated reloads of
                    // an unchanged key stay silent.
                    if (_apiKey != oldApiKey)
                    {
                        _logger.LogInformation(string.IsNullOrEmpty(_apiKey) ? "WebCat API key is not set" : "WebCat API key has been set");
                    }
                    // Cleared inside the lock, so a change notification arriving later sets it
                    // again and is not lost.
                    _refreshApiKey = false;
                }

                return Task.FromResult(_apiKey);
            }
        }

        public void Dispose()
        {
            // Stops settings notifications; without this the subscription keeps this instance
            // reachable from GlobalAppSettings.
            _appSettingsSubscription.Dispose();
        }

        private void OnAppSettingsChanged(IGlobalAppSettingsSnapshot snapshot)
        {
            lock (_syncRoot)
            {
                // Refresh on next GetApiKey call
                _refreshApiKey = true;
            }
        }
    }
}
