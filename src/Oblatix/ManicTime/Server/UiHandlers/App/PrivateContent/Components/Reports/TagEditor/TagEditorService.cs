using System.Security.Cryptography;
using System.Text;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Timelines;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Teams;
using Oblatix.ManicTime.Shared.Mediator;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;
using Oblatix.ManicTime.Shared.Ui;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Reports.TagEditor;

/// <summary>
/// The tags of a user, of the users of a team, or, with neither, of the signed-in user.
/// </summary>
[UiRequest(UiRequestAccess.LoggedIn)]
public record GetTagEditorTagsRequest(int? UserId, int? TeamId) : IRequest<GetTagEditorTagsResponse>;

public record GetTagEditorTagsResponse(TagEditorDataModel Data);

public record TagEditorDataModel(TagEditorTagCombinationModel[] TagCombinations, TagEditorTagModel[] Tags);

public record GetTeamsAndUsersForTagEditingResponse(int[] TeamIds, int[] UserIds);

public class TagEditorService(ITimelineService timelineService, TeamDatabase teamDatabase, IUserDatabase userDatabase,
    TeamMembersChecker teamMembersChecker, IUserAccessor userAccessor, IAuthorizationTokenAccessor authorizationTokenAccessor)
{
    /// <summary>
    /// One may edit one's own tags when allowed to, everybody's with EditTimelines, and those of the
    /// members of teams in which one holds EditTimelines.
    /// </summary>
    public async Task<HashSet<int>> GetEditableUserIdsAsync(CancellationToken cancellationToken)
    {
        var me = userAccessor.User;
        var editable = new HashSet<int>();
        if (me.EditOwnTags)
            editable.Add(me.UserId);
        var members = authorizationTokenAccessor.Token.IsAuthorized(Operation.EditTimelines)
            ? (await userDatabase.GetUsersAsync(cancellationToken).ConfigureAwait(false)).Select(u => u.UserId)
            : (await teamMembersChecker.GetOtherTeamMembersCurrentUserIsAuthorizedAsync(Operation.EditTimelines, cancellationToken).ConfigureAwait(false)).Select(m => m.UserId);
        editable.UnionWith(members);
        return editable;
    }

    /// <summary>
    /// Of the team's members, or else of the user (oneself when not given), those whose tags one may edit.
    /// </summary>
    public async Task<int[]> GetUserIdsForTagEditingAsync(int? userId, int? teamId, CancellationToken cancellationToken)
    {
        var editable = await GetEditableUserIdsAsync(cancellationToken).ConfigureAwait(false);
        var asked = teamId is { } id
            ? await teamDatabase.GetMemberUserIdsAsync(id, cancellationToken).ConfigureAwait(false)
            : [userId ?? userAccessor.User.UserId];
        return asked.Where(editable.Contains).Distinct().ToArray();
    }

    /// <summary>
    /// Every team with EditTimelines, else the teams in which one's membership holds it.
    /// </summary>
    public async Task<int[]> GetTeamIdsForTagEditingAsync(CancellationToken cancellationToken)
    {
        var teams = authorizationTokenAccessor.Token.IsAuthorized(Operation.EditTimelines)
            ? await teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false)
            : await teamMembersChecker.GetTeamsCurrentUserIsAuthorizedAsync(Operation.EditTimelines, cancellationToken).ConfigureAwait(false);
        return teams.Select(t => t.Id).ToArray();
    }

    /// <summary>
    /// The tag combinations and single tags used on the user's tag timelines; null when the user has
    /// no tag timeline.
    /// </summary>
    public async Task<TagEditorData> GetTagEditorTags(int userId, CancellationToken cancellationToken)
    {
        var timelines = (await timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false))
            .Where(t => t.OwnerId == userId && t.Schema?.Type.Name == ChangeLogSchemas.Tag.Type.Name)
            .ToArray();
        if (timelines.Length == 0)
            return null;

        var uses = timelines.SelectMany(t => t.Tags).ToArray();
        var combinations = uses.GroupBy(u => (u.TagCombination, u.IsBillable)).Select(g => new TagEditorTagCombination(
                new TagEditorTagCombinationsTag(g.Key.TagCombination, g.Key.TagCombination, g.Key.IsBillable, null, 0, null),
                g.Max(u => u.StartTime + u.Duration), g.Count(), g.Sum(u => u.Duration), CommonId(g.Key.TagCombination)))
            .ToArray();
        var tags = uses.SelectMany(u => u.TagCombination.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).Select(name => (Name: name, Use: u)))
            .GroupBy(t => t.Name)
            .Select(g => new TagEditorTag(g.Key, g.Key, g.Max(t => t.Use.StartTime + t.Use.Duration), g.Count(), g.Sum(t => t.Use.Duration), CommonId(g.Key), null, 0, null))
            .ToArray();
        return new TagEditorData(combinations, tags);
    }

    /// <summary>
    /// The same text gets the same id for every user.
    /// </summary>
    private static int CommonId(string text) => BitConverter.ToInt32(SHA256.HashData(Encoding.UTF8.GetBytes(text))) & int.MaxValue;
}
