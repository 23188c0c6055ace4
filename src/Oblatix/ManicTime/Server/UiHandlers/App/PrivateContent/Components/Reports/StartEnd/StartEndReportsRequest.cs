/*
 * Defines the start/end report request, which only logged-in users may send; the mediator answers
 * it with a StartEndReportsResponse.
 */
using Oblatix.ManicTime.Shared.Mediator;
using Oblatix.ManicTime.Shared.Ui;

namespace Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Reports.StartEnd;

[UiRequest(UiRequestAccess.LoggedIn)]
public record StartEndReportsRequest(DateOnly From, DateOnly To, int? TeamId, string[] UserIds, int GroupBy, string DaysOfWeek) : IRequest<StartEndReportsResponse>;
