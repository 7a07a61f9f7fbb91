/*
 * Worker that downloads Entra groups for one tenant or all tenants and stores them as group
 * containers in the database. A TenantDBID of zero or less means a scheduled run over every
 * tenant, and each tenant is skipped unless its group refresh is due. A positive TenantDBID
 * refreshes that single tenant on demand, whether or not it is due. For each tenant, groups come
 * through an EntraGroupsConnector that updates Progress. Each group is mapped to an ADContainer
 * and the list goes to EntraGroup.RefreshGroups, with a default state taken from the tenant's
 * DisableNewGroupsByDefault flag.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http.Headers;
using System.Threading;
using zentenix.lapsui.configuration;
using zentenix.lapsui.db.LAPSDB.ActiveDirectory;
using zentenix.lapsui.db.LAPSDB.Entra;
using zentenix.lapsui.db.Management.Users;
using zentenix.lapsui.entra;
using zentenix.log;

namespace zentenix.lapsui.service.Management.Workers
{
    internal class EntraCollectionRefresh : ManagementWorkerTaskEquatable
    {
        public override string Name => "Entra Collection Refresh";

        public override string Key => "EntraCollectionRefresh";

        /// <summary>
        /// Allows users to only update particular tenants.
        /// </summary>
        public long TenantDBID { get; set; } = -1;

        public EntraCollectionRefresh()
        {
            ExecuteFrequencyMins = 10; // 10 minutes
            StartupDelayMins = 5; // 5 mins
        }

        /// <summary>
        /// Two refresh workers are equal only when they target the same tenant: TenantDBID 3
        /// matches 3 but not -1. Any other worker is compared by Name. The base Equals defers to
        /// this method when its argument derives from ManagementWorkerTaskEquatable.
        /// </summary>
        public override bool Equals(IOnDemandWorker? b)
        {
            if (b == null) { return false; }
            if (b is EntraCollectionRefresh refresh)
            {
                return refresh.TenantDBID == TenantDBID;
            }
            return Name == b.Name;
        }

        /// <summary>
        /// If this worker task is being run by the worker scheduler this is true, if it is being triggered by a form, for
        /// example, this is false.
        /// </summary>
        /// <returns></returns>
        protected override bool IsScheduledRun()
        {
            // Any non-positive id, including the default -1 and 0, counts as scheduled, so
            // RunOnDemandWorker then saves NextUpdate to the database.
            return TenantDBID <= 0;
        }

        public override double GetProgress()
        {
            // Returns the last fraction the connector reported, instead of the base default of -1.
            return Progress;
        }

        /// <summary>
        /// How many groups are expected to be downloaded in this operation. -1 if unknown;
        /// </summary>
        public int TotalGroupCount { get; private set; } = -1;

        /// <summary>
        /// Remote Entra download progress where 1.0 is 100%.
        /// </summary>
        public double Progress { get; private set; }

        protected override void RunWorkerTask(CancellationToken cancellationToken)
        {
            List<EntraTenant>? entraTenants;

            if (TenantDBID <= 0)
            {
                WorkerLog("Running Scheduled Entra Group Refresh Operation.", LogCat.Info);
                // Every tenant is loaded here; whether each one is due is checked inside the loop.
                entraTenants = EntraTenant.GetAllTenants().ToList();
            }
            else
            {
                WorkerLog($"Running On Demand Entra Group Refresh Operation on tenant: {TenantDBID}", LogCat.Info);
                entraTenants = new List<EntraTenant>();
                EntraTenant? tenant = EntraTenant.GetById(TenantDBID);
                // An unknown id leaves the list empty, which the check below reports as no tenants
                // found.
                if (tenant != null)
                    entraTenants.Add(tenant);
            }

            if (entraTenants == null || entraTenants.Count == 0)
            {
                WorkerLog("No Entra Tenants Found", LogCat.Info);
                return;
            }

            foreach (var entraTenant in entraTenants)
            {
                if (entraTenant == null) continue;

                // Only scheduled runs apply the due check; an on-demand run refreshes its chosen
                // tenant unconditionally.
                if (TenantDBID <= 0)
                {
                    WorkerLog($"Checking if Entra Tenant {entraTenant.DisplayName} has a pending group refresh operation...", LogCat.Info);
                    if (!entraTenant.IsGroupRefreshDue())
                    {
                        WorkerLog($"Entra Tenant {entraTenant.DisplayName} doesn't have any pending group refresh operations.", LogCat.Info);
                        continue;
                    }
                    else
                    {
                        WorkerLog($"Entra Tenant {entraTenant.DisplayName} has a pending group refresh operation.", LogCat.Info);
                    }
                }

                EntraGroup.GetAllGroups(entraTenant.TID, true);

                IReadOnlyList<EntraGroupItem>? groups = null;
                try
                {
                    // If no connector of this type comes back, groups stays null and the tenant is
                    // reported below as having no groups.
                    if (EntraConnector.GetConnector<EntraGroupsConnector>(entraTenant.TID) is EntraGroupsConnector connector)
                    {
                        // Set for each tenant in turn, so after a multi-tenant run it holds the
                        // count for the last tenant that connected.
                        TotalGroupCount = connector.CountGroups(entraTenant.GroupFilter);
                        // Progress is a fraction where 1.0 means the download is complete.
                        connector.ReportProgress += (progress) =>
                        {
                            Progress = progress;
                        };
                        groups = connector.GetGroups(entraTenant.GroupFilter, entraTenant.GroupPageSize);
                    }
                }
                catch (Exception ex)
                {
                    // A connection or download failure skips only this tenant; the loop continues
                    // with the next one.
                    Log.WriteException($"Exception connecting to Entra Tenant {entraTenant.DisplayName}.", ex);
                    continue;
                }

                // An empty or missing result skips RefreshGroups for this tenant.
                if (groups == null || groups.Count == 0)
                {
                    WorkerLog($"Failed to find any groups for Entra Tenant {entraTenant.DisplayName}.", LogCat.Notice);
                    continue;
                }

                WorkerLog($"Found {groups.Count} groups in Entra.", LogCat.Info);

                // Convert to containers...

                List<ADContainer> containers = new List<ADContainer>();

                foreach (var group in groups)
                {
                    WorkerLog("Found group " + group.ID + " - " + group.DisplayName, LogCat.Info);

                    // The Entra group ID becomes the container GUID, and the distinguished name is
                    // built from the tenant's TenantID and the group ID.
                    containers.Add(new ADContainer()
                    {
                        Name = group.DisplayName,
                        DisplayName = group.DisplayName,
                        GUID = group.ID,
                        DistinguishedName = EntraTenant.CreateEntraElementDistinguishedName(entraTenant.TenantID, group.ID),
                        ContainerType = ADContainer.ContainerTypeValue.EntraGroup
                    });
                }

                // Create containers in DB.

                EntraGroup.RefreshGroups(entraTenant.TID, (entraTenant.Settings & EntraTenant.TenantFlags.DisableNewGroupsByDefault) == EntraTenant.TenantFlags.DisableNewGroupsByDefault ? ADContainer.ContainerState.Disabled : ADContainer.ContainerState.Normal, containers);

                // Resetting to -1 makes IsScheduledRun true afterwards, so RunOnDemandWorker saves
                // NextUpdate and later runs of this instance cover all tenants.
                if (Worker.EnableLegacyWorkerSystem)
                    TenantDBID = -1; // This ensures that an on demand refresh is handled as a scheduled run.
            }
        }
    }
}
