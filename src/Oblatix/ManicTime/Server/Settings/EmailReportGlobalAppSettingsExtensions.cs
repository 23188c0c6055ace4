/*
 * Removes stored email reports that no longer belong to a kept team or user, and keeps the saved
 * send state in step with the reports. The team and user entry points each pass a filter to one
 * shared routine. The filter returns null to drop a report, or a replacement record to change it.
 * The routine rewrites both the reports and the state only when something was dropped or replaced.
 */
using EmailReportsSettings = Oblatix.ManicTime.Server.Settings.GlobalAppSettingsExtensions;
using Oblatix.ManicTime.Server.Mailing.Settings;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.TimeProviders;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.Settings;

public static class EmailReportGlobalAppSettingsExtensions
{
	public static void CollectTeamEmailReportGarbage(this IGlobalAppSettingsUpdater updater, IReadOnlySet<int> teamIdsToKeep, ILogger logger, TimeProvider timeProvider)
	{
		CollectEmailReportGarbage(updater, reportToKeep, logger);

		// A report with no TeamId is always kept. A report with a TeamId is dropped when that team
		// is not in the keep set.
		EmailReportSettings? reportToKeep(EmailReportSettings report)
		{
			if (report.TeamId is not null)
			{
				if (!teamIdsToKeep.Contains(report.TeamId.Value))
				{
					return null;
				}
			}

			return report;
		}
	}

	public static void CollectUserEmailReportGarbage(this IGlobalAppSettingsUpdater updater, int deleteForUserId, ILogger logger, TimeProvider timeProvider)
	{
		CollectEmailReportGarbage(updater, reportToKeep, logger);

		EmailReportSettings? reportToKeep(EmailReportSettings report)
		{
			if (report.UserId == deleteForUserId)
			{
				return null;
			}

			// A `with` expression always builds a new record, so every report that survives this
			// filter counts as changed.
			return report with { RecipientIds = report.RecipientIds?.Where(n => n != deleteForUserId).ToArray() };
		}
	}

	private static void CollectEmailReportGarbage(this IGlobalAppSettingsUpdater updater, Func<EmailReportSettings, EmailReportSettings?> reportToKeep, ILogger logger)
	{
		var anythingDeleted = false;
		// ToArray runs the lazy iterator here, so anythingDeleted is set before the check below.
		// Without it, the flag would still be false and the method would return early.
		var emailReports = EnumerateNotNullEmailReports().ToArray();

		if (!anythingDeleted)
		{
			return;
		}

		// ToDictionary throws if two stored states share an Id.
		var emailReportStateById = EmailReportsSettings.GetEmailReportingStateReports(
				updater,
				updater.GetTimeZoneInfoOrLocal()
			)
			.ToDictionary(i => i.Id);

		// Only the states of surviving reports are kept. WhereNotNull drops reports that have no
		// stored state.
		var emailStates = emailReports
			.Select(a => emailReportStateById.GetValueOrDefault(a.Id))
			.WhereNotNull()
			.ToArray();

		EmailReportsSettings.SetEmailReportingReports(updater, emailReports.ToArray());
		EmailReportsSettings.SetEmailReportingStateReports(updater, emailStates, updater.GetTimeZoneInfoOrLocal());

		IEnumerable<EmailReportSettings> EnumerateNotNullEmailReports()
		{
			foreach (var report in EmailReportsSettings.GetEmailReportingReports(updater))
			{
				var reportToKeepVal = reportToKeep(report);

				if (reportToKeepVal is not null)
				{
					if (!ReferenceEquals(reportToKeepVal, report))
					{
						anythingDeleted = true;
					}

					yield return reportToKeepVal;
					continue;
				}

				anythingDeleted = true;
				logger.LogInformation("Deleting email report '{EmailReport}' because it is not associated with any team or user", report);
			}
		}
	}
}
