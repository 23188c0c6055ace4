using Oblatix.ManicTime.Shared.Mediator;

namespace Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Reports.TagEditor;

public class GetTeamsAndUsersForTagEditingRequestHandler(TagEditorService tagEditorService)
    : IRequestHandler<GetTeamsAndUsersForTagEditingRequest, GetTeamsAndUsersForTagEditingResponse>
{
    public async Task<GetTeamsAndUsersForTagEditingResponse> Handle(GetTeamsAndUsersForTagEditingRequest request, CancellationToken cancellationToken)
    {
        var teamIds = await tagEditorService.GetTeamIdsForTagEditingAsync(cancellationToken).ConfigureAwait(false);
        var userIds = await tagEditorService.GetEditableUserIdsAsync(cancellationToken).ConfigureAwait(false);
        return new GetTeamsAndUsersForTagEditingResponse(teamIds, userIds.Order().ToArray());
    }
}
