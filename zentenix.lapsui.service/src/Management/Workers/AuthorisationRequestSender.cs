/*
 * Every minute, emails authorisers about pending authorisation requests in one of two formats
 * chosen by configuration: a count-only message or an itemised list. Both paths can first send a
 * single copy to a configured address that covers all requests. They then send one email per
 * authoriser and collect the request IDs whose email succeeded, or every ID when emails to
 * authorisers are prevented. Finally they mark the whole ID set as sent in one call. Requests
 * whose email failed or threw are left unmarked. A cancellation stops before the next authoriser,
 * but the IDs already collected are still marked.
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
    internal class AuthorisationRequestSender : ManagementWorkerTask
    {
        #region Metadata
        public override string Name { get { return "Authorisation Request Sender"; } }
        public override string Key { get { return "AuthorisationRequestSender"; } }
        #endregion
        #region CTORs
        public AuthorisationRequestSender() : base()
        {
            ExecuteFrequencyMins = 1;
            StartupDelayMins = 3;
        }
        #endregion
        #region Tasks
        protected override void RunWorkerTask(CancellationToken cancellationToken)
        {
            WorkerLog("Checking for pending Authorisation Requests....", LogCat.TaskStarting);
            // Any format other than Itemised takes the count-only path.
            if (configuration.Security.AuthorisationEmailFormat == configuration.Security.AuthorisationEmailFormatType.Itemised)
            {
                RunWorkerTask_Itemised(cancellationToken);
            }
            else
            {
                RunWorkerTask_CountOnly(cancellationToken);
            }
        }
        private void RunWorkerTask_CountOnly(CancellationToken cancellationToken)
        {
            try
            {
                //Get pending requests
                IReadOnlyList<AuthorisationResponse> pending = AuthorisationResponse.GetPending();
                // A null or empty result ends the run without marking anything.
                if (pending == null || pending.Count == 0)
                {
                    WorkerLog("No pending Authorisation Requests found.", LogCat.TaskStarting);
                    return;
                }
                else
                {
                    WorkerLog("Found pending Authorisation Requests for processing...", LogCat.TaskStarting);
                }
                //Get system language to use when sending emails
                Language language = system.Localization.Language.GetSystemLanguage();
                //Generate list of requests to mark as email sent after sending notifications
                List<long> requestsSent = new List<long>(); //Request IDs of requests that have been sent.
                //Setup CC notifications if configured
                if(!string.IsNullOrWhiteSpace(configuration.Security.SendACopyOfAuthRequestToAddress))
                {
                    // Counts distinct request IDs. For example, if request 7 is pending for two
                    // authorisers it appears twice in pending but counts once. Whether the copy
                    // email succeeds has no effect on which requests are marked as sent.
                    int requestCount = pending.GroupBy(p => p.RequestID).Count(); //To ensure duplicates aren't processed.
                    WorkerLog("Sending pending Authorisation Request email to {0} for {1} requests.", LogCat.Internal, configuration.Security.SendACopyOfAuthRequestToAddress, requestCount);
                    try
                    {
                        AuthRequest req = new AuthRequest(requestCount, configuration.Email.WebsiteURL, language);
                        req.AddRecipient(configuration.Security.SendACopyOfAuthRequestToAddress);
                        if (req.Send())
                        {
                            WorkerLog("CC Email sent.", LogCat.General);
                        }
                        else
                        {
                            WorkerLog("Failed to send CC Email to {0}!.", LogCat.General, configuration.Security.SendACopyOfAuthRequestToAddress);
                        }
                    }
                    catch (Exception exc)
                    {
                        Log.WriteException("Failed to send Authorisation Request email to copy address.", exc);
                    }
                }
                //Organize by authorisors
                foreach (IGrouping<string, AuthorisationResponse> authGroups in pending.GroupBy(p => p.ResponderEmail))
                {
                    // requestCount ends up as the number of pending rows grouped under this
                    // responder email.
                    int requestCount = 0;
                    foreach (AuthorisationResponse req in authGroups)
                    {
                        requestCount++;
                    }
                    if(requestCount != 0)
                    {
                        // Cancellation is checked before each authoriser's email. Breaking out
                        // still reaches MarkAsRequestEmailSent, so the IDs collected so far are
                        // marked.
                        if(cancellationToken.IsCancellationRequested) { break; }
                        WorkerLog("Sending pending Authorisation Request email to {0} for {1} requests.", LogCat.Internal, authGroups.Key, requestCount);
                        try
                        {
                            // When emails to authorisers are prevented, no email is sent but the
                            // group's IDs are still collected, so the requests are marked as sent
                            // anyway.
                            if (!configuration.Security.PreventEmailsToAuthorisors)
                            {
                                AuthRequest req = new AuthRequest(requestCount, configuration.Email.WebsiteURL, language);
                                req.AddRecipient(authGroups.Key);
                                if (req.Send())
                                {
                                    foreach (AuthorisationResponse i in authGroups)
                                    {
                                        // The Contains check keeps each ID in the list once when a
                                        // request is grouped under several authorisers. For
                                        // example, request 7 under two responder emails is added
                                        // once.
                                        if(!requestsSent.Contains(i.RequestID)) { requestsSent.Add(i.RequestID); }
                                    }
                                }
                            }
                            else
                            {
                                foreach (AuthorisationResponse i in authGroups)
                                {
                                    if (!requestsSent.Contains(i.RequestID)) { requestsSent.Add(i.RequestID); }
                                }
                            }
                        }
                        catch(Exception exc)
                        {
                            // An exception for one authoriser is logged and the loop moves on to
                            // the next. This group's IDs are only marked if another authoriser's
                            // successful email already added them.
                            Log.WriteException("Failed to send Authorisation Request email.", exc);
                        }
                    }
                }
                //Mark requests processed as sent.
                AuthorisationResponse.MarkAsRequestEmailSent(requestsSent.ToArray());
                // Only reached when marking did not throw. Otherwise the outer catch logs the
                // exception.
                WorkerLog("Finished processing pending Authorisation Requests.", LogCat.TaskStarting);
            }
            catch (Exception exc)
            {
                Log.WriteException("Exception when checking for Authorisation Requests to send.", exc);
            }
        }
        /// <summary>
        /// Same flow as the count-only path, but the pending requests arrive already keyed by
        /// authoriser email, and each email lists the requests instead of giving a count.
        /// </summary>
        private void RunWorkerTask_Itemised(CancellationToken cancellationToken)
        {
            try
            {
                //Get pending requests
                IReadOnlyDictionary<string, List<AuthorisationRequest>> pending = AuthorisationResponse.GetPendingForSending();
                // A null or empty dictionary ends the run without marking anything.
                if (pending == null || pending.Count == 0)
                {
                    WorkerLog("No pending Authorisation Requests found.", LogCat.TaskStarting);
                    return;
                }
                else
                {
                    WorkerLog("Found pending Authorisation Requests for processing...", LogCat.TaskStarting);
                }
                //Get system language to use when sending emails
                Language language = system.Localization.Language.GetSystemLanguage();
                //Generate list of requests to mark as email sent after sending notifications
                List<long> requestsSent = new List<long>(); //Request IDs of requests that have been sent.
                //Setup CC notifications if configured
                if(!string.IsNullOrWhiteSpace(configuration.Security.SendACopyOfAuthRequestToAddress))
                {
                    // Flattens every authoriser's list into one list for the copy email. Distinct
                    // uses AuthorisationRequest's own equality, so whether a request listed under
                    // two authorisers collapses to one entry depends on how that type compares.
                    List<AuthorisationRequest> ccList = pending.SelectMany(p => p.Value).Distinct().ToList();
                    int requestCount = ccList.Count;
                    WorkerLog("Sending pending Authorisation Request email to {0} for {1} requests.", LogCat.Internal, configuration.Security.SendACopyOfAuthRequestToAddress, requestCount);
                    try
                    {
                        AuthRequestList req = new AuthRequestList(ccList, configuration.Email.WebsiteURL, language);
                        req.AddRecipient(configuration.Security.SendACopyOfAuthRequestToAddress);
                        if (req.Send())
                        {
                            WorkerLog("CC Email sent.", LogCat.General);
                        }
                        else
                        {
                            WorkerLog("Failed to send CC Email to {0}!.", LogCat.General, configuration.Security.SendACopyOfAuthRequestToAddress);
                        }
                    }
                    catch (Exception exc)
                    {
                        Log.WriteException("Failed to send Authorisation Request email to copy address.", exc);
                    }
                }
                //Organize by authorisors
                foreach (KeyValuePair<string, List<AuthorisationRequest>> authorisor in pending)
                {
                    // An authoriser with a null or empty list is skipped silently, without a log
                    // entry.
                    if(authorisor.Value != null && authorisor.Value.Count > 0)
                    {
                        // Checked before each authoriser. Breaking out still marks the IDs
                        // collected so far.
                        if(cancellationToken.IsCancellationRequested) { break; }
                        WorkerLog("Sending pending Authorisation Request email to {0} for {1} requests.", LogCat.Internal, authorisor.Key, authorisor.Value.Count);
                        try
                        {
                            if (!configuration.Security.PreventEmailsToAuthorisors)
                            {
                                // This email lists only this authoriser's requests, not the
                                // combined list used for the copy.
                                AuthRequestList req = new AuthRequestList(authorisor.Value, configuration.Email.WebsiteURL, language);
                                req.AddRecipient(authorisor.Key);
                                if (req.Send())
                                {
                                    foreach (AuthorisationRequest i in authorisor.Value)
                                    {
                                        // The Contains check stops a request listed for several
                                        // authorisers from being added more than once.
                                        if(!requestsSent.Contains(i.RequestID)) { requestsSent.Add(i.RequestID); }
                                    }
                                }
                            }
                            else
                            {
                                // With emails to authorisers prevented, IDs are collected without
                                // sending, so the requests are marked as sent without any email.
                                foreach (AuthorisationRequest i in authorisor.Value)
                                {
                                    if (!requestsSent.Contains(i.RequestID)) { requestsSent.Add(i.RequestID); }
                                }
                            }
                        }
                        catch(Exception exc)
                        {
                            // The failure is logged and the loop continues. This authoriser's
                            // requests stay unmarked unless another successful email already added
                            // them.
                            Log.WriteException("Failed to send Authorisation Request email.", exc);
                        }
                    }
                }
                //Mark requests processed as sent.
                AuthorisationResponse.MarkAsRequestEmailSent(requestsSent.ToArray());
                WorkerLog("Finished processing pending Authorisation Requests.", LogCat.TaskStarting);
            }
            catch (Exception exc)
            {
                Log.WriteException("Exception when checking for Authorisation Requests to send.", exc);
            }
        }
        #endregion
    }
}
