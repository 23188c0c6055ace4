using System;
using System.Linq;
using System.Runtime;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using System.DirectoryServices.AccountManagement;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Http;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Setup;

[Route("ui-api/setup")]
public class SetupController : Controller
{
	private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
	private readonly GlobalAppSettings _globalAppSettings;
	private readonly IUserDatabase _userDatabase;
	private readonly ILogger<SetupController> _logger;

	public SetupController(
		IAuthorizationTokenAccessor authorizationTokenAccessor,
		GlobalAppSettings globalAppSettings,
		IUserDatabase userDatabase,
		ILogger<SetupController> logger)
	{
		_authorizationTokenAccessor = authorizationTokenAccessor;
		_globalAppSettings = globalAppSettings;
		_userDatabase = userDatabase;
		_logger = logger;
	}

	[Authorize]
	[HttpGet("")]
	public DeploymentFileDto Get()
	{
		_authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);

		var deploymentContent = _globalAppSettings.GetSnapshot().GetDeploymentContent();
		LicenseValidator.Validate(deploymentContent, true);

		return deploymentContent;
	}

	[Authorize]
	[HttpGet("checkUser")]
	public async Task<object> CheckUser(
		string? clientUsername,
		string? clientPassword,
		bool updateClientPassword,
		CancellationToken cancellationToken)
	{
		_authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);

		// A null or empty username returns Invalid before any settings or database access.
		if (string.IsNullOrEmpty(clientUsername))
		{
			return ClientValidStatus.Invalid;
		}

		try
		{
			var appSettingsSnapshot = _globalAppSettings.GetSnapshot();
			if (appSettingsSnapshot.AuthenticationType() != "ManicTime")
			{
				// Example: "CORP\alice" splits into domain CORP and user alice, while "alice" or
				// "a\b\c" give 1 or 3 parts and are Invalid.
				var split = clientUsername.Split('\\');
				if (split.Length != 2)
				{
					return ClientValidStatus.Invalid;
				}

				// If the caller is not supplying a new password, the one stored in the deployment
				// content's Server section is checked instead, and it may be null when that
				// section is absent.
				if (!updateClientPassword)
				{
					var deploymentResult = _globalAppSettings.GetSnapshot()
						.GetDeploymentContent();
					LicenseValidator.Validate(deploymentResult, false);
					clientPassword = deploymentResult?.Server?.Password;
				}

				return CheckWindowsUser(split[0], split[1], clientPassword) ? ClientValidStatus.Valid : ClientValidStatus.Invalid;
			}

			// The username is lower-cased before being matched as a key of user type ManicTime.
			var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey("ManicTime", clientUsername.ToLower()), cancellationToken);
			if (users.Length == 0)
			{
				return ClientValidStatus.Invalid;
			}

			// Users exist but none is unlocked means UserLocked. If more than one unlocked match
			// exists, SingleOrDefault throws, and the catch below turns that into Invalid.
			var user = users.SingleOrDefault(a => a.LockSecret == null);
			return user != null ? ClientValidStatus.Valid : ClientValidStatus.UserLocked;
		}
		catch (Exception ex)
		{
			// Any failure is logged and reported as Invalid, not rethrown.
			_logger.LogError(ex, "Error checking user {user}", clientUsername);
			return ClientValidStatus.Invalid;
		}
	}

	[Authorize]
	[HttpPost("")]
	public object Post(CancellationToken cancellationToken)
	{
		_authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);

		Response.ContentType = MediaTypes.ApplicationJson;
		// The attachment header makes browsers save the response as ManicTimeTrackerSettings.json.
		Response.Headers.Append("Content-Disposition", "attachment; filename=ManicTimeTrackerSettings.json");

		// Missing deployment content or a missing Server section is created here, so the download
		// always has a server object.
		var deploymentResult = _globalAppSettings.GetSnapshot().GetDeploymentContent() ?? new DeploymentFileDto();
		var serverSettings = deploymentResult.Server ??= new ClientSettingsServerDto();
		serverSettings.Url ??= $"{Request.Scheme}://{Request.Host}";
		deploymentResult._override = "forbid";
		// Nulls are omitted and names camel-cased, so unset settings do not appear in the file.
		return Json(deploymentResult,
			new JsonSerializerSettings
			{
				Formatting = Formatting.Indented,
				NullValueHandling = NullValueHandling.Ignore,
				ContractResolver = new CamelCasePropertyNamesContractResolver()
			});
	}

	[SupportedOSPlatform("windows")]
	private bool CheckWindowsUser(string domain, string username, string?
	 password)
	{
		//Open Domain Context. if the domain is this computer's name, use machine context
		var domainContext = domain.EqualsIgnoringCase(Environment.MachineName) ? ContextType.Machine : ContextType.Domain;
		try
		{
			using var domainConnection = new PrincipalContext(domainContext, domain);
			return domainConnection.ValidateCredentials(username, password);
		}
		catch (Exception ex)
		{
			// Failures such as an unreachable domain are logged and count as invalid credentials.
			_logger.LogError(ex, "Error checking Windows user {user}", username);
			return false;
		}
	}
}

public class SetupPostViewModel
{
	public string? ServerUrl { get; set; }
	public string? DataFolderOption { get; set; }
	public string? DataFolder { get; set; }
	public string? LogOnAs { get; set; }
	public string? ClientUsername { get; set; }
	public string? ClientPassword { get; set; }
	public bool UpdateClientPassword { get; set; }
	public bool UpdatePassword { get; set; }
	public bool LogOnAsFollowingMtAuth { get; set; }
	public string? ClientUsernameMtAuth { get; set; }
	public bool SendAsFollowingUser { get; set; }
}
