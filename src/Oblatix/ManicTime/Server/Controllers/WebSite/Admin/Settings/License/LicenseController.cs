/*
 * Serves the admin license settings under ui-api/license. GET returns the current license as a
 * view model, GET check validates a proposed name and key without saving anything, and POST stores
 * a license or switches to trial. Every action needs the EditSettings operation; the two reads
 * return null or LicenseCheckResult.Null when it is missing, while POST asserts it. The three
 * license services come from the service provider in the constructor.
 */
using System;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License;

[Route("ui-api/license")]
[Microsoft.AspNetCore.Authorization.Authorize]
public class LicenseController : Controller
{
    private readonly LicenseDataProvider _licenseDataProvider;
    private readonly LicenseEvaluator _licenseReader;
    private readonly LicenseSettingsUpdater _licenseWriter;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

    public LicenseController(IServiceProvider serviceProvider, IAuthorizationTokenAccessor authorizationTokenAccessor)
    {
        _licenseDataProvider = serviceProvider.GetRequiredService<LicenseDataProvider>();
        _licenseReader = serviceProvider.GetRequiredService<LicenseEvaluator>();
        _licenseWriter = serviceProvider.GetRequiredService<LicenseSettingsUpdater>();
        _authorizationTokenAccessor = authorizationTokenAccessor;
    }

    [HttpGet]
    public LicenseViewModel Get()
    {
        // Unauthorized callers get an empty body rather than an error.
        if (!_authorizationTokenAccessor.Token.IsAuthorized(Operation.EditSettings))
            return null;

        var license = _licenseReader.Evaluate();
        if (license == null)
            return null;

        // A key of kind None is reported as a trial; only the user limit is filled in, with no
        // name, key or expiry.
        if (license.Kind.Kind == LicenseKeyKind.None)
        {
            return new LicenseViewModel
            {
                LicenseType = "trial",
                Quantity = license.Details.MaxUsers
            };
        }

        // The DateOnly expiry becomes a DateTime at midnight, and LicenseKeyHash is filled from
        // the Organization detail.
        return new LicenseViewModel
        {
            LicenseType = "license",
            LicenseName = license.Kind.Name,
            LicenseKey = license.Kind.Value,
            FreeUpgradeExpirationDate = license.Details.ExpiryDate?.ToDateTime(TimeOnly.MinValue),
            Quantity = license.Details.MaxUsers,
            LicenseKeyHash = license.Details.Organization
        };
    }

    [HttpGet("check")]
    public LicenseCheckResult Check(string licenseName, string licenseKey)
    {
        if (!_authorizationTokenAccessor.Token.IsAuthorized(Operation.EditSettings))
            return LicenseCheckResult.Null;

        try
        {
            // Name and key are trimmed before lookup; a null model means the key did not validate.
            var licenseCheckModel = _licenseDataProvider.GetLicenseCheckModel(licenseName?.Trim(), licenseKey?.Trim());
            if (licenseCheckModel == null)
                return LicenseCheckResult.InvalidLicenseKey;

            // A key that validates but is disabled is reported as Expired.
            if (licenseCheckModel.IsDisabled)
                return LicenseCheckResult.Expired;

            return new LicenseCheckResult(null, licenseCheckModel.ExpiryDate?.ToDateTime(TimeOnly.MinValue), licenseCheckModel.MaxUsers);
        }
        catch (Infralution.SHA1EncryptionNotSupportedException)
        {
            // When the lookup throws the SHA1-not-supported exception, a specific error code is
            // returned instead of failing the request.
            return LicenseCheckResult.SHA1NotSupported;
        }
    }
    
    [HttpPost]
    public async Task Post([FromBody] LicensePostViewModel viewModel, CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditSettings);
        
        LicenseKey license;
        // Only the literal types license and trial are accepted; any other value, including null,
        // returns without saving anything.
        switch (viewModel.LicenseType)
        {
            case "license":
                license = LicenseKey.Create(viewModel.LicenseName, viewModel.LicenseKey);
                break;
            
            case "trial":
                license = LicenseKey.Empty;
                break;

            default:
                return;
        }

        await _licenseWriter.UpdateLicenseAsync(license, cancellationToken);
    }
}
