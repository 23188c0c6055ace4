/*
 * Declares a UI request, requiring a user profile, whose response lists the teams and users
 * available for tag editing.
 */
using Oblatix.ManicTime.Shared.Mediator;
using Oblatix.ManicTime.Shared.Ui;

namespace Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Reports.TagEditor;

[UiRequest(UiRequestAccess.RequiresUserProfile)]
public record GetTeamsAndUsersForTagEditingRequest : IRequest<GetTeamsAndUsersForTagEditingResponse>;
