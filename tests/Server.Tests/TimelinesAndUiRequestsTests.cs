using System.Dynamic;
using System.Net;
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Timelines;
using Oblatix.ManicTime.Server.LegacyTimelines;
using Oblatix.ManicTime.Server.Links;
using Oblatix.ManicTime.Server.Resources;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Ui;
using Oblatix.ManicTime.Server.Web;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;
using Oblatix.ManicTime.Shared.Users;
using Xunit;

namespace Server.Tests;

[Collection("Server")]
public class TimelinesAndUiRequestsTests(ServerFixture server)
{
    private static StringContent Json(string json) => new(json, Encoding.UTF8, "application/json");

    /// <summary>
    /// A random key keeps users apart on the shared server; EditOwnTags lets them edit their own
    /// tags.
    /// </summary>
    private async Task<ServerUser> UserWithTagTimelineAsync(string key, string deviceName, params TimelineTag[] tags)
    {
        var user = await server.Resolve<IUserDatabase>().CreateAsync(new ServerUser { UserKey = Guid.NewGuid().ToString(), EditOwnTags = true }, default);
        await server.Resolve<ITimelineService>().SaveTimelineAsync(new Timeline { TimelineKey = key, OwnerId = user.UserId, DeviceName = deviceName, Schema = ChangeLogSchemas.Tag, Tags = tags }, default);
        return user;
    }

    [Fact]
    public async Task TagEditorRequestMergesTheTagsOfTheUsersOneMayEdit()
    {
        var a = await UserWithTagTimelineAsync(Guid.NewGuid().ToString(), "A", new TimelineTag("x, y", false, 100, 10), new TimelineTag("x", true, 200, 5));
        var b = await UserWithTagTimelineAsync(Guid.NewGuid().ToString(), "B", new TimelineTag("x, y", false, 300, 20));
        var team = await server.Resolve<TeamDatabase>().SaveAsync(new Team(0, "T", [new(a.UserId, []), new(b.UserId, [])]), default);
        var admin = await server.AdminClient.Value;

        var teamData = JObject.Parse(await (await admin.PostAsync("/ui-api/requests/GetTagEditorTagsRequest", Json($$"""{"teamId":{{team.Id}}}"""))).Content.ReadAsStringAsync())["data"]!;
        var xy = teamData["tagCombinations"]!.Single(c => (string)c["tag"]!["tagCombination"] == "x, y");
        // "x, y" is used once by each user, giving a total of 10 + 20 = 30. The latest use ends at
        // 300 + 20 = 320.
        Assert.Equal((2, 30.0, 320.0), ((int)xy["numberOfUses"], (double)xy["totalTime"], (double)xy["lastUsedTime"]));
        Assert.Equal(2, teamData["tagCombinations"]!.Count());
        // Tag x counts every combination holding it: twice in "x, y" and once alone.
        Assert.Equal(3, (int)teamData["tags"]!.Single(t => (string)t["name"] == "x")["numberOfUses"]);

        var userData = JObject.Parse(await (await admin.PostAsync("/ui-api/requests/GetTagEditorTagsRequest", Json($$"""{"userId":{{b.UserId}}}"""))).Content.ReadAsStringAsync())["data"]!;
        // Asked for one user, only that user's single combination is merged.
        Assert.Single(userData["tagCombinations"]!);

        var plain = await server.UserClient.Value;
        var notEditable = JObject.Parse(await (await plain.PostAsync("/ui-api/requests/GetTagEditorTagsRequest", Json($$"""{"userId":{{b.UserId}}}"""))).Content.ReadAsStringAsync())["data"]!;
        // The plain user may not edit b, so nothing is listed rather than the request being
        // refused.
        Assert.Empty(notEditable["tags"]!);

        Assert.Equal(HttpStatusCode.Unauthorized, (await server.Client.PostAsync("/ui-api/requests/GetTagEditorTagsRequest", Json("{}"))).StatusCode);
    }

    [Fact]
    public async Task TeamsAndUsersForTagEditingFollowEditTimelinesOnTheTokenOrInTheTeam()
    {
        var (plain, plainClient) = await server.PlainUser.Value;
        var editedByPlain = await server.Resolve<IUserDatabase>().CreateAsync(new ServerUser { UserKey = Guid.NewGuid().ToString() }, default);
        var notEditedByPlain = await server.Resolve<IUserDatabase>().CreateAsync(new ServerUser { UserKey = Guid.NewGuid().ToString() }, default);
        var teams = server.Resolve<TeamDatabase>();
        var editing = await teams.SaveAsync(new Team(0, "Editing", [new(plain.UserId, [Operation.EditTimelines]), new(editedByPlain.UserId, [])]), default);
        var viewing = await teams.SaveAsync(new Team(0, "Viewing", [new(plain.UserId, [Operation.ViewUsers]), new(notEditedByPlain.UserId, [])]), default);
        const string path = "/ui-api/requests/GetTeamsAndUsersForTagEditingRequest";

        var forPlain = JObject.Parse(await (await plainClient.PostAsync(path, Json("{}"))).Content.ReadAsStringAsync());
        // Only teams where the caller has EditTimelines count; a ViewUsers right does not.
        Assert.Equal(new[] { editing.Id }, forPlain["teamIds"]!.Values<int>());
        // Users are the caller plus the members of those teams, ordered by id.
        Assert.Equal(new[] { plain.UserId, editedByPlain.UserId }.Order(), forPlain["userIds"]!.Values<int>());

        var forAdmin = JObject.Parse(await (await (await server.AdminClient.Value).PostAsync(path, Json("{}"))).Content.ReadAsStringAsync());
        Assert.Equal((await teams.GetAllAsync(default)).Select(t => t.Id), forAdmin["teamIds"]!.Values<int>());
        Assert.Contains(viewing.Id, forAdmin["teamIds"]!.Values<int>());
        Assert.Equal((await server.Resolve<IUserDatabase>().GetUsersAsync(default)).Select(u => u.UserId).Order(), forAdmin["userIds"]!.Values<int>());

        Assert.Equal(HttpStatusCode.Unauthorized, (await server.Client.PostAsync(path, Json("{}"))).StatusCode);
    }

    [Fact]
    public async Task StartEndReportGivesEachVisibleUsersFirstStartAndLastEndOfTheChosenDays()
    {
        static TimelineTag Entry(int day, int fromMinute, int toMinute)
        {
            var start = new DateTime(2026, 3, day).AddMinutes(fromMinute);
            // Times are built in the local zone so their days match the report's. Duration is in
            // seconds.
            return new(Guid.NewGuid().ToString(), false, new DateTimeOffset(start, TimeZoneInfo.Local.GetUtcOffset(start)).ToUnixTimeSeconds(), (toMinute - fromMinute) * 60);
        }
        // 2 March 2026 is a Monday; Tuesday is left out by the days of the week, Thursday by the range.
        var a = await UserWithTagTimelineAsync(Guid.NewGuid().ToString(), "A", Entry(2, 720, 990), Entry(2, 480, 600), Entry(3, 540, 1020), Entry(5, 0, 60));
        var b = await UserWithTagTimelineAsync(Guid.NewGuid().ToString(), "B", Entry(4, 450, 930));
        var team = await server.Resolve<TeamDatabase>().SaveAsync(new Team(0, "T", [new(a.UserId, []), new(b.UserId, [])]), default);
        const string path = "/ui-api/requests/StartEndReportsRequest";

        var report = JObject.Parse(await (await (await server.AdminClient.Value).PostAsync(path,
            Json($$"""{"from":"2026-03-02","to":"2026-03-04","teamId":{{team.Id}},"daysOfWeek":"Monday, 3"}"""))).Content.ReadAsStringAsync());
        // Start is the first start and end the last end of the day, and duration is end minus
        // start. For example, 990 min is 59400 s and 480 min is 28800 s, a difference of 30600,
        // which includes the gap between the two entries.
        Assert.Equal(new[] { $"{a.UserId} 2026-03-02 28800 59400 30600", $"{b.UserId} 2026-03-04 27000 55800 28800" },
            report["items"]!.Select(i => $"{i["userId"]} {i["day"]} {i["startTime"]} {i["endTime"]} {i["duration"]}"));
        var header = report["header"]!;
        // Averages over both rows: (28800 + 27000) / 2 = 27900, (59400 + 55800) / 2 = 57600, and
        // (30600 + 28800) / 2 = 29700.
        Assert.Equal((27900, 57600, 29700, false), ((int)header["averageStartTime"], (int)header["averageEndTime"], (int)header["averageDuration"], (bool)header["requiredPresenceEnabled"]));
        // Without required presence, the lateness total is null rather than zero.
        Assert.Equal(JTokenType.Null, header["totalLateForWork"]!.Type);

        var (plain, plainClient) = await server.PlainUser.Value;
        var hidden = JObject.Parse(await (await plainClient.PostAsync(path,
            Json($$"""{"from":"2026-03-01","to":"2026-03-31","userIds":["{{a.UserId}}","{{plain.UserId}}"],"daysOfWeek":""}"""))).Content.ReadAsStringAsync());
        // User a is not visible to the plain user, and the plain user has no entries, so nothing
        // is listed.
        Assert.Empty(hidden["items"]!);
        // With no rows the averages are null rather than zero.
        Assert.Equal(JTokenType.Null, hidden["header"]!["averageStartTime"]!.Type);
    }

    [Fact]
    public async Task MergeMovesTheTagsIntoTheServerTagTimelineAndRefusesTheWrongOnes()
    {
        var source = Guid.NewGuid().ToString();
        var serverTimeline = Guid.NewGuid().ToString();
        var user = await UserWithTagTimelineAsync(source, "Laptop", new TimelineTag("a", false, 1, 1));
        await server.Resolve<ITimelineService>().SaveTimelineAsync(new Timeline { TimelineKey = serverTimeline, OwnerId = user.UserId, Schema = ChangeLogSchemas.Tag, Tags = [new("b", false, 2, 2)] }, default);
        var lonely = Guid.NewGuid().ToString();
        await UserWithTagTimelineAsync(lonely, "Laptop");
        var admin = await server.AdminClient.Value;

        // Merging needs admin rights.
        Assert.Equal(HttpStatusCode.Forbidden, (await (await server.UserClient.Value).PostAsync($"/ui-api/myTimelines/{source}/merge", null)).StatusCode);
        (await admin.PostAsync($"/ui-api/myTimelines/{source}/merge", null)).EnsureSuccessStatusCode();

        var timelines = server.Resolve<ITimelineService>();
        Assert.Null(await timelines.GetTimelineAsync(source, default));
        // The source's tags are appended after the target's, and the source timeline is removed.
        Assert.Equal(new[] { "b", "a" }, (await timelines.GetTimelineAsync(serverTimeline, default)).Tags.Select(t => t.TagCombination));

        var same = await admin.PostAsync($"/ui-api/myTimelines/{serverTimeline}/merge", null);
        Assert.Equal(HttpStatusCode.Forbidden, same.StatusCode);
        Assert.Contains("Cannot merge same timeline!", await same.Content.ReadAsStringAsync());
        // The owner of this timeline has no second tag timeline to merge into, so a "not found"
        // message comes back.
        var missing = await admin.PostAsync($"/ui-api/myTimelines/{lonely}/merge", null);
        Assert.Contains("not found", await missing.Content.ReadAsStringAsync());
        // An unknown timeline key gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.PostAsync("/ui-api/myTimelines/unknown/merge", null)).StatusCode);
    }

    [Fact]
    public async Task LinksAreAbsoluteWithFilledPlaceholdersAndTheApiHomeListsThem()
    {
        // The path base must show up in every absolute link.
        var context = new DefaultHttpContext { Request = { Scheme = "https", Host = new HostString("example.com"), PathBase = "/mt" } };
        var uris = new Uris(new UrlHelper(new HttpContextAccessor { HttpContext = context }));

        Assert.Equal("https://example.com/mt/api/timelines/k/activities?fromTime=2026-01-02T03:04:05&toTime=2026-01-03T00:00:00&updatedAfterTimestamp=7",
            uris.TimelineUpdatedActivities("k", new DateTime(2026, 1, 2, 3, 4, 5), new DateTime(2026, 1, 3), new RandomSequence(7)));
        // Without a sequence, the updatedAfterTimestamp parameter is left out.
        Assert.Equal("https://example.com/mt/api/timelines/k/activities?fromTime=2026-01-02T03:04:05&toTime=2026-01-03T00:00:00",
            uris.TimelineUpdatedActivities("k", new DateTime(2026, 1, 2, 3, 4, 5), new DateTime(2026, 1, 3), null));
        Assert.Equal("https://example.com/mt/api/screenshots/e/list?updatedAfterTimestamp=9", uris.ListScreenshotsUpdates("e", "9"));

        var home = JObject.Parse(await server.Client.GetStringAsync("/api"));
        Assert.Contains(home["links"]!, l => (string)l["href"] == server.Url + "/api/timelines");
    }

    [Fact]
    public void LegacyEntityValuesAndTextData()
    {
        var folders = new Dictionary<string, Change> { ["f"] = new(11, null) };
        var groups = new Dictionary<string, Change> { ["g"] = new(12, null) };
        var groupLists = new Dictionary<string, Change> { ["l"] = new(13, null) };

        Assert.Equal(new EntityValues { ["name"] = "F", ["key"] = "k" }, LegacyEntityValueFactory.CreateFolder(new("F", null, "k")));
        // The name in the text data wins over the plain name, and "f" maps to folder id 11 through
        // the folder changes. The IsOvernightActivity value is not carried into the values.
        var group = LegacyEntityValueFactory.CreateGroup(new("<TagGroupTextData><Name>FromText</Name><IsOvernightActivity>x</IsOvernightActivity></TagGroupTextData>", "G", "red", null, null, null, "f", null), folders);
        Assert.Equal(new EntityValues { ["name"] = "FromText", ["color"] = "red", ["folderId"] = 11 }, group);
        Assert.Equal(new[] { 12 }, LegacyEntityValueFactory.CreateGroupList(new(null, ["g"]), groups)["groupIds"]);
        var start = new DateTime(2026, 1, 1, 8, 0, 0);
        // The text data starts with a byte order mark and is still read.
        var activity = LegacyEntityValueFactory.CreateActivity(new(start, start.AddHours(1), "\ufeff<A><RelatedActivityId>5</RelatedActivityId></A>", "Act", "g", "l", true), true, groups, groupLists);
        Assert.Equal((5, "Act", 12, 13, true), ((int)activity!["relatedActivityId"], (string)activity["name"], (int)activity["groupId"], (int)activity["groupListId"], (bool)activity["isActive"]));
        // An activity whose start equals its end gives no values.
        Assert.Null(LegacyEntityValueFactory.CreateActivity(new(start, start, null, "Act", null, null, true), true, groups, groupLists));

        var other = new ExpandoObject();
        other.TryAdd("color", "blue");
        var textData = LegacyEntityTextDataHelper.GetTextDataFromActivity(ChangeLogSchemas.Tag.Type.Name, "Activity", 5, "notes", other);
        // Element order is fixed, and reading the text back gives camelCase keys.
        Assert.Equal("<TagActivityTextData><Color>blue</Color><RelatedActivityId>5</RelatedActivityId><Notes>notes</Notes></TagActivityTextData>", textData);
        Assert.Equal(new Dictionary<string, object> { ["color"] = "blue", ["relatedActivityId"] = 5, ["notes"] = "notes" }, LegacyEntityTextDataHelper.GetValuesFromTextData(textData).ToDictionary());
        Assert.Null(LegacyEntityTextDataHelper.GetTextDataFromGroup("Unknown/Schema", "Group", other));
        Assert.Null(LegacyEntityTextDataHelper.GetTextDataFromGroup(ChangeLogSchemas.Tag.Type.Name, "Group", null));
    }

    [Fact]
    public void EntityValuesAreWrittenAsAnObjectAndReadBackWithTheMvcJsonSettings()
    {
        var serializer = JsonSerializer.Create(server.Services.GetRequiredService<IOptions<MvcNewtonsoftJsonOptions>>().Value.SerializerSettings);
        // Newtonsoft reads JSON integers back as Int64, so 11L is needed for the values to compare
        // equal after the round trip.
        var values = new EntityValues { ["name"] = "F", ["folderId"] = 11L, ["isActive"] = true };
        var json = new StringWriter();

        serializer.Serialize(json, values);

        Assert.Equal("""{"name":"F","folderId":11,"isActive":true}""", json.ToString());
        Assert.Equal(values, serializer.Deserialize<EntityValues>(new JsonTextReader(new StringReader(json.ToString()))));
    }

    [Fact]
    public void ScreenshotSizeShrinksIntoTheThumbnailBoxButNeverGrows()
    {
        // The size is scaled by one sixth into the 320 by 200 box, keeping 16:9.
        Assert.Equal(new ScreenshotSizeModel(320, 180), ScreenshotSizeModel.GetScreenshotSize(1920, 1080));
        // This size is already inside the box, so it is left as is.
        Assert.Equal(new ScreenshotSizeModel(200, 100), ScreenshotSizeModel.GetScreenshotSize(200, 100));
        // An unknown size gives the full box.
        Assert.Equal(new ScreenshotSizeModel(320, 200), ScreenshotSizeModel.GetScreenshotSize(null, null));
    }

    [Fact]
    public async Task UiRequestResultsAreWrittenAJsonLineAnItem()
    {
        var stream = new MemoryStream();

        await new[] { new { Name = "a" }, new { Name = "b" } }.ToAsyncEnumerable().WriteToNdJsonStreamAsync(stream);

        // Names are camelCased, and every item, the last too, ends with a bare LF.
        Assert.Equal("{\"name\":\"a\"}\n{\"name\":\"b\"}\n", Encoding.UTF8.GetString(stream.ToArray()));
    }
}
