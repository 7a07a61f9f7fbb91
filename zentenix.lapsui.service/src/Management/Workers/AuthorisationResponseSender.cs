/*
 * Every minute, notifies requestors that their authorisation requests have been answered. Pending
 * notifications are grouped by requestor email, so each requestor gets a single email however many
 * requests they have. After a successful send, each request in the group has its flags toggled
 * from notification pending to notification sent. A failed or throwing send leaves that group's
 * flags as they were.
 */
using zentenix.lapsui;
using zentenix.lapsui.db.LAPSDB;
using zentenix.lapsui.db.LAPSDB.Security;
using zentenix.lapsui.service.Email;
using zentenix.lapsui.service.Management;
using zentenix.system.Localization;
using zentenix.log;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace zentenix.lapsui.service.Management.Workers
{
    internal class AuthorisationResponseSender : ManagementWorkerTask
    {
        #region Metadata
        public override string Name { get { return "Authorisation Response Sender"; } }
        public override string Key { get { return "AuthorisationResponseSender"; } }
        #endregion
        #region CTORs
        public AuthorisationResponseSender() : base()
        {
            // Runs every minute, starting four minutes after start-up.
            ExecuteFrequencyMins = 1;
            StartupDelayMins = 4;
        }
        #endregion
        #region Tasks
        protected override void RunWorkerTask(CancellationToken cancellationToken)
        {
            WorkerLog("Checking for pending Authorisation Responses to send to Requestors....", LogCat.TaskStarting);
            try
            {
                //Get pending notifications
                IReadOnlyList<AuthorisationRequestWithRequestor> pendingWRs = AuthorisationResponse.GetPendingNotificationsForWorker();
                // A null or empty list ends the run.
                if(pendingWRs == null || pendingWRs.Count == 0)
                {
                    WorkerLog("No pending Authorisation Response notifications found.", LogCat.TaskStarting);
                    return;
                }
                WorkerLog("Found {0} pending Authorisation Response notifications for processing...", LogCat.TaskStarting, pendingWRs.Count);
                //Get system language to use when sending emails
                Language language = system.Localization.Language.GetSystemLanguage();
                // For example, three pending notifications for one requestor give one email and
                // three flag toggles.
                foreach (IGrouping<string, AuthorisationRequestWithRequestor> requestGroups in pendingWRs.GroupBy(p => p.RequestorEmail))
                {
                    // Cancellation is checked before each requestor. Groups not yet reached keep
                    // their pending flags.
                    if(cancellationToken.IsCancellationRequested) { break; }
                    WorkerLog("Sending pending Authorisation Response notification email to {0}.", LogCat.Internal, requestGroups.Key);
                    try
                    {
                        // The email is built only from the website URL and the language. No
                        // request details are passed to it.
                        AuthRequestResponse req = new AuthRequestResponse(configuration.Email.WebsiteURL, language);
                        req.AddRecipient(requestGroups.Key);
                        if (req.Send())
                        {
                            //Mark requests processed as sent.
                            foreach (AuthorisationRequestWithRequestor i in requestGroups)
                            {
                                // Toggles the flags one request at a time. If one call throws, the
                                // toggles already made for this group stay, the rest are skipped,
                                // and the catch moves on to the next requestor.
                                AuthorisationRequest.ToggleFlags(i.RequestID,
                                    AuthorisationRequest.RequestFlags.AuthorisationNotificationPending,
                                    AuthorisationRequest.RequestFlags.AuthorisationNotificationSent);
                            }
                        }
                        else
                        {
                            WorkerLog("Failed to send Authorisation Response notification email to {0}.", LogCat.TaskWarning, requestGroups.Key);
                        }
                    }
                    catch (Exception exc)
                    {
                        Log.WriteException("Failed to send Authorisation Response notification email.", exc);
                    }
                }
                WorkerLog("Finished processing pending Authorisation Response notifications.", LogCat.TaskStarting);
            }
            catch(Exception exc)
            {
                Log.WriteException("Exception processing Authorisation Response notifications.", exc);
            }
        }
        #endregion
    }
}
