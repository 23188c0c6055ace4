using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Shared.Users;
using Xunit;

namespace Server.Tests;

/// <summary>
/// The collection shares one running server with the other test classes, so data created here stays
/// visible to them.
/// </summary>
[Collection("Server")]
public class SettingsPagesTests(ServerFixture server)
{
    private static StringContent Json(string json) => new(json, Encoding.UTF8, "application/json");

    [Fact]
    public async Task LicencePageShowsTheTrialAndRefusesAMadeUpKey()
    {
        var admin = await server.AdminClient.Value;

        var trial = JObject.Parse(await admin.GetStringAsync("/ui-api/license"));
        Assert.Equal("trial", (string)trial["licenseType"]);
        Assert.Equal(6, (int)trial["quantity"]);

        (await admin.PostAsync("/ui-api/license", Json("""{"licenseType":"trial"}"""))).EnsureSuccessStatusCode();
        Assert.Equal("trial", (string)JObject.Parse(await admin.GetStringAsync("/ui-api/license"))["licenseType"]);

        var check = JObject.Parse(await admin.GetStringAsync("/ui-api/license/check?licenseName=Someone&licenseKey=MADEUP"));
        Assert.Equal("Invalid", (string)check["errorMessage"]);

        var post = await admin.PostAsync("/ui-api/license", Json("""{"licenseType":"license","licenseName":"Someone","licenseKey":"MADEUP"}"""));
        Assert.False(post.IsSuccessStatusCode);
        Assert.Equal("trial", (string)JObject.Parse(await admin.GetStringAsync("/ui-api/license"))["licenseType"]);

        var user = await server.UserClient.Value;
        // A user without admin rights gets no verdict at all, not even "Invalid".
        Assert.Null((string)JObject.Parse(await user.GetStringAsync("/ui-api/license/check?licenseName=a&licenseKey=b"))["errorMessage"]);
    }

    [Fact]
    public async Task SetupGivesDeploymentSettingsTheTrackerFileAndChecksUsers()
    {
        var admin = await server.AdminClient.Value;
        Assert.NotNull(JObject.Parse(await admin.GetStringAsync("/ui-api/setup"))["server"]);

        var file = await admin.PostAsync("/ui-api/setup", null);
        // The header may be parsed onto the content or left on the response, so both places are
        // checked.
        Assert.Contains("attachment", file.Content.Headers.ContentDisposition?.ToString() ?? string.Join(",", file.Headers.GetValues("Content-Disposition")));
        var fileBody = JObject.Parse(await file.Content.ReadAsStringAsync());
        Assert.Equal(server.Url, (string)fileBody["server"]!["url"]);
        Assert.Equal("forbid", (string)fileBody["_override"]);

        var users = server.Resolve<IUserDatabase>();
        // A user with a lock secret counts as locked.
        await users.CreateAsync(new ServerUser { UserKey = "locked@example.com", LockSecret = "x" }, default);
        await users.CreateAsync(new ServerUser { UserKey = "active@example.com" }, default);

        async Task<ClientValidStatus> Check(string name)
            => (ClientValidStatus)int.Parse(await admin.GetStringAsync("/ui-api/setup/checkUser?clientUsername=" + name));

        // An empty name is Invalid rather than an error.
        Assert.Equal(ClientValidStatus.Invalid, await Check(""));
        Assert.Equal(ClientValidStatus.Invalid, await Check("nobody@example.com"));
        // This differs in case from the stored key, so the lookup ignores case.
        Assert.Equal(ClientValidStatus.UserLocked, await Check("Locked@example.com"));
        Assert.Equal(ClientValidStatus.Valid, await Check("active@example.com"));

        var user = await server.UserClient.Value;
        Assert.Equal(HttpStatusCode.Forbidden, (await user.PostAsync("/ui-api/setup", null)).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await user.GetAsync("/ui-api/setup/checkUser?clientUsername=active@example.com")).StatusCode);
    }

    [Fact]
    public async Task ScreenshotSettingsAreEnabledWithFolderAndDaysOrDisabled()
    {
        var admin = await server.AdminClient.Value;

        (await admin.PostAsync("/ui-api/screenshotsSettings?screenshotsEnabled=true&path=/shots&isPathDefault=false&daysLimitValue=7", null)).EnsureSuccessStatusCode();
        var enabled = JObject.Parse(await admin.GetStringAsync("/ui-api/screenshotsSettings"));
        // Folder and day limit come back as posted.
        Assert.Equal((true, "/shots", 7), ((bool)enabled["enabled"], (string)enabled["dir"], (int)enabled["keepDays"]));

        (await admin.PostAsync("/ui-api/screenshotsSettings?screenshotsEnabled=false", null)).EnsureSuccessStatusCode();
        Assert.False((bool)JObject.Parse(await admin.GetStringAsync("/ui-api/screenshotsSettings"))["enabled"]);

        // A plain user is refused even reading the settings, not just changing them.
        Assert.Equal(HttpStatusCode.Forbidden, (await (await server.UserClient.Value).GetAsync("/ui-api/screenshotsSettings")).StatusCode);
    }
}
