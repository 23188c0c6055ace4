using System.Net;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Shared.Users;
using Xunit;

namespace Server.Tests;

[Collection("Server")]
public class SignInTests(ServerFixture server)
{
    [Fact]
    public async Task PasswordFromResetPasswordHardGivesATokenThatOpensAuthorizeEndpoints()
    {
        var (_, response) = await server.CreateUserAndSignInAsync(admin: false);
        var body = JObject.Parse(await response.Content.ReadAsStringAsync());
        Assert.Equal("bearer", (string)body["token_type"]);

        // Without a bearer token the same endpoint answers 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.Client.GetAsync("/ui-api/license")).StatusCode);
        var client = new HttpClient { BaseAddress = new Uri(server.Url), DefaultRequestHeaders = { Authorization = new("Bearer", (string)body["access_token"]) } };
        Assert.True((await client.GetAsync("/ui-api/license")).IsSuccessStatusCode);
    }

    [Fact]
    public async Task ForgottenPasswordIsResetWithTheSecretAndTheNewOneSignsIn()
    {
        var (user, _) = await server.CreateUserAndSignInAsync(admin: false, password: "old");
        var users = server.Resolve<IUserService>();
        await users.ForgetPasswordAsync(new ManicTimeUser(user.Username, passwordResetSecret: "reset"), default);
        // Once a reset is requested, the old password stops working before any new one is set.
        Assert.Equal(HttpStatusCode.BadRequest, (await server.SignInAsync(user.Username, "old")).StatusCode);

        // The reset carries the same secret that was given when the password was forgotten.
        await users.ResetPasswordAsync(new ManicTimeUser(user.Username, null, "new", "t", "c", passwordResetSecret: "reset"), default);

        var response = await server.SignInAsync(user.Username, "new");
        Assert.NotNull((string)JObject.Parse(await response.Content.ReadAsStringAsync())["access_token"]);
    }

    [Fact]
    public async Task WrongPasswordGetsAnOAuthErrorAndNoToken()
    {
        var (_, response) = await server.CreateUserAndSignInAsync(admin: false, signInPassword: "wrong");

        var body = JObject.Parse(await response.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Equal("invalid_grant", (string)body["error"]);
        Assert.Null(body["access_token"]);
    }

    [Fact]
    public async Task AdminTokenPassesEditSettingsChecksAndAPlainUsersDoesNot()
    {
        var trial = new StringContent("""{"licenseType":"trial"}""", System.Text.Encoding.UTF8, "application/json");

        Assert.Equal(HttpStatusCode.Forbidden, (await (await server.UserClient.Value).PostAsync("/ui-api/license", trial)).StatusCode);
        // A plain user may read the licence endpoint, which answers with no content, but may not
        // post to it.
        Assert.Equal(HttpStatusCode.NoContent, (await (await server.UserClient.Value).GetAsync("/ui-api/license")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await (await server.AdminClient.Value).PostAsync("/ui-api/license", trial)).StatusCode);
    }

    [Fact]
    public async Task ArchivedUserGetsTheArchivedError()
    {
        var (user, response) = await server.CreateUserAndSignInAsync(admin: false);
        // The token was issued before archiving, so the archived state is checked on each request,
        // not only at sign-in.
        await server.Resolve<IUserDatabase>().SaveAsync(user.Archive(), default);
        var token = (string)JObject.Parse(await response.Content.ReadAsStringAsync())["access_token"];
        var client = new HttpClient { BaseAddress = new Uri(server.Url), DefaultRequestHeaders = { Authorization = new("Bearer", token) } };

        var archived = await client.GetAsync("/ui-api/license");

        Assert.Equal(HttpStatusCode.Forbidden, archived.StatusCode);
        Assert.Contains("UserArchived", await archived.Content.ReadAsStringAsync());
    }
}
