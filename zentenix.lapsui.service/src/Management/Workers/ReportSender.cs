/*
 * Runs as a scheduled management task that, when the report schedule says a run is due, builds up
 * to four report emails and sends each one as a single message to the semicolon-separated
 * recipient list from configuration. The four reports cover expired passwords, missing passwords,
 * justification requests and authorisation events. RunWorkerTask first resolves the search root DN
 * and the system language into fields, because the two directory reports read the DN and all four
 * emails are built in that language. Each report method checks its own bit in the report selection
 * flags and fetches at most the configured maximum rows, starting at offset 0. Each one also
 * catches its own exceptions, so one failing report does not stop the others. Once all four have
 * been attempted, the run is marked as done.
 */
using zentenix.activedirectory.Computers;
using zentenix.lapsui.configuration;
using zentenix.lapsui.db;
using zentenix.lapsui.service.Email.EmailReports;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using zentenix.log;
using zentenix.system;
using zentenix.system.Localization;

namespace zentenix.lapsui.service.Management.Workers
{
	class ReportSender : ManagementWorkerTask
	{
		public override string Name
		{
			get { return "Scheduled Report Sender"; }
		}

		public override string Key
		{
			get { return "ReportSender"; }
		}

		/// <summary>
		/// Root DN under which both directory reports search. It is reloaded on every due run, from
		/// configuration or, when that is blank, from the domain lookup in RunWorkerTask.
		/// </summary>
		private string ReportEntryPointDN;
		/// <summary>
		/// Language handed to every report email built during one run. It is assigned in
		/// RunWorkerTask before any report method is called, and the report methods rely on that
		/// order.
		/// </summary>
		private Language SystemLanguage;

		public ReportSender() : base()
		{
			// This only sets how often the task checks. The work proceeds only when
			// IsReportEmailerJobPending returns true, so this is a polling interval, not the
			// report interval.
			this.ExecuteFrequencyMins = 10;
			this.StartupDelayMins = 10;
		}

		/// <summary>
		/// Sends the expired-password report. ReportEmailMinProximityMins is passed to the query as
		/// a TimeSpan of minutes; for example, 90 becomes 1 hour 30 minutes.
		/// </summary>
		private void ReportComputersWithExpiredPassword()
		{
			try
			{
				// Bitwise flag test: the report runs only when the ExpiredLAPS bit is set,
				// whatever other bits are also set.
				if((configuration.Worker.ReportEmailReports & configuration.Worker.ReportEmailerReportSelect.ExpiredLAPS) ==
					configuration.Worker.ReportEmailerReportSelect.ExpiredLAPS)
				{
					TimeSpan proximityTS = new TimeSpan(0, configuration.Worker.ReportEmailMinProximityMins, 0);
					DomainComputer.ReportComputerInfoList reportComputerInfoList = DomainComputer.GetComputersWithExpiredLAPSPassword(
						this.ReportEntryPointDN, configuration.ActiveDirectory.ExcludeNonWindowsDevicesFromReports, proximityTS,
						configuration.ActiveDirectory.DomainComputerQueryConfig(true), 0, configuration.Worker.ReportEmailMaxResults);

					// A null or empty result sends no email and only logs zero, so recipients
					// receive nothing on quiet runs.
					if(reportComputerInfoList != null && reportComputerInfoList.Records != null && reportComputerInfoList.Records.Count > 0)
					{
						// Logs the number of fetched rows, which is capped by
						// ReportEmailMaxResults. The uncapped TotalRecordCount is passed to the
						// email separately.
						this.WorkerLog(string.Format("Computers with an expired password for report: {0}", reportComputerInfoList.Records.Count), LogCat.Information);

						List<EReportExpiredLAPS.ReportEntry> entries = new List<EReportExpiredLAPS.ReportEntry>();

						foreach(DomainComputer.ReportComputerInfo record in reportComputerInfoList.Records)
						{
							entries.Add(new EReportExpiredLAPS.ReportEntry() { DistinguishedName = record.DistinguishedName, DateTime = record.ExpiryDate });
						}

						EReportExpiredLAPS eReportExpiredLAPS = new EReportExpiredLAPS(entries, reportComputerInfoList.TotalRecordCount, this.SystemLanguage);
						// Builds one message addressed to all recipients together rather than a
						// copy per recipient.
						eReportExpiredLAPS.SendToEachRecipientIndividually = false;
						// Split keeps empty entries, so a list such as "one;two;" yields three
						// entries, and the empty one is still passed to AddRecipient.
						string[] toAddresses = configuration.Worker.ReportEmailerToAddresses.Split(';');

						foreach(string address in toAddresses)
						{
							eReportExpiredLAPS.AddRecipient(address);
						}

						// A false result is only logged; the run is still marked as done
						// afterwards.
						if(eReportExpiredLAPS.Send())
						{
							this.WorkerLog(string.Format("Expired password report email sent."), LogCat.Information);
						}
						else
						{
							this.WorkerLog("Failed to send expired password report email to one or more recipients!.", LogCat.Error);
						}
					}
					else
					{
						this.WorkerLog(string.Format("Computers with an expired password for report: 0 (None)"), LogCat.Information);
					}
				}
			}
			catch(Exception ex)
			{
				// Catches every exception so the remaining reports and MarkReportEmailAsRun still
				// execute.
				Log.WriteException("Exception collecting or sending expired password report email.", ex);
			}
		}

		/// <summary>
		/// Follows the same flow as the expired-password report, but without a proximity window.
		/// The email carries only the distinguished name of each computer.
		/// </summary>
		private void ReportComputersWithNoPassword()
		{
			try
			{
				if((configuration.Worker.ReportEmailReports & configuration.Worker.ReportEmailerReportSelect.NoLAPS) ==
					configuration.Worker.ReportEmailerReportSelect.NoLAPS)
				{
					DomainComputer.ReportComputerInfoList reportComputerInfoList = DomainComputer.GetComputersWithNoLAPSPassword(this.ReportEntryPointDN,
						configuration.ActiveDirectory.ExcludeNonWindowsDevicesFromReports,
						configuration.ActiveDirectory.DomainComputerQueryConfig(true), 0, configuration.Worker.ReportEmailMaxResults);

					if(reportComputerInfoList != null && reportComputerInfoList.Records != null && reportComputerInfoList.Records.Count > 0)
					{
						this.WorkerLog(string.Format("Computers with no password for report: {0}", reportComputerInfoList.Records.Count), LogCat.Information);

						List<string> records = new List<string>();

						foreach(DomainComputer.ReportComputerInfo record in reportComputerInfoList.Records)
						{
							records.Add(record.DistinguishedName);
						}

						EReportNoLAPS eReportNoLAPS = new EReportNoLAPS(records, reportComputerInfoList.TotalRecordCount, this.SystemLanguage);
						eReportNoLAPS.SendToEachRecipientIndividually = false;
						string[] toAddresses = configuration.Worker.ReportEmailerToAddresses.Split(';');

						foreach(string address in toAddresses)
						{
							eReportNoLAPS.AddRecipient(address);
						}

						if(eReportNoLAPS.Send())
						{
							this.WorkerLog(string.Format("No password report email sent."), LogCat.Information);
						}
						else
						{
							this.WorkerLog("Failed to send no password report email to one or more recipients!.", LogCat.Error);
						}
					}
					else
					{
						this.WorkerLog(string.Format("Computers with no password for report: 0 (None)"), LogCat.Information);
					}
				}
			}
			catch(Exception ex)
			{
				Log.WriteException("Exception collecting or sending no password report email.", ex);
			}
		}

		/// <summary>
		/// Reports justification entries recorded since ReportEmailerLastCheck, read from the
		/// history database rather than from the directory.
		/// </summary>
		private void ReportJustifications()
		{
			try
			{
				if((configuration.Worker.ReportEmailReports & configuration.Worker.ReportEmailerReportSelect.Justifications) ==
					configuration.Worker.ReportEmailerReportSelect.Justifications)
				{
					// Counts every matching event with no upper date bound, while Get fetches at
					// most ReportEmailMaxResults of them. For example, 250 events with a maximum
					// of 100 gives 100 entries and a count of 250.
					long recordCount = LAPSDB.History.Actions.HLJustificationAction.Count(configuration.Worker.ReportEmailerLastCheck, null);
					IReadOnlyList<LAPSDB.History.Actions.HLJustificationAction> events = LAPSDB.History.Actions.HLJustificationAction.Get(
						configuration.Worker.ReportEmailerLastCheck, null, 0, configuration.Worker.ReportEmailMaxResults);

					// Emptiness is judged on the fetched list, not on recordCount.
					if(events != null && events.Count > 0)
					{
						// Unlike the directory reports, this logs the full count rather than the
						// number of fetched rows.
						this.WorkerLog(string.Format("Justification requests since last report run: {0}", recordCount), LogCat.Information);

						List<EReportJustification.ReportEntry> entries = new List<EReportJustification.ReportEntry>();

						foreach(LAPSDB.History.Actions.HLJustificationAction item in events)
						{
							entries.Add(new EReportJustification.ReportEntry() { 
								DateTime = item.EventDate, 
								Username = item.Username, 
								Hostname = item.Hostname, 
								Justification = item.Justification 
							});
						}

						EReportJustification eReportJustification = new EReportJustification(entries, recordCount, this.SystemLanguage);
						eReportJustification.SendToEachRecipientIndividually = false;
						string[] toAddresses = configuration.Worker.ReportEmailerToAddresses.Split(';');

						foreach(string address in toAddresses)
						{
							eReportJustification.AddRecipient(address);
						}

						if(eReportJustification.Send())
						{
							this.WorkerLog(string.Format("No justification report email sent."), LogCat.Information);
						}
						else
						{
							this.WorkerLog("Failed to send justification report email to one or more recipients!.", LogCat.Error);
						}
					}
					else
					{
						this.WorkerLog(string.Format("Justification requests since last report run: 0 (None)"), LogCat.Information);
					}
				}
			}
			catch(Exception ex)
			{
				Log.WriteException("Exception collecting or sending justification report email.", ex);
			}
		}

		/// <summary>
		/// Mirrors ReportJustifications for authorisation events. Each entry also gets its action
		/// converted to text through HistoryLog.ActionToString.
		/// </summary>
		private void ReportAuthorisationSystem()
		{
			try
			{
				if((configuration.Worker.ReportEmailReports & configuration.Worker.ReportEmailerReportSelect.AuthorisationSystem) ==
					configuration.Worker.ReportEmailerReportSelect.AuthorisationSystem)
				{
					long recordCount = LAPSDB.History.Actions.HLAuthorisationAction.Count(configuration.Worker.ReportEmailerLastCheck, null);
					IReadOnlyList<LAPSDB.History.Actions.HLAuthorisationAction> events = LAPSDB.History.Actions.HLAuthorisationAction.Get(
						configuration.Worker.ReportEmailerLastCheck, null, 0, configuration.Worker.ReportEmailMaxResults);

					if(events != null && events.Count > 0)
					{
						this.WorkerLog(string.Format("Authorisation Request events since last report run: {0}", recordCount), LogCat.Information);

						List<EReportAuthorisationSystem.ReportEntry> entries = new List<EReportAuthorisationSystem.ReportEntry>();

						foreach(LAPSDB.History.Actions.HLAuthorisationAction item in events)
						{
							entries.Add(new EReportAuthorisationSystem.ReportEntry()
							{
								DateTime = item.EventDate,
								Username = item.Username,
								EventType = LAPSDB.History.HistoryLog.ActionToString(item.Action),
								Hostname = item.Hostname,
								Justification = item.Justification
							});
						}

						EReportAuthorisationSystem eReportAuthorisationSystem = new EReportAuthorisationSystem(entries, recordCount, this.SystemLanguage);
						eReportAuthorisationSystem.SendToEachRecipientIndividually = false;
						string[] toAddresses = configuration.Worker.ReportEmailerToAddresses.Split(';');

						foreach(string address in toAddresses)
						{
							eReportAuthorisationSystem.AddRecipient(address);
						}

						if(eReportAuthorisationSystem.Send())
						{
							this.WorkerLog(string.Format("No Authorisation Request event report email sent."), LogCat.Information);
						}
						else
						{
							this.WorkerLog("Failed to send Authorisation Request event report email to one or more recipients!.", LogCat.Error);
						}
					}
					else
					{
						this.WorkerLog(string.Format("Authorisation Request events since last report run: 0 (None)"), LogCat.Information);
					}
				}
			}
			catch(Exception ex)
			{
				Log.WriteException("Exception collecting or sending Authorisation Request event report email.", ex);
			}
		}

		/// <summary>
		/// Both early returns below skip MarkReportEmailAsRun, so that call is reached only after a
		/// full attempt at all four reports.
		/// </summary>
		protected override void RunWorkerTask(CancellationToken cancellationToken)
		{
			this.WorkerLog("Checking if a report email is due....", LogCat.Information3);

			if(!configuration.Worker.IsReportEmailerJobPending())
			{
				this.WorkerLog("Report email is not due.", LogCat.Information3);
				return;
			}

			this.WorkerLog("Report email is due. Compiling report data...", LogCat.Information3);

			// Reread on every due run, so a configuration change takes effect on the next report.
			this.ReportEntryPointDN = configuration.Worker.ReportEmailerEntryPoint;

			// if entry point is blank, get the root domain LDAP DN path
			if(string.IsNullOrWhiteSpace(this.ReportEntryPointDN))
			{
				try
				{
					// Falls back to the preferred top-level domain DN. If this lookup throws, the
					// whole run is abandoned before any report is attempted.
					this.ReportEntryPointDN = zentenix.activedirectory.DomainHelper.GetPreferredTopLevelDomainDistinguishedName(
						configuration.ActiveDirectory.DomainComputerQueryConfig(true));
				}
				catch(Exception ex)
				{
					Log.WriteException("Exception getting domain entry point for report emailer.", ex);
					return;
				}
			}

			this.SystemLanguage = Language.GetSystemLanguage();

			// Each method catches its own errors, so a failure in one does not prevent the later
			// ones.
			this.ReportComputersWithExpiredPassword();
			this.ReportComputersWithNoPassword();
			this.ReportJustifications();
			this.ReportAuthorisationSystem();

			// Recorded even when individual reports were skipped by their flags or failed to send.
			configuration.Worker.MarkReportEmailAsRun();
		}
		
	}
}
