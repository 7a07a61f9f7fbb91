/*
 * Shows the responses recorded against one authorisation request as a table in a modal window.
 * ProcessPreAuthInputs works out the request ID, loads the request and checks that the viewer may
 * see it, leaving _request null on any failure. Authorized then refuses the window whenever
 * _request is null. WriteBody assumes that check passed: it first runs CheckForExpiry, then writes
 * one row per response. Administrators whose admin load succeeds take a separate path that skips
 * the per-container permission checks.
 */
using System;
using System.Text;
using zentenix.http.Components;
using zentenix.http.DResource;
using zentenix.http.Components.Forms;
using zentenix.http.Components.Table;
using zentenix.lapsui.configuration;
using zentenix.lapsui.db.LAPSDB.Security;
using zentenix.lapsui.db.LAPSDB.Links;
using zentenix.lapsui.service.Utilities;
using zentenix.log;
using zentenix.lapsui.db.LAPSDB.UserSettings;
using zentenix.resourcemanager;
using Bootstrap = zentenix.http.Components.Bootstrap;

namespace zentenix.lapsui.service.Ajax.Authorisation
{
    [DResourceAttr("computer-req-auth-status.html")]
    class AuthorisationViewStatus : DynamicBootstrapWindowEx
    {
        /// <summary>
        /// Holds the loaded request with its responses. Null means not found, not loaded or not
        /// permitted, and every later step depends on this field.
        /// </summary>
        private AuthorisationRequestWithRequestor _request;

        public AuthorisationViewStatus() : base("modal-laps-req-auth-status", true)
        {
            
        }

        public override void Initialize()
        {
            base.Initialize();
            Title = Builder.GetLanguageString("authorisationViewStatus_Title");
        }

        public override void ProcessPreAuthInputs()
        {
            // A direct "requestid" value is the default. A non-blank posted "request" entry below
            // can replace it.
            long reqid = Builder.RequestData.GetInt64("requestid");
            string sreq = Builder.RequestData.GetString("request");
            if (!string.IsNullOrWhiteSpace(sreq))
            {
                // Looks up the cached computer entry for this user in the AuthorisationDenied
                // state. When that entry holds a positive request ID, that ID replaces requestid.
                ComputerPostInfo cpi = ComputerPostInfoCache.GetByPostId(Builder.RequestData, ComputerPostInfo.UserPasswordStatus.AuthorisationDenied, Builder.Session.UserID, false);
                if (cpi != null && cpi.AuthorisationRequestID > 0)
                    reqid = cpi.AuthorisationRequestID;
            }

            // A zero or negative ID leaves _request null, so Authorized will reject the window.
            if (reqid > 0)
            {
                _request = new AuthorisationRequestWithRequestor();
                // Admins whose admin load succeeds skip all checks below. A non-admin, or an admin
                // whose admin load fails, falls through to the per-user load.
                if (!UserObject.UserIsAdmin() || !_request.LoadWithResponsesForAdmin(reqid))
                {
                    if (!_request.LoadWithResponses(reqid, Builder.Session.UserID))
                    {
                        Log.Write("Failed to load Authorisation Request with ID {0} for processing (ViewStatus).", LogCat.Audit, reqid);
                        _request = null;
                    }
                    else
                    {
                        //Check permissions
                        if (_request.RequestorID != Builder.Session.UserID)
                        {
                            // Requestors always see their own request; anyone else needs container
                            // rights, which are fetched here.
                            ContainerPermission perms = UserContainer.GetUserPermissionsByContainer(Builder.Session.UserID, _request.ContainerID);
                            if (_request.Type == AuthorisationRequest.RequestType.SelfService)
                            {
                                // Self-service access is refused only when all three routes fail.
                                // The viewer lacks ManageSelfService on the container, is not an
                                // authoriser for the request's GUID, and is not a user authoriser
                                // of the requestor on a request flagged
                                // IsUserAuthorisationRequest. For example, a viewer without
                                // ManageSelfService, not listed for the GUID, looking at a request
                                // without that flag is denied and logged.
                                if ((perms & ContainerPermission.ManageSelfService) != ContainerPermission.ManageSelfService && !SelfService.UserIsAuthoriser(Builder.Session.UserID, _request.GUID) &&
                                    ((_request.Flags & AuthorisationRequest.RequestFlags.IsUserAuthorisationRequest)!=AuthorisationRequest.RequestFlags.IsUserAuthorisationRequest || !SelfService.UserIsAuthoriserToUser(Builder.Session.UserID, _request.RequestorID)))
                                {
                                    Log.Write("Permission denied to container {0} for self service authorisation request {1}.", LogCat.Audit, _request.ContainerID, _request.RequestID);
                                    _request = null;
                                    return;
                                }
                            }
                            else if ((perms & ContainerPermission.ViewPasswordHistory) != ContainerPermission.ViewPasswordHistory)
                            {
                                // Request types other than self-service need only
                                // ViewPasswordHistory on the container.
                                Log.Write("Permission denied to container {0} for authorisation request {1}.", LogCat.Audit, _request.ContainerID, _request.RequestID);
                                _request = null;
                                return;
                            }
                        }
                    }
                }
            }
        }

        public override bool Authorized()
        {
            if (!base.Authorized())
                return false;
            // This check only means something after ProcessPreAuthInputs has run, because a null
            // _request covers every missing ID, load failure and permission failure.
            if (_request == null)
                return false;
            
            return true;
        }

        public void CheckForExpiry()
        {
            // Runs only when the viewer is the requestor and at least one response exists; other
            // viewers never change the expiry.
            if (_request.RequestorID == Builder.Session.UserID && _request.Responses!=null && _request.Responses.Count>0)
            {
                bool expire = false;
                // A single Denied response is enough, and the loop does not stop early. For
                // example, responses Authorised, Denied and Pending set expire.
                foreach(AuthorisationResponse resp in _request.Responses)
                {
                    if (resp.ResponseStatus == AuthorisationResponse.Status.Denied)
                        expire = true;
                }
                if (expire)
                {
                    Log.Write("Setting expiry for request {0} after user viewed its status as the request was denied.", LogCat.Log, _request.RequestID);
                    // Passes 0 to UpdateExpiry, which the log line above records as setting the
                    // expiry of the denied request once its requestor has seen it.
                    _request.UpdateExpiry(0);
                }
            }
        }

        protected override void WriteBody()
        {
            // The expiry check runs before rendering, so each time the requestor views a denied
            // request the update is triggered.
            CheckForExpiry();
            using(Table tbl = new Table(Builder.HTMLContent))
            {
                tbl.Responsive = true;
                tbl.Attributes.AddClass("detail-table");
                tbl.AddHeader(null, Builder.GetLanguageString("authorisationViewStatus_Table_Head_Responder"), Builder.GetLanguageString("authorisationViewStatus_Table_Head_Time"),
                    Builder.GetLanguageString("authorisationViewStatus_Table_Head_Status"), Builder.GetLanguageString("authorisationViewStatus_Table_Head_Message"));

                // With no responses the table keeps only its header row.
                if(_request.Responses!=null && _request.Responses.Count > 0)
                {
                    foreach(AuthorisationResponse resp in _request.Responses)
                    {
                        using(Row r = tbl.AddRow())
                        {
                            r.AddCell(resp.ResponderUsername);
                            // A response without a time shows a no-response label instead of a
                            // date.
                            if (resp.ResponseTime.HasValue)
                                r.AddCell(resp.ResponseTime.Value.ToFormattedDateTime(true));
                            else
                                r.AddCell(Builder.GetLanguageString("authorisationViewStatus_Table_No_Response"));
                            // Each known status maps to its own icon, colour and label. Any other
                            // value falls to the default unknown cell with the dark colour.
                            switch (resp.ResponseStatus)
                            {
                                case AuthorisationResponse.Status.Pending:
                                    r.AddIconCell(Icons.LineAwesomeIcon.Hourglass_Half_Solid, Bootstrap.BootstrapColour.Info, Builder.GetLanguageString("authorisationRequest_Status_Pending"));
                                    break;
                                case AuthorisationResponse.Status.Notified:
                                    r.AddIconCell(Icons.LineAwesomeIcon.Envelope_Solid, Bootstrap.BootstrapColour.Info, Builder.GetLanguageString("authorisationRequest_Status_Sent"));
                                    break;
                                case AuthorisationResponse.Status.Authorised:
                                    r.AddIconCell(Icons.LineAwesomeIcon.Check_Circle, Bootstrap.BootstrapColour.Success, Builder.GetLanguageString("authorisationRequest_Status_Authorised"));
                                    break;
                                case AuthorisationResponse.Status.Denied:
                                    r.AddIconCell(Icons.LineAwesomeIcon.Ban_Solid, Bootstrap.BootstrapColour.Warning, Builder.GetLanguageString("authorisationRequest_Status_Denied"));
                                    break;
                                default:
                                    r.AddIconCell(Icons.LineAwesomeIcon.Exclamation_Circle_Solid, Bootstrap.BootstrapColour.Dark, Builder.GetLanguageString("authorisationRequest_Status_Unknown"));
                                    break;
                            }
                            // A blank or whitespace-only message writes a non-breaking space, so
                            // the cell is not empty.
                            if (string.IsNullOrWhiteSpace(resp.Message))
                                r.AddCell("&nbsp;");
                            else
                                r.AddCell(resp.Message);
                        }
                    }
                }
            }
        }
    }
}
