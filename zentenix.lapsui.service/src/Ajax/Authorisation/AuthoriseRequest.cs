/*
 * Builds a modal window where a user reviews pending password authorisation requests and then
 * authorises or denies them. ProcessPostAuthInputs reads the posted request IDs and loads each
 * one. It keeps only pending requests the current user may answer, and notes whether any of them
 * was raised by the user themselves when self-authorising is prevented. InitButtons and WriteBody
 * read the resulting _requests array and self-request flag. If ProcessPostAuthInputs has not
 * filled them, _requests is null and both behave as if no request was selected. With no usable
 * request the body shows a notice and removes both buttons. With one request it shows that request
 * in detail, and with several it lists them in a table, followed in both cases by a response
 * justification box.
 */
using zentenix.http.Components.Bootstrap;
using zentenix.http.Components.Forms;
using zentenix.http.Components.Icons;
using zentenix.http.Components.Layout;
using zentenix.http.Components.Table;
using DynamicBootstrapWindow = zentenix.http.DResource.DynamicBootstrapWindow;
using zentenix.http.Request;
using zentenix.log;
using zentenix.lapsui.db.LAPSDB.Security;
using zentenix.lapsui.db.LAPSDB.Links;
using System;
using System.Collections.Generic;
using System.Linq;
using zentenix.resourcemanager;
using zentenix.lapsui.configuration;
using zentenix.lapsui.db.LAPSDB.UserSettings;
using zentenix.http;
using static zentenix.system.ExtensionMethods.StringExtensions;
using zentenix.http.Components;

namespace zentenix.lapsui.service.Ajax.Authorisation
{
    [DResourceAttr("computer-req-auth.html")]
    class AuthoriseRequest : DynamicBootstrapWindowEx
    {
        /// <summary>
        /// Holds requests that loaded, were still pending and passed the permission checks. It
        /// stays null when no request IDs were posted, and InitButtons and WriteBody treat that the
        /// same as an empty array.
        /// </summary>
        private AuthorisationRequestWithRequestor[] _requests;
        /// <summary>
        /// Set only when PreventSelfAuthorising is on and at least one kept request was raised by
        /// the current user. It chooses the warning text and can disable the authorise button.
        /// </summary>
        private bool _includesAtLeastOneSelfRequest = false;

        public AuthoriseRequest() : base("modal-laps-req-auth", false)
        {
        }

        public override void Initialize()
        {
            base.Initialize();
            Title = Builder.GetLanguageString("authorisationRequest_Title");
        }
        protected override void SetupForm()
        {
            base.SetupForm();
            FormAttributes.ID = "frm-laps-req-auth";
        }
        public override void ProcessPostAuthInputs()
        {
            // The IDs come from the posted "request" field. A missing or empty array skips all
            // processing and leaves _requests null.
            long[] requestIDs = Builder.RequestData.GetIntArray("request", PostDataType.SERVER);
            if (requestIDs != null && requestIDs.Length > 0)
            {
                List<AuthorisationRequestWithRequestor> requests = new List<AuthorisationRequestWithRequestor>();
                // Caches the container-level decision per container ID and request type, so the
                // permission lookup runs once per container and type even when many requests
                // share one.
                Dictionary<(long, AuthorisationRequest.RequestType), bool> containerAuthorisation = new Dictionary<(long, AuthorisationRequest.RequestType), bool>();
                foreach (long requestID in requestIDs)
                {
                    AuthorisationRequestWithRequestor r = new AuthorisationRequestWithRequestor();
                    // Admins bypass the container permission checks: any request that loads
                    // through LoadForAdmin and is still pending is kept. The continue stops the
                    // responder path below from also running for that ID.
                    if (UserObject.UserIsAdmin())
                    {
                        if (r.LoadForAdmin(requestID))
                        {
                            if (r.Status == AuthorisationRequest.RequestStatus.Pending)
                            {
                                // We're an admin, so we can deal with it now.
                                requests.Add(r);
                            }
                        }
                        else
                        {
                            Log.Write("Failed to load Authorisation Request with ID {0} for processing as Admin.", LogCat.DEBUG, requestID);
                        }
                        continue;
                    }
                    // Non-admins load the request as a responder with their session user ID. An ID
                    // that fails to load is only logged and skipped.
                    if (r.LoadForResponder(requestID, Builder.Session.UserID))
                    {
                        // Requests that are no longer pending are dropped without logging.
                        if (r.Status == AuthorisationRequest.RequestStatus.Pending)
                        {
                            // For the first request of a given container and type, the user's
                            // permissions on that container are looked up once and a decision is
                            // made.
                            if (!containerAuthorisation.ContainsKey((r.ContainerID, r.Type)))
                            {
                                ContainerPermission cp = UserContainer.GetUserPermissionsByContainer(Builder.Session.UserID, r.ContainerID);
                                // Self-service requests pass in one of three ways: through the
                                // container's Self_Service_Authorise flag, through the user being
                                // an authoriser for the request's GUID, or, when the request's
                                // flags include managers, through the user being an authoriser for
                                // the requestor. Only the container-flag outcome is cached. The
                                // other two depend on the individual request, so a later
                                // self-service request in the same container repeats the lookup.
                                if (r.Type == AuthorisationRequest.RequestType.SelfService)
                                {
                                    if ((cp & ContainerPermission.Self_Service_Authorise) == ContainerPermission.Self_Service_Authorise)
                                    {
                                        containerAuthorisation.Add((r.ContainerID, r.Type), true);
                                        requests.Add(r);
                                    }
                                    else if (zentenix.lapsui.db.LAPSDB.UserSettings.SelfService.UserIsAuthoriser(Builder.Session.UserID, r.GUID))
                                    {
                                        requests.Add(r);
                                    }
                                    else if ((r.Flags & AuthorisationRequest.RequestFlags.SelfService_IncludeManagersAsAuthorisers) == AuthorisationRequest.RequestFlags.SelfService_IncludeManagersAsAuthorisers)
                                    {
                                        if (zentenix.lapsui.db.LAPSDB.UserSettings.SelfService.UserIsAuthoriserToUser(Builder.Session.UserID, r.RequestorID))
                                        {
                                            requests.Add(r);
                                        }
                                        else
                                        {
                                            Log.Write("Permission denied to container {0} for self service authorisation request {1}.", LogCat.DEBUG, r.ContainerID, r.RequestID);
                                        }
                                    }
                                    else
                                    {
                                        Log.Write("Permission denied to container {0} for self service authorisation request {1}.", LogCat.DEBUG, r.ContainerID, r.RequestID);
                                    }
                                }
                                else if ((cp & ContainerPermission.Authorise_Password) == ContainerPermission.Authorise_Password)
                                {
                                    containerAuthorisation.Add((r.ContainerID, r.Type), true);
                                    requests.Add(r);
                                }
                                else
                                {
                                    Log.Write("Permission denied to container {0} for authorisation request {1}.", LogCat.DEBUG, r.ContainerID, r.RequestID);
                                    // Cache the refusal so later requests of the same type in the
                                    // same container are dropped without another lookup.
                                    containerAuthorisation.Add((r.ContainerID, r.Type), false);
                                }
                            }
                            else if (containerAuthorisation[(r.ContainerID, r.Type)])
                            {
                                requests.Add(r);
                            }
                        }
                    }
                    else
                    {
                        Log.Write("Failed to load Authorisation Request with ID {0} for processing (AuthoriseRequest).", LogCat.DEBUG, requestID);
                    }
                }
                // With self-authorising prevented, the kept requests are scanned for one whose
                // requestor is the current user, and the scan stops at the first match. Such
                // requests stay in the list; only the flag records them.
                if (zentenix.lapsui.configuration.UserSettings.PreventSelfAuthorising)
                {
                    foreach (AuthorisationRequestWithRequestor ar in requests)
                    {
                        if (ar.RequestorID == UserObject.UserID)
                        {
                            _includesAtLeastOneSelfRequest = true;
                            break;
                        }
                    }
                }

                // An empty list becomes a zero-length array rather than null, and the later checks
                // handle both cases the same way.
                _requests = requests.ToArray();
            }
        }

        protected override void InitButtons()
        {
            base.InitButtons();
            // Both buttons submit the form with the value "1" under their own names.
            Button authoriseButton = new Button(Builder.HTMLContent, new zentenix.http.Components.ComponentAttributes("btn-conf-auth-req", "btn-conf-auth-req"));
            authoriseButton.Type = Button.ButtonType.Submit;
            authoriseButton.Value = "1";
            authoriseButton.Text = Builder.GetLanguageString("authorisationRequest_Button_Authorise");
            authoriseButton.Icon = LineAwesomeIcon.Check_Circle;
            authoriseButton.Style = Button.ButtonStyle.Primary;
            // The authorise button is disabled when there is nothing to authorise, or when the
            // only request is the user's own. For example, with one own request, Length is 1 and
            // the flag is set, so the button is disabled. With that request plus another, Length
            // is 2 and the button stays enabled.
            if (_requests == null || _requests.Length == 0 || (_includesAtLeastOneSelfRequest && _requests.Length == 1))
            {
                authoriseButton.Attributes.Disable();
            }
            SetButton(ButtonSlot.CENTER_LEFT, authoriseButton);
            // The deny button is not disabled here, even when a request is the user's own.
            Button denyButton = new Button(Builder.HTMLContent, new zentenix.http.Components.ComponentAttributes("btn-conf-deny-req", "btn-conf-deny-req"));
            denyButton.Type = Button.ButtonType.Submit;
            denyButton.Value = "1";
            denyButton.Text = Builder.GetLanguageString("authorisationRequest_Button_Deny");
            denyButton.Icon = LineAwesomeIcon.Times_Circle;
            denyButton.Style = Button.ButtonStyle.Danger;
            SetButton(ButtonSlot.CENTER_RIGHT, denyButton);
        }
        protected override void WriteBody()
        {
            // With no usable request, both button slots are cleared and only a notice is written.
            // The early return also skips the justification box at the end.
            if (_requests == null || _requests.Length == 0)
            {
                ClearButton(ButtonSlot.CENTER_LEFT);
                ClearButton(ButtonSlot.CENTER_RIGHT);
                using (HeaderText title = new HeaderText(Builder.HTMLContent, 4))
                {
                    title.Append(Builder.GetLanguageString("authorisationRequest_NoValidRequest"));
                }
                using (Paragraph para = new Paragraph(Builder.HTMLContent))
                {
                    para.Append(Builder.GetLanguageString("authorisationRequest_SelectOneOrMore"));
                }
                return;
            }
            // A single request is posted back through a hidden "request" field, the same name
            // ProcessPostAuthInputs reads, and is then described in detail.
            if (_requests.Length == 1)
            {
                using (Input hidden = new Input(Builder.HTMLContent, Input.InputType.hidden, new zentenix.http.Components.ComponentAttributes(null, "request")))
                {
                    hidden.Value = _requests[0].RequestID.ToString();
                }
                // The single-request wording of the self-authorisation warning is used here; the
                // table branch uses the multiple-request wording.
                if (_includesAtLeastOneSelfRequest == true)
                {
                    using (Alert a = new Alert(Builder.HTMLContent, BootstrapColour.Secondary, BootstrapColour.Light))
                    {
                        a.Append(Builder.GetLanguageString("authorisationRequest_SelfAuthorisationWarning_SingleRequest"));
                    }
                }
                // Retrieve-password and self-service requests share the read-password heading, and
                // any other type gets the reset-password heading. A null hostname becomes an empty
                // string before it is encoded.
                if (_requests[0].Type == AuthorisationRequest.RequestType.RetrievePassword)
                {
                    using (HeaderText title = new HeaderText(Builder.HTMLContent, 6))
                    {
                        title.AppendFormat(Builder.GetLanguageString("authorisationRequest_ReadPasswordOf"), (_requests[0].Hostname ?? "").HTMLEncode());
                    }
                }
                else if (_requests[0].Type == AuthorisationRequest.RequestType.SelfService)
                {
                    using (HeaderText title = new HeaderText(Builder.HTMLContent, 6))
                    {
                        title.AppendFormat(Builder.GetLanguageString("authorisationRequest_ReadPasswordOf"), (_requests[0].Hostname ?? "").HTMLEncode());
                    }
                }
                else
                {
                    using (HeaderText title = new HeaderText(Builder.HTMLContent, 6))
                    {
                        title.AppendFormat(Builder.GetLanguageString("authorisationRequest_ResetPasswordOf"), (_requests[0].Hostname ?? "").HTMLEncode());
                    }
                }
                // A blank or whitespace-only justification gets a note naming the requestor
                // instead of an empty justification block.
                if (string.IsNullOrWhiteSpace(_requests[0].Justification))
                {
                    using (SmallNote sn = new SmallNote(Builder.HTMLContent))
                    {
                        sn.AppendFormat(Builder.GetLanguageString("authorisationRequest_NoJustification"), _requests[0].RequestorUsername.HTMLEncode());
                    }
                }
                else
                {
                    using (SmallNote sn = new SmallNote(Builder.HTMLContent))
                    {
                        // The requestor's username fills the placeholder in the language string;
                        // it and the justification below are encoded.
                        sn.AppendFormat("<strong>" + Builder.GetLanguageString("authorisationRequest_ProvidedJustification") + "</strong><br />", _requests[0].RequestorUsername.HTMLEncode());
                        sn.Append(_requests[0].Justification.HTMLEncode());
                    }
                }
                // A rule separates the request details from the shared note and justification box
                // below.
                Builder.HTMLContent.Append("<hr>");
            }
            else
            {
                if (_includesAtLeastOneSelfRequest == true)
                {
                    using (Alert a = new Alert(Builder.HTMLContent, BootstrapColour.Secondary, BootstrapColour.Light))
                    {
                        a.Append(Builder.GetLanguageString("authorisationRequest_SelfAuthorisationWarning_MultipleRequests"));
                    }
                }

                using (Table t = new Table(Builder.HTMLContent))
                {                    
                    // More than five requests switch the table to vertical scrolling. For example,
                    // six requests scroll, while five do not.
                    if (_requests.Length > 5)
                    {
                        t.ScrollConfig = ScrollContainer.ScrollConfig.Y;
                    }
                    using (Row hr = t.AddHeader())
                    {
                        // The first column holds the request type label, so its header is left as
                        // a non-breaking space.
                        hr.AddCells(new string[]
                        {
                            "&nbsp;",
                            Builder.GetLanguageString("authorisationRequest_Table_Head_Requestor"),
                            Builder.GetLanguageString("authorisationRequest_Table_Head_Computer"),
                        });
                    }
                    foreach (AuthorisationRequestWithRequestor r in _requests)
                    {
                        using (Row tr = t.AddRow())
                        {
                            // Each known request type maps to its label. For any other type, the
                            // loop moves on without writing cells to the row it just added.
                            string reqType = "";
                            if (r.Type == AuthorisationRequest.RequestType.RetrievePassword)
                            {
                                reqType = Builder.GetLanguageString("authorisationRequest_Read");
                            }
                            else if (r.Type == AuthorisationRequest.RequestType.SelfService)
                            {
                                reqType = Builder.GetLanguageString("authorisationRequest_SelfService");
                            }
                            else if (r.Type == AuthorisationRequest.RequestType.ExpireLAPSPassword)
                            {
                                reqType = Builder.GetLanguageString("authorisationRequest_Reset");
                            }
                            else
                            {
                                continue;
                            }
                            tr.AddCell(reqType);
                            // The requestor is shown as domain/username, joined first and then
                            // encoded as one string.
                            tr.AddCell((r.RequestorDomain + "/" + r.RequestorUsername).HTMLEncode());
                            // Each row carries its request ID in a hidden "requests[]" input next
                            // to the encoded hostname, so the submitted form includes every listed
                            // ID.
                            tr.AddCell(string.Format("<input type=\"hidden\" name=\"requests[]\" value=\"{0}\">{1}", r.RequestID, (r.Hostname ?? "").HTMLEncode()));
                        }
                    }
                }
            }
            // This note and the justification box are written for both the single-request and
            // table layouts.
            using (SmallNote sn = new SmallNote(Builder.HTMLContent))
            {
                sn.Append(Builder.GetLanguageString("authorisationRequest_ToAuthoriseOrDeny"));
            }
            using (FormGroup fg = new FormGroup(Builder.HTMLContent, new zentenix.http.Components.ComponentAttributes(null, null, "mt-4")))
            {
                fg.AddLabel("areq-j", Builder.GetLanguageString("authorisationRequest_ResponseJustification"));
                using (TextArea ta = new TextArea(Builder.HTMLContent, new zentenix.http.Components.ComponentAttributes("areq-j", "areq-j")))
                {
                    // The responder's justification is limited to 500 characters through the text
                    // area's MaxLength.
                    ta.MaxLength = 500;
                }
            }
        }
    }
}
