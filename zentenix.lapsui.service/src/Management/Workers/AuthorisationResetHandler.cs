/*
 * Every five minutes, carries out the pending password reset operations returned by the database.
 * For each one it expires the computer's password in Active Directory, completes the requestor's
 * notification action, and sets the request's expiry to zero. If the password could not be
 * expired, the request is left as it was. An exception at any step is logged and ends processing
 * of the remaining requests in that run.
 */
using zentenix.lapsui;
using zentenix.lapsui.db.LAPSDB;
using zentenix.lapsui.db.LAPSDB.Security;
using UserSettings = zentenix.lapsui.db.LAPSDB.UserSettings;
using zentenix.lapsui.service.Management;
using zentenix.log;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace zentenix.lapsui.service.Management.Workers
{
    internal class AuthorisationResetHandler : ManagementWorkerTask
    {
        #region Metadata
        public override string Name { get { return "Authorisation Reset Handler"; } }
        public override string Key { get { return "AuthorisationResetHandler"; } }
        #endregion
        #region CTORs
        public AuthorisationResetHandler() : base()
        {
            // Runs every five minutes, starting five minutes after start-up.
            ExecuteFrequencyMins = 5;
            StartupDelayMins = 5;
        }
        #endregion
        #region Running
        protected override void RunWorkerTask(CancellationToken cancellationToken)
        {
            WorkerLog("Processing Pending Password Reset Authorisation Requests...", LogCat.TaskStarting);
            activedirectory.DomainQueryConfig dqc = null;
            try
            {
                // The domain query configuration is built once per run and reused for every
                // computer.
                dqc = configuration.ActiveDirectory.DomainComputerQueryConfig(true);
                IReadOnlyList<AuthorisationRequestWithRequestor> requests = AuthorisationRequestWithRequestor.GetPendingResetOperationsForWorker();
                // A null or empty list ends the run.
                if (requests == null || requests.Count == 0)
                {
                    WorkerLog("No Pending Password Reset Authorisation Requests found.", LogCat.TaskStarting);
                    return;
                }
                else
                {
                    WorkerLog("Processing {0} Password Reset Operations...", LogCat.TaskStarting, requests.Count);
                }
                foreach (AuthorisationRequestWithRequestor arwr in requests)
                {
                    // Cancellation is checked before each computer. The remaining requests are not
                    // processed in this run.
                    if(cancellationToken.IsCancellationRequested) { break; }
                    WorkerLog("Expiring password for computer {0}...", LogCat.Internal, arwr.DistinguishedName);
                    // Only a successful expiry leads on to the notification reset and the request
                    // update.
                    if (activedirectory.Computers.DomainComputer.ExpireComputerPassword(arwr.DistinguishedName, 0, dqc))
                    {
                        WorkerLog("{0} password expired.", LogCat.TaskStarting, arwr.DistinguishedName);
                        //Complete Notification Action
                        UserSettings.NotificationAction.Reset(arwr.RequestorID, arwr.ContainerID, arwr.Hostname);
                        // Runs after the password has already been expired. A failure here is
                        // logged as a task failure, but the reset is not undone.
                        if (!AuthorisationRequest.UpdateExpiry(arwr.RequestID, 0))
                        {
                            WorkerLog("Failed to expire Authorisation Request for password reset on {0} after completing reset.", LogCat.TaskFailure, arwr.DistinguishedName);
                        }
                    }
                    else
                    {
                        WorkerLog("Failed to expire password for computer {0}.", LogCat.TaskWarning, arwr.DistinguishedName);
                    }
                }
            }
            catch (Exception exc)
            {
                // Because the try wraps the whole loop, an exception for one computer also skips
                // every request after it.
                Log.WriteException("Exception processing Pending Password Reset Authorisation Requests.", exc);
            }
            finally
            {
                // Only clears the local reference. Nothing is disposed.
                if(dqc != null)
                {
                    dqc = null;
                }
            }
        }
        #endregion
    }
}
