/*
 * Approves or denies a batch of authorisation requests posted as ids, together with an optional
 * justification. LoadData validates the justification and reads the action from either a button
 * field or an "action" field. It then sends admins to processRequestsForAdmin and everyone else to
 * processRequestsForResponder. For each request, both paths set the new status, flag the request
 * so its requestor is notified, give denials a one-day expiry and write a history entry chosen by
 * decision and request type. The responder path records the batch response before the loop and
 * blocks self-approval when configured. The admin path records it after the loop. Success and
 * failure counts pick the message, and Result becomes true only when nothing failed.
 */
using zentenix.http;
using zentenix.lapsui.configuration;
using zentenix.lapsui.db.LAPSDB;
using zentenix.lapsui.db.LAPSDB.Security;
using zentenix.lapsui.db.LAPSDB.History;
using zentenix.lapsui.db.LAPSDB.History.Actions;
using zentenix.lapsui.email;
using zentenix.resourcemanager;
using zentenix.lapsui.language;
using zentenix.log;
using zentenix.system.ExtensionMethods;
using System;
using System.Runtime.Serialization;
using static zentenix.lapsui.db.LAPSDB.Security.AuthorisationRequest;
using static zentenix.lapsui.db.LAPSDB.Security.AuthorisationResponse;
using UserSettings = zentenix.lapsui.db.LAPSDB.ActiveDirectory.User.UserSetting;

namespace zentenix.lapsui.service.JSON.Authorisation
{
    /// <summary>
    /// Approves or denies one or more passwrd authorisation requests.
    /// </summary>
    [DResourceAttr("update-auth.json", 2, 1)]
    [DataContract]
    class AuthorisationUpdateStatus : DynamicJSONResourceEx
    {        private void processRequestsForResponder(long[] submittedRequests, string justification, RequestStatus requestStatus, AuthorisationResponse.Status responseStatus)
        {
            // Responder path: every request must load for the calling user as a responder. Both
            // counters decide the message at the end.
            int requestsProcessed = 0;  // requests that have been processed successfully
            int requestsFailed = 0;  // failed requests

            // Encoded once here, so the response update and every history entry below store the
            // same text.
            justification = justification.HTMLEncode(false);

            // The response status is written for every submitted id in one call, before any
            // request is loaded or checked. Its effect therefore does not depend on the
            // per-request outcomes below.
            AuthorisationResponse.UpdateStatus(submittedRequests, Builder.Session.UserID, responseStatus, false, justification);

            foreach (long requestID in submittedRequests)
            {
                // Load the access request
                AuthorisationRequest request = new AuthorisationRequest();
                // A request that cannot be loaded for this responder is logged and skipped,
                // counted neither as processed nor as failed.
                if (!request.LoadForResponder(requestID, Builder.Session.UserID))
                {
                    Log.Write("Failed to load authorisation request {0} for user {1}/{2} to authorise.", LogCat.WARN, requestID, UserObject.Domain, UserObject.Username);
                    continue;
                }

                // If the UserSettings has "Prevent Authorisation Request Self-Auth' then we need to block authorisation if the person approving is the same as the requestor!
                if (zentenix.lapsui.configuration.UserSettings.PreventSelfAuthorising && requestStatus == RequestStatus.Approved && request.RequestorID == Builder.Session.UserID)
                {
                    // The self-approval block applies only to approvals, so on this path a
                    // requestor may still deny their own request.
                    requestsFailed++;
                    Log.Write("Failed to authorise request {0} for user {1}/{2} as they are the original requester and Self-Authorisation is blocked.", LogCat.WARN, requestID, UserObject.Domain, UserObject.Username);
                    continue;
                }

                // Update the request to the new status.
                if (AuthorisationRequest.AuthoriseOrDeny(requestID, Builder.Session.UserID, requestStatus, false, false))
                {
                    // Tell the user they have some updates
                    if (!AuthorisationRequest.AddFlag(requestID, RequestFlags.NotificationPending))
                    {
                        // The status change already made stands; a missing flag is only logged.
                        Log.Write("Failed to add Notification Pending flag to request {0}. The requestor will not be notified that their Authorisation Request has been modified.", LogCat.WARN, requestID);
                    }

                    // Update History
                    if (requestStatus == RequestStatus.Approved)
                    {
                        // Plain and script read requests log a read action, with a final flag
                        // marking the script variant. Every other request type logs a reset
                        // action.
                        if (request.Type == RequestType.RequestAuthorisation || request.Type == RequestType.RequestAuthorisationForScript)
                            new HLAuthorisationAction(HistoryAction.AuthoriseRead, Builder.Session.UserID, request.RequestorDomain, request.RequestorUsername, request.DistinguishedNameToPath(true), request.Hostname, justification, request.Type == RequestType.RequestAuthorisationForScript).Insert();
                        else
                            new HLAuthorisationAction(HistoryAction.AuthoriseReset, Builder.Session.UserID, request.RequestorDomain, request.RequestorUsername, request.DistinguishedNameToPath(true), request.Hostname, justification).Insert();
                    }
                    else if (requestStatus == RequestStatus.Denied)
                    {
                        // Whenever we reject a request, make sure the expiry is 1 day.
                        AuthorisationRequest.UpdateExpiry(requestID, 1440);

                        // Denials use the same type split as approvals, with the deny actions.
                        if (request.Type == RequestType.RequestAuthorisation || request.Type == RequestType.RequestAuthorisationForScript)
                            new HLAuthorisationAction(HistoryAction.DenyRead, Builder.Session.UserID, request.RequestorDomain, request.RequestorUsername, request.DistinguishedNameToPath(true), request.Hostname, justification, request.Type == RequestType.RequestAuthorisationForScript).Insert();
                        else 
                            new HLAuthorisationAction(HistoryAction.DenyReset, Builder.Session.UserID, request.RequestorDomain, request.RequestorUsername, request.DistinguishedNameToPath(true), request.Hostname, justification).Insert();
                    }

                    // Counted as processed once AuthoriseOrDeny succeeds; flag and history results
                    // do not affect the counts.
                    requestsProcessed++;
                }
                else
                {
                    // Only a false return from AuthoriseOrDeny, or the self-approval block, counts
                    // as a failure on this path.
                    requestsFailed++;
                }
            }

            // For example, with three ids: zero processed and three failed gives FailedToUpdate,
            // one processed and two failed gives FailedToUpdateSome, and three processed gives
            // Updated.
            if (requestsFailed > 0 && requestsProcessed == 0)
            {
                Message = Builder.GetLanguageString("pages_Authorisation_Input_FailedToUpdate");
                return;
            }

            if (requestsFailed > 0)
            {
                Message = Builder.GetLanguageString("pages_Authorisation_Input_FailedToUpdateSome");
                return;
            }

            // Result is set only here, so any counted failure leaves the reply unsuccessful.
            this.Result = true;
            Message = Builder.GetLanguageString("pages_Authorisation_Input_Updated");
            return;
        }

        /// <summary>
        /// Admin path: it checks the Admin settings flag itself and loads requests without tying
        /// them to the caller as responder. It has no self-approval check, and it writes the batch
        /// response status after the loop instead of before.
        /// </summary>
        private void processRequestsForAdmin(long[] submittedRequests, string justification, RequestStatus requestStatus, AuthorisationResponse.Status responseStatus)
        {
            /* First check that we have permission to alter requests! */
            if((UserObject.Settings & UserSettings.Admin) != UserSettings.Admin)
            {
                // Returns before any request or response is touched, with Result left unset.
                Message = Builder.GetLanguageString("label_PermissionDenied");
                return;
            }

            int requestsProcessed = 0;  // requests that have been processed successfully
            int requestsFailed = 0;  // failed requests

            justification = justification.HTMLEncode(false);

            foreach (long requestID in submittedRequests)
            {
                // Load the access request
                AuthorisationRequest request = new AuthorisationRequest();
                // As on the responder path, an unloadable request is logged and counted neither
                // way.
                if (!request.LoadForAdmin(requestID))
                {
                    Log.Write("Failed to load authorisation request {0} for admin {1}/{2} to authorise.", LogCat.WARN, requestID, UserObject.Domain, UserObject.Username);
                    continue;
                }

                // Update the request to the new status.
                if (AuthorisationRequest.AuthoriseOrDenyByAdmin(requestID, Builder.Session.UserID, requestStatus, true, true))
                {
                    // Tell the user they have some updates
                    if (!AuthorisationRequest.AddFlag(requestID, RequestFlags.NotificationPending))
                    {
                        Log.Write("Failed to add Notification Pending flag to request {0}. The requestor will not be notified that their Authorisation Request has been modified.", LogCat.WARN, requestID);
                    }

                    // Update History
                    if (requestStatus == RequestStatus.Approved)
                    {  
                        // Same read/reset history mapping as the responder path; the two branches
                        // share it.
                        if(request.Type == RequestType.RequestAuthorisation || request.Type == RequestType.RequestAuthorisationForScript)
                            new HLAuthorisationAction(HistoryAction.AuthoriseRead, Builder.Session.UserID, request.RequestorDomain, request.RequestorUsername, request.DistinguishedNameToPath(true), request.Hostname, justification, request.Type == RequestType.RequestAuthorisationForScript).Insert();
                        else 
                            new HLAuthorisationAction(HistoryAction.AuthoriseReset, Builder.Session.UserID, request.RequestorDomain, request.RequestorUsername, request.DistinguishedNameToPath(true), request.Hostname, justification).Insert();
                    }
                    else if (requestStatus == RequestStatus.Denied)
                    {
                        // Whenever we reject a request, make sure the expiry is 1 day.
                        AuthorisationRequest.UpdateExpiry(requestID, 1440);

                        if (request.Type == RequestType.RequestAuthorisation || request.Type == RequestType.RequestAuthorisationForScript)
                            new HLAuthorisationAction(HistoryAction.DenyRead, Builder.Session.UserID, request.RequestorDomain, request.RequestorUsername, request.DistinguishedNameToPath(true), request.Hostname, justification, request.Type == RequestType.RequestAuthorisationForScript).Insert();
                        else 
                            new HLAuthorisationAction(HistoryAction.DenyReset, Builder.Session.UserID, request.RequestorDomain, request.RequestorUsername, request.DistinguishedNameToPath(true), request.Hostname, justification).Insert();
                    }

                    // Success is decided by AuthoriseOrDenyByAdmin alone; flag and history results
                    // do not change the count.
                    requestsProcessed++;
                }
                else
                {
                    requestsFailed++;
                }
            }

            // Whether the request was accepted or denied, the response is now responded to!
            AuthorisationResponse.UpdateStatus(submittedRequests, Builder.Session.UserID, responseStatus, false, justification);

            // The batch response status has already been written for every submitted id at this
            // point. The counts only choose the message.
            if (requestsFailed > 0 && requestsProcessed == 0)
            {
                Message = Builder.GetLanguageString("pages_Authorisation_Input_FailedToUpdate");
                return;
            }

            if (requestsFailed > 0)
            {
                Message = Builder.GetLanguageString("pages_Authorisation_Input_FailedToUpdateSome");
                return;
            }

            this.Result = true;
            Message = Builder.GetLanguageString("pages_Authorisation_Input_Updated");
            return;
        }

        /// <summary>
        /// Main logic
        /// </summary>
        protected override void LoadData()
        {
            // The POSTed "request" field yields long ids; a null or empty array stops here with no
            // change made.
            long[] submittedRequests = Builder.RequestData.GetIntArray("request", Request.PostDataType.POST);
            if(submittedRequests == null || submittedRequests.Length == 0)
            {
                Message = Builder.GetLanguageString("authorisationRequest_JSON_NoRequestsSelected");
                return;
            }
            
            // Newlines in the posted text are converted by the NewlinesAsHTML filter as it is
            // read.
            string justification = Builder.RequestData.GetString("areq-j", null, Request.PostDataType.POST, FilterType.NewlinesAsHTML);
            if(string.IsNullOrWhiteSpace(justification))
            {
                // A blank justification becomes null and skips the minimum-length check below, so
                // it is accepted even when a minimum is configured.
                justification = null;
            }
            else if(justification.Length > 1000)
            {
                // Text over 1000 characters is truncated, not rejected. Because the branches are
                // exclusive, truncated text never reaches the minimum check.
                justification = justification.Substring(0, 1000);
            }
            else if(Security.AuthorisationRequestMinChars > 0 && justification.Length < Security.AuthorisationRequestMinChars)
            {
                // For example, with a minimum of 20 and a 12-character justification, the message
                // is formatted with 20 and nothing is processed.
                Message = String.Format(Builder.GetLanguageString("recordJustification_JSON_JustificationTooShort"), Security.AuthorisationRequestMinChars);
                return;
            }

            // approve or reject?
            RequestStatus requestStatus = RequestStatus.Approved;
            // These defaults are always overwritten below, since the final else returns before
            // they could be used.
            AuthorisationResponse.Status responseStatus = AuthorisationResponse.Status.Approved;

            // Approval is tested first, so approval wins when both approve and deny signals are
            // posted. The button must equal exactly "1", or the action must be "auth".
            if (Builder.RequestData.GetString("btn-conf-auth-req", "0", Request.PostDataType.POST) == "1" || Builder.RequestData.GetString("action", null, Request.PostDataType.POST) == "auth")
            {
                requestStatus = RequestStatus.Approved;
                responseStatus = AuthorisationResponse.Status.Approved;
            }
            else if (Builder.RequestData.GetString("btn-conf-deny-req", "0", Request.PostDataType.POST) == "1" || Builder.RequestData.GetString("action", null, Request.PostDataType.POST) == "deny")
            {
                requestStatus = RequestStatus.Denied;
                // A denied request pairs with the response status Rejected.
                responseStatus = AuthorisationResponse.Status.Rejected;
            }
            else
            {
                Message = Builder.GetLanguageString("authorisationRequest_JSON_InvalidAction");
                return;
            }

            // Admins never reach the responder path, so their decisions always go through
            // LoadForAdmin and AuthoriseOrDenyByAdmin.
            if(UserObject.UserIsAdmin())
            {
                processRequestsForAdmin(submittedRequests, justification, requestStatus, responseStatus);
                return;
            }

            processRequestsForResponder(submittedRequests, justification, requestStatus, responseStatus);
        }
    }
}
