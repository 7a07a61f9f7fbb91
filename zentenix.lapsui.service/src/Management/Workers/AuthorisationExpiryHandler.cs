/*
 * Hourly clean-up of authorisation requests. First, requests are expired in the database. Then, if
 * a positive maximum age in minutes is configured, aged requests are deleted, with a second
 * setting passed along that the log message reports as whether pending requests are included. Each
 * step has its own try/catch, so an exception while expiring does not stop the deletion step.
 */
using zentenix.lapsui;
using zentenix.lapsui.db.LAPSDB;
using zentenix.lapsui.db.LAPSDB.Security;
using zentenix.lapsui.service.Management;
using zentenix.log;
using System;
using System.Threading;

namespace zentenix.lapsui.service.Management.Workers
{
    internal class AuthorisationExpiryHandler : ManagementWorkerTask
    {
        #region Metadata
        public override string Name { get { return "Authorisation Expiry Handler"; } }
        public override string Key { get { return "AuthorisationExpiryHandler"; } }
        #endregion
        #region CTORs
        public AuthorisationExpiryHandler() : base()
        {
            // Runs every 60 minutes, starting 10 minutes after start-up.
            ExecuteFrequencyMins = 60;
            StartupDelayMins = 10;
        }
        #endregion
        #region Running
        protected override void RunWorkerTask(CancellationToken cancellationToken)
        {
            WorkerLog("Expiring Authorisation Requests....", LogCat.TaskStarting);
            try
            {
                // ExpireRequests returns how many requests it expired. Zero and non-zero counts
                // are logged differently.
                long expired = db.LAPSDB.Security.AuthorisationRequest.ExpireRequests();
                if(expired == 0)
                {
                    WorkerLog("No Authorisation Requests to Expire.", LogCat.TaskStarting);
                }
                else
                {
                    WorkerLog("Expired {0} Authorisation Requests.", LogCat.TaskStarting, expired);
                }
            }
            catch(Exception exc)
            {
                Log.WriteException("Exception expiring Authorisation Requests.", exc);
            }
            //If this worker is configured to delete ages requests, do so.
            if(configuration.Security.AuthorisationRequestMaxAgeMins > 0)
            {
                WorkerLog("Deleting Aged and Expired Authorisation Requests....", LogCat.TaskStarting);
            }
            try
            {
                // Zero or a negative value turns deletion off. For example, 1440 deletes requests
                // older than one day.
                if (configuration.Security.AuthorisationRequestMaxAgeMins > 0)
                {
                    // PendingAuthorisationRequestsExpire is passed as the second argument and is
                    // also reported in the log as "included pending".
                    long removed = db.LAPSDB.Security.AuthorisationRequest.DeleteAgedRequests(
                        configuration.Security.AuthorisationRequestMaxAgeMins,
                        configuration.Security.PendingAuthorisationRequestsExpire);

                    if (removed == 0)
                    {
                        WorkerLog("No Authorisation Requests were deleted.", LogCat.TaskStarting);
                    }
                    else
                    {
                        WorkerLog("Deleted {0} Authorisation Requests older than {1} minutes (included pending: {2}).",
                            LogCat.TaskStarting,
                            removed,
                            configuration.Security.AuthorisationRequestMaxAgeMins,
                            configuration.Security.PendingAuthorisationRequestsExpire);
                    }
                }
                else
                {
                    WorkerLog("Skipped Deleting Aged and Expired Authorisation Requests. Setting is disabled.", LogCat.TaskStarting);
                }
            }
            catch (Exception exc)
            {
                Log.WriteException("Exception deleting aged Authorisation Requests.", exc);
            }
        }
        #endregion
    }
}
