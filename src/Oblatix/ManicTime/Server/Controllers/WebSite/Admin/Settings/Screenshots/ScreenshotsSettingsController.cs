/*
 * Exposes read and save endpoints for screenshot settings under ui-api/screenshotsSettings, and
 * each one requires an authenticated caller who passes the EditScreenshotsSettings check. Reading
 * takes a fresh snapshot from GlobalAppSettings and returns the enabled flag, adding the directory
 * and retention days only when authentication is not OpenIdConnect. Saving does nothing under
 * OpenIdConnect. Otherwise it opens a global-scope updater, applies the change and commits it, and
 * the updater is disposed when its block ends.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Screenshots.Settings;
using System.Threading.Tasks;
using System.Threading;
using System;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Screenshots;

[Route("ui-api/screenshotsSettings")]
[Authorize]
public class ScreenshotsSettingsController : Controller
{
	private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
	private readonly IGlobalAppSettingsSnapshot _appSettingsSnapshot;
	private readonly GlobalAppSettings _globalAppSettings;

	public ScreenshotsSettingsController(IAuthorizationTokenAccessor authorizationTokenAccessor, IGlobalAppSettingsSnapshot appSettingsSnapshot, GlobalAppSettings globalAppSettings)
	{
		_authorizationTokenAccessor = authorizationTokenAccessor;
		_appSettingsSnapshot = appSettingsSnapshot;
		_globalAppSettings = globalAppSettings;
	}

	[HttpGet("")]
	public ScreenshotsSettingsViewModel GetScreenshotsSettings(CancellationToken cancellationToken)
	{
		var appSettingsSnapshot = _globalAppSettings.GetSnapshot();
		_authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditScreenshotsSettings);
		var screenshotSettings = appSettingsSnapshot.GetScreenshotsSettings();

		// Under OpenIdConnect only Enabled is filled, so Dir and KeepDays come back null.
		if (appSettingsSnapshot.AuthenticationType() != "OpenIdConnect")
		{
			return new ScreenshotsSettingsViewModel
			{
				Enabled = screenshotSettings.Enabled,
				KeepDays = screenshotSettings.KeepDays,
				Dir = screenshotSettings.Dir
			};
		}
		else
		{
			return new ScreenshotsSettingsViewModel
			{
				Enabled = screenshotSettings.Enabled,
			};
		}
	}

	[HttpPost("")]
	public async Task SaveScreenshotsSettings(bool screenshotsEnabled, string path, bool isPathDefault, int? daysLimitValue)
	{
		_authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditScreenshotsSettings);

		if (_appSettingsSnapshot.AuthenticationType() != "OpenIdConnect")
		{
			if (screenshotsEnabled)
			{
				using var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync();
				// Enabling replaces the whole settings object: a default path is stored as null,
				// and a null daysLimitValue is passed through unchanged.
				updater.SetScreenshotsSettings(new ScreenshotsSettings(true, isPathDefault ? null : path, null, daysLimitValue, true));
				await updater.CommitAsync();
			}
			else
			{
				using var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync();
				// Disabling changes only the flag and leaves the stored path and retention as they
				// were.
				updater.SetScreenshotsEnabled(screenshotsEnabled);
				await updater.CommitAsync();
			}
		}
	}
}

/// <summary>
/// Dir and KeepDays are nullable because the OpenIdConnect branch leaves them unset.
/// </summary>
public class ScreenshotsSettingsViewModel
{
	public bool Enabled { get; set; }
	public string? Dir { get; set; }
	public int? KeepDays { get; set; }
}
