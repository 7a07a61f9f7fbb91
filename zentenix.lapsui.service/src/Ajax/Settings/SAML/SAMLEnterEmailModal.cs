/*
 * Renders a modal that asks for an email address and posts it with a submit Login button through
 * form "frm-saml-idp-email". Initialize clears RequiresLoggedInUser, and Authorized adds no check
 * beyond the base class. Besides the email field, the form carries two fixed hidden values, saml=1
 * and idpmode=2.
 */
using zentenix.http.Components.Forms;
using zentenix.http.Components.Layout;
using zentenix.http.Components.Bootstrap;
using zentenix.http.Components.Icons;
using zentenix.http.Components;
using zentenix.http.DResource;
using zentenix.resourcemanager;
using System;
using zentenix.http;

namespace zentenix.lapsui.service.Ajax.Settings.SAML
{
	[DResourceAttr("saml-idp-email-modal.html", 1, 1)]
	internal class SAMLEnterEmailModal : DynamicBootstrapWindowEx
	{
		public SAMLEnterEmailModal() : base("modal-saml-idp-email", false)
		{
		}

		#region Overrides

		public override void Initialize()
		{
			base.Initialize();
			Title = Builder.GetLanguageString("samlConfig_IdPEmail_Modal_Title");

			// With this cleared, the modal does not require a logged-in user.
			RequiresLoggedInUser = false;
		}

		protected override void SetupForm()
		{
			base.SetupForm();
			FormAttributes.ID = "frm-saml-idp-email";
			// The form method is set to POST explicitly, so the hidden fields and email are sent
			// in the request body.
			FormAttributes.Method = Form.PostMethod.POST;
		}

		public override bool Authorized()
		{
			if (!base.Authorized())
			{
				return false;
			}

			return true;
		}

		protected override void InitButtons()
		{
			base.InitButtons();

			Button btn = new Button(Builder.HTMLContent);
			btn.Icon = LineAwesomeIcon.SignInAltSolid;
			btn.Style = Button.ButtonStyle.primary;
			btn.Text = Builder.GetLanguageString("label_Login");
			btn.Type = Button.ButtonType.submit;
			SetButton(ButtonSlot.acceptbutton, btn);
		}

		protected override void WriteBody()
		{
			// Info
			using (Paragraph p = new Paragraph(Builder.HTMLContent))
			{
				p.Append(Builder.GetLanguageString("samlConfig_IdPEmail_Modal_Desc"));
			}

			using (new Div(Builder.HTMLContent, new ComponentAttributes("idpemail", null, "idpemail")))
			{
				// Hidden flag to indicate SAML state
				using (Input i = new Input(Builder.HTMLContent, Input.InputType.hidden, new ComponentAttributes(null, "saml")))
				{
					i.Value = 1.ToString();
				}
				using (Input i = new Input(Builder.HTMLContent, Input.InputType.hidden, new ComponentAttributes(null, "idpmode")))
				{
					i.Value = 2.ToString();
				}

				// Input for email
				using (new FormGroup(Builder.HTMLContent))
				{
					using (Label l = new Label(Builder.HTMLContent, "idp-email"))
					{
						l.Required();
						l.Append(Builder.GetLanguageString("samlConfig_IdPEmailAddress"));
					}
					// The input's id "idp-email" matches the label above, but the posted field
					// name is "idpemail". The browser accepts at most 320 characters and requires
					// a value.
					using (Input i = new Input(Builder.HTMLContent, Input.InputType.email, new ComponentAttributes("idp-email", "idpemail")))
					{
						i.MaxLength = 320;
						i.Required();
					}
				}
			}
		}

		#endregion
	}
}
