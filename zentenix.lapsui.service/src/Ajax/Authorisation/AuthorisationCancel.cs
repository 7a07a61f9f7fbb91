/*
 * Renders the confirmation dialog for cancelling one or more authorisation requests. Initialize
 * sets the localised title, and InitButtons keeps the base buttons and adds a red cancel-request
 * button in slot 1. WriteBody reads the posted request IDs to choose the message. If no IDs were
 * posted, the body says at least one is needed and removes the slot 1 button, so the button
 * appears only on the confirmation path.
 */
using System;
using System.Linq;
using zentenix.http.Components;
using zentenix.http.DResource;
using zentenix.http.Components.Forms;
using zentenix.lapsui.configuration;
using zentenix.lapsui.db.LAPSDB.Security;
using zentenix.resourcemanager;

namespace zentenix.lapsui.service.Ajax.Authorisation
{
    [DResourceAttr("computer-req-auth-canc.html")]
    class AuthorisationCancel : DynamicBootstrapWindowEx
    {
        public AuthorisationCancel() : base("modal-laps-req-auth-canc", false)
        {
            
        }

        public override void Initialize()
        {
            base.Initialize();
            Title = Builder.GetLanguageString("authorisationCancel_Title");
        }

        protected override void InitButtons()
        {
            base.InitButtons();

            Button cancel = new Button(null, new ComponentAttributes("sub-auth-cancel"));
            cancel.Icon = Icons.LineAwesomeIcon.Ban_Solid;
            cancel.Style = Button.ButtonStyle.Danger;
            cancel.Text = Builder.GetLanguageString("button_Cancel_Request");
            cancel.Type = Button.ButtonType.Button;
            SetButton(ButtonSlot.Slot1, cancel);
        }

        protected override void WriteBody()
        {
            using (Paragraph par = new Paragraph(Builder.HTMLContent))
            {
                long[] reqids = Builder.RequestData.GetIntArray("requests");
                // A missing or empty "requests" array both end up here. For example, posting zero
                // IDs gives the at-least-one message and no cancel button.
                if (reqids == null || reqids.Length == 0)
                {
                    par.Append(Builder.GetLanguageString("authorisationCancel_AtLeastOne"));
                    ClearButton(ButtonSlot.Slot1);
                    return;
                }
                
                par.Append(Builder.GetLanguageString("authorisationCancel_AreYouSure"));
            }
        }
    }
}
