/*
 * Daily task that reconciles self-service device records against Active Directory and then purges
 * records pending deletion for 30 days. Each record from SelfService.GetSelfServiceUsers is looked
 * up by GUID within its stored container. Depending on the cleanup mode flags, the task deletes
 * records whose directory hostname no longer matches or whose computer is no longer found.
 * Placeholder records carrying marker strings are skipped. The final purge has its own try block,
 * so it still runs when the reconciliation throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using zentenix.lapsui.db.LAPSDB;
using zentenix.lapsui.db.LAPSDB.UserSettings;
using zentenix.log;
using zentenix.lapsui.configuration;
using zentenix.http;
using zentenix.activedirectory;
using zentenix.activedirectory.Computers;
using zentenix.lapsui.db.LAPSDB.History.Actions;

namespace zentenix.lapsui.service.Management.Workers
{
    class SelfServiceCleanup : ManagementWorkerTask
    {
        public override string Name
        {
            get { return "Self-Service Cleanup"; }
        }

        public override string Key
        {
            get { return "SelfServiceCleanup"; }
        }

        private IReadOnlyList<string> lastCheckGuidList;

        private DateTime lastCheck = DateTime.UtcNow;

        public SelfServiceCleanup() : base()
        {
            // run every day
            this.ExecuteFrequencyMins = 60 * 24;

            // start after 30 minutes
            this.StartupDelayMins = 30;
        }
		
		protected override void RunWorkerTask(CancellationToken cancellationToken)
		{
            this.WorkerLog("Running Self-Service Cleanup task...", LogCat.Information3);

            // Disabled is tested by equality, so any other mode value proceeds. The specific bits
            // are checked separately below before each kind of deletion.
            if (configuration.UserSettings.SelfServiceCleanupMode == UserSettings.SelfServiceCleanupModeValue.Disabled)
            {
                this.WorkerLog("Self-Service Cleanup is disabled in configuration, skipping task...", LogCat.Information3);
                return;
            }

            try
            {
                this.WorkerLog("Self-Service Cleanup: Checking for renamed or moved devices...", LogCat.Information3);

                // Built once and reused for every directory lookup in the loop.
                DomainQueryConfig queryConfig = configuration.ActiveDirectory.DomainComputerQueryConfig(true);

                foreach(SelfService.SelfServiceWithUser selfServiceWithUser in SelfService.GetSelfServiceUsers(true, true))
                {
                    // NOTE skip entra GUIDS
                    if(selfServiceWithUser.ContainerDistinguishedName.Equals("entra-self-service-device-placeholder-record", StringComparison.OrdinalIgnoreCase))
                    {
                        // Records whose container field holds this marker string have no directory
                        // path to search, so they are never checked or deleted here.
                        this.WorkerLog("Self-Service Cleanup: Skipping Entra device record for user " + selfServiceWithUser.Domain + "\\" +
                            selfServiceWithUser.Username + " - GUID: " + selfServiceWithUser.GUID + ", Hostname: " + selfServiceWithUser.Hostname +
                            ".", LogCat.Information);

                        continue;
                    }

                    // NOTE skip "managed by" entor entra records
                    if(selfServiceWithUser.Hostname.Equals("managed-by-placeholder-record", StringComparison.OrdinalIgnoreCase))
                    {
                        // Records whose hostname holds this marker string are likewise left
                        // untouched by this task.
                        this.WorkerLog("Self-Service Cleanup: Skipping \"Managed By\" record for user " + selfServiceWithUser.Domain + "\\" +
                            selfServiceWithUser.Username + " - GUID: " + selfServiceWithUser.GUID + ".", LogCat.Information);

                        continue;
                    }

                    // Of these out values, only dnsHostname is read afterwards.
                    string source;
                    string dnsHostname;
                    string operatingSystem;
                    DateTime expiryDate;

                    // check if computer still exists in AD
                    if (DomainComputer.GetComputerLAPSPasswordAndExpiryByPath(selfServiceWithUser.GUID,
                        selfServiceWithUser.ContainerDistinguishedName, out dnsHostname, out source, out operatingSystem, out expiryDate, queryConfig))
                    {
                        // if the computer exists, check if hostname and GUID still match
                        if ((configuration.UserSettings.SelfServiceCleanupMode & UserSettings.SelfServiceCleanupModeValue.CheckIfDeviceRenamed)
                            == UserSettings.SelfServiceCleanupModeValue.CheckIfDeviceRenamed)
                        {
                            // Case-insensitive comparison: stored "PC01" against directory "pc01"
                            // keeps the record, while "PC01" against "PC02" deletes it.
                            if(!string.Equals(dnsHostname, selfServiceWithUser.Hostname, StringComparison.OrdinalIgnoreCase))
                            {
                                this.WorkerLog("Self-Service Cleanup: Hostname mismatch for user {0}\\{1} - database hostname: {2}, AD hostname: {3}. Deleting record.",
                                    LogCat.Information3, selfServiceWithUser.Domain, selfServiceWithUser.Username, selfServiceWithUser.Hostname, dnsHostname);

                                // Deletion is keyed by user ID and the stored hostname, not by
                                // GUID.
                                SelfService.Delete(selfServiceWithUser.UserID, selfServiceWithUser.Hostname);
                            }
                        }
                    }
                    // if it's been removed from AD
                    else
                    {
                        // check if we remove devices that are not in AD
                        if ((configuration.UserSettings.SelfServiceCleanupMode & UserSettings.SelfServiceCleanupModeValue.CheckIfDeviceRemovedFromDomain)
                            == UserSettings.SelfServiceCleanupModeValue.CheckIfDeviceRemovedFromDomain)
                        {
                            // Runs only when the removal bit is set. Otherwise the record is kept
                            // and checked again on the next daily run.
                            this.WorkerLog("Self-Service Cleanup: Computer not found for user {0}\\{1} - GUID: {2}, Container: {3}. Deleting record.",
                                LogCat.Information3, selfServiceWithUser.Domain, selfServiceWithUser.Username, selfServiceWithUser.GUID,
                                selfServiceWithUser.ContainerDistinguishedName);

                            SelfService.Delete(selfServiceWithUser.UserID, selfServiceWithUser.Hostname);
                        }
                    }
                }

                this.WorkerLog("Self-Service Cleanup: Cleaning up deleted devices...", LogCat.Information3);

                // cleaning up and deleting SS entries after 30 days.
                long recordsCleaned = SelfService.DeletePending(30);

                // Logs only when at least one record was purged.
                if(recordsCleaned > 0)
                {
                    this.WorkerLog(String.Format("Self-Service Cleanup: Cleaned up {0} deleted device records.", recordsCleaned), LogCat.Information3);
                }
            }
            catch(Exception ex)
            {
                Log.WriteException("Exception during Self-Service Cleanup task.", ex);
            }

            // Its own try block lets this purge run even after the reconciliation above threw.
            try
            {
                this.WorkerLog("Self-Service Cleanup: Removing self-service entries marked as deleted.", LogCat.Information3);

                long deletedSSDevices = SelfService.DeletePending(30);

                // Logs the count even when it is zero.
                this.WorkerLog("Self-Service Cleanup: Self-service deleted devices removed: {0}.", LogCat.Information3, deletedSSDevices);
            }
            catch(Exception ex)
            {
                Log.WriteException("Exception during Self-Service Cleanup task while removing deleted entries.", ex);
            }

            this.WorkerLog("Finished Self-Service Cleanup task...", LogCat.Information3);
        }
	}
}
