/*
 * Converts stored email report settings in two directions. One path turns a settings record into
 * the mailing report model. The other splits a legacy report document into a settings record and a
 * send state record, which share the same Id.
 */
using Oblatix.ManicTime.Server.Mailing;
using Oblatix.ManicTime.Server.Mailing.EmailReport;
using Oblatix.ManicTime.Server.Mailing.Settings;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Time;

namespace Oblatix.ManicTime.Server.Settings;

public static class MailReportSettingsHelper
{
	/// <summary>
	/// Null input gives null. The recipient type and report type strings are parsed by the
	/// formatters.
	/// </summary>
	public static Mailing.EmailReport.EmailReport? ToServerMailReportSettings(EmailReportSettings? report)
	{
		if (report is null)
		{
			return null;
		}

		return new Mailing.EmailReport.EmailReport(
			report.Id,
			EmailReportRecipientTypeFormatter.ParseEmailReportRecipientType(report.RecipientType),
			report.TeamId,
			report.UserId,
			report.IsDailySelected,
			report.IsWeeklySelected,
			report.IsMonthlySelected,
			report.IsYearlySelected,
			report.Recipients,
			report.RecipientIds,
			report.TimeOfDay,
			EmailReportTypeFormatter.ParseMailReportType(report.MailReportType),
			report.OvertimeThreshold
		);
	}

	/// <summary>
	/// A legacy document always becomes a team report. It has no user, daily sending is off,
	/// RecipientIds is empty, the overtime threshold is 0, and there is no report type. Annual
	/// fields map to yearly fields, and Recipients is split into one entry per line. The state
	/// carries only the weekly, monthly and yearly last-send times.
	/// </summary>
	public static (EmailReportSettings ReportSettings, EmailReportStateWithLegacySettings StateSettings) ToSaveFormat(LegacyEmailReportWithStateDocument reportWithState)
	{
		var reportSettings = new EmailReportSettings(
			Id: reportWithState.Id,
			TeamId: reportWithState.TeamId,
			UserId: null,
			IsDailySelected: false,
			IsWeeklySelected: reportWithState.IsWeeklySelected,
			IsMonthlySelected: reportWithState.IsMonthlySelected,
			IsYearlySelected: reportWithState.IsAnnualSelected,
			Recipients: reportWithState.Recipients.SplitIntoLines(),
			RecipientIds: [],
			TimeOfDay: reportWithState.StartTime,
			RecipientType: null,
			OvertimeThreshold: 0,
			MailReportType: null
		);

		var reportStateSettings = new EmailReportStateWithLegacySettings(
			Id: reportWithState.Id,
			MonthlyLastSend: reportWithState.MonthlyLastSend,
			WeeklyLastSend: reportWithState.WeeklyLastSend,
			YearlyLastSend: reportWithState.AnnualLastSend
		);

		return (reportSettings, reportStateSettings);
	}
}
