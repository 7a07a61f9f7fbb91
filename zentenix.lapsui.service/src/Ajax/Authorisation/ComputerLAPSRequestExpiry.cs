/*
 * Builds a modal window for asking that a computer's LAPS password be expired, and is marked
 * obsolete. ProcessPreAuthInputs looks up the posted computer from ComputerPostInfoCache and keeps
 * it only if its mode includes the password reset request flag. Authorized then rejects the window
 * if that lookup was cleared or lacks a container identifier or computer GUID. WriteBody writes
 * hidden request fields and fetches the user's expire-password request for the computer. With no
 * such request it asks for a justification, with responses it lists them and offers to request
 * again, and otherwise it reports that the request is not yet authorised.
 */
using System;
using zentenix.http.Components.Bootstrap;
using zentenix.http.Components.Forms;
using zentenix.http.Components.Icons;
using zentenix.http.Components.Layout;
using DynamicBootstrapWindow = zentenix.http.DResource.DynamicBootstrapWindow;
using zentenix.resourcemanager;
using zentenix.http.Components;
using zentenix.lapsui.configuration;
using zentenix.log;
using zentenix.lapsui.db.LAPSDB.Security;
using zentenix.lapsui.service.Utilities;
using static zentenix.system.ExtensionMethods.StringExtensions;

namespace zentenix.lapsui.service.Ajax.Authorisation
{
#warning Worked this into the existing authorisation request flow, so this is no longer used.
    [DResourceAttr("computer-req-reset.html")]
    [Obsolete("Worked this into the existing authorisation request flow, so this is no longer used.")]
    class ComputerLAPSRequestExpiry : DynamicBootstrapWindowEx
    {
        /// <summary>
        /// Cleared to null in ProcessPreAuthInputs when the posted operation is not a password
        /// reset request, which makes Authorized return false.
        /// </summary>
        private ComputerPostInfo computerInfo;
        public ComputerLAPSRequestExpiry() : base("modal-laps-req-reset", false)
        {

        }
        public override void Initialize()
        {
            base.Initialize();
            Title = Builder.GetLanguageString("requestReset_Title");
        }

        public override void ProcessPreAuthInputs()
        {
            // The posted computer is resolved with the AccessGranted status for the session user.
            computerInfo = ComputerPostInfoCache.GetByPostId(Builder.RequestData, ComputerPostInfo.UserPasswordStatus.AccessGranted, Builder.Session.UserID, false);
            // The whole PasswordResetRequest flag must be present in Mode; other flags may be set
            // alongside it.
            if ((computerInfo.Mode & ComputerPostInfo.RequestFlags.PasswordResetRequest) != ComputerPostInfo.RequestFlags.PasswordResetRequest)
            {
                // The computer GUID and user ID are logged before computerInfo is cleared, since
                // they are unavailable afterwards.
                Log.Write(string.Format("Invalid password reset request, the requested operation isn't a password reset request, so this is not a valid request. Computer GUID: {0}, User ID: {1}", computerInfo.ComputerGUID, Builder.Session.UserID), LogCat.DEBUG);
                computerInfo = null;
            }
        }
        public override bool Authorized()
        {
            // The base check runs first, so a failing base result stops the method before
            // computerInfo is examined.
            if(!base.Authorized())
            {
                return false;
            }
            if (computerInfo == null)
            {
                return false;
            }
            // A blank or whitespace-only container identifier or computer GUID also rejects the
            // window.
            if (string.IsNullOrWhiteSpace(computerInfo.ContainerIdentifier) || string.IsNullOrWhiteSpace(computerInfo.ComputerGUID))
            {
                return false;
            }
            UserObject.UserIsAdmin();

            return false;
        }

        protected override void InitButtons()
        {
            base.InitButtons();
            // The confirm button is given the plain Button type rather than Submit. Its name is
            // set separately to the same value as its ID.
            Button btnConfirm = new Button(Builder.HTMLContent, new zentenix.http.Components.ComponentAttributes("btn-conf-req-reset-pw"));
            btnConfirm.Type = Button.ButtonType.Button;
            btnConfirm.Attributes.Name = "btn-conf-req-reset-pw";
            btnConfirm.Text = Builder.GetLanguageString("button_ConfirmRequest");
            btnConfirm.Icon = LineAwesomeIcon.Check;
            btnConfirm.Style = Button.ButtonStyle.Success;
            SetButton(ButtonSlot.CENTER_LEFT, btnConfirm);
        }

        protected override void WriteBody()
        {
            // Hidden fields post the computer's unique post ID as "request" and a mode value of 1.
            AddHiddenInput("request", computerInfo.UniqueId, "clpw-r");
            AddHiddenInput("m", 1.ToString(), "clpw-m");

            // Fetches the user's expire-password request for this computer. A null result means
            // there is none, and the user is asked to give a justification for a new one.
            AuthorisationRequest ar = AuthorisationRequest.GetForComputer(Builder.Session.UserID, computerInfo.ComputerGUID, true, AuthorisationRequest.RequestType.ExpireLAPSPassword);
            if (ar == null)
            {
                AddParagraph(Builder.GetLanguageString("expireLAPS_RequestRequired"));
                using (FormGroup fGroup = new FormGroup(Builder.HTMLContent))
                {
                    fGroup.AddLabel("clpw-ar-j", Builder.GetLanguageString("expireLAPS_Justification"));
                    using (zentenix.http.Components.Forms.TextArea tx = new TextArea(Builder.HTMLContent, new zentenix.http.Components.ComponentAttributes("clpw-aresreq-j", "clpw-aresreq-j"))) ;
                }
            }
            else
            {
                // Responses are listed only when there is at least one. They sit in a vertically
                // scrolling container, with one alert for each response.
                if(ar.Responses != null && ar.Responses.Count > 0)
                {
                    using (ScrollContainer sc = new ScrollContainer(Builder.HTMLContent, ScrollContainer.ScrollConfig.Y))
                    {
                        AddParagraph(Builder.GetLanguageString("expireLAPS_Responses"));
                        foreach (AuthorisationResponse ur in ar.Responses)
                        {
                            using (Alert a = new Alert(Builder.HTMLContent))
                            {
                                // Approved responses use the warning colour and denied ones the
                                // danger colour; an alert for any other status gets no text. The
                                // time is shown as hours, minutes and seconds, and a non-blank
                                // message is encoded and added after a colon.
                                if (ur.ResponseStatus == AuthorisationResponse.Status.Approved)
                                {
                                    a.BackgroundColour = BootstrapColour.Warning;
                                    if (string.IsNullOrWhiteSpace(ur.Message))
                                    {
                                        a.AppendFormat("{0:HH:mm:ss} - {1} {2}.", ur.ResponseTime, ur.ResponderUsername, Builder.GetLanguageString("expireLAPS_UserHasAuthorisedRequest"));
                                    }
                                    else
                                    {
                                        a.AppendFormat("{0:HH:mm:ss} - {1} {2}: {3}", ur.ResponseTime, ur.ResponderUsername, Builder.GetLanguageString("expireLAPS_UserHasAuthorisedRequest"), ur.Message.HTMLEncode());
                                    }
                                }
                                else if (ur.ResponseStatus == AuthorisationResponse.Status.Denied)
                                {
                                    a.BackgroundColour = BootstrapColour.Danger;
                                    if (string.IsNullOrWhiteSpace(ur.Message))
                                    {
                                        a.AppendFormat("{0:HH:mm:ss} - {1} {2}.", ur.ResponseTime, ur.ResponderUsername, Builder.GetLanguageString("expireLAPS_UserHasDeniedRequest"));
                                    }
                                    else
                                    {
                                        a.AppendFormat("{0:HH:mm:ss} - {1} {2}: {3}", ur.ResponseTime, ur.ResponderUsername, Builder.GetLanguageString("expireLAPS_UserHasDeniedRequest"), ur.Message.HTMLEncode());
                                    }

                                }
                            }
                        }
                    }
                    // After the earlier responses are shown, the user can raise the request again
                    // with a new justification.
                    AddParagraph(Builder.GetLanguageString("expireLAPS_Request_Again"));
                    using (FormGroup fGroup = new FormGroup(Builder.HTMLContent))
                    {
                        fGroup.AddLabel("clpw-ar-j", Builder.GetLanguageString("expireLAPS_Justification"));
                        using (zentenix.http.Components.Forms.TextArea tx = new TextArea(Builder.HTMLContent, new zentenix.http.Components.ComponentAttributes("clpw-aresreq-j", "clpw-aresreq-j"))) ;
                    }
                }
                else
                {
                    // A request that exists but has no responses yet only gets a
                    // not-yet-authorised notice, with no justification box.
                    AddParagraph(Builder.GetLanguageString("expireLAPS_NotYetAuthorised"));
                }
            }
        }
    }
}
