/*
 * Builds the administrator-only dialog that collects an address for an SMTP test email. The
 * overrides give the window its title, form ID and a submit button. Non-administrators are
 * refused, and the attempt is recorded in the security history. The body either says email
 * notifications are off or shows a description and a required email input, prefilled from the
 * current session when it has an address.
 */
using System;

using zentenix.http.DResource;
using zentenix.http.Components;
using zentenix.http.Components.Forms;
using zentenix.http.Components.Icons;
using zentenix.lapsui.configuration;
using zentenix.lapsui.db.LAPSDB.ActiveDirectory;
using zentenix.lapsui.db.LAPSDB.History;
using zentenix.resourcemanager;
using UserSettingsEnum = zentenix.lapsui.db.LAPSDB.ActiveDirectory.User.UserSetting;
using static zentenix.http.DResource.DynamicBootstrapWindow;
using static zentenix.http.Components.Forms.Input;

namespace zentenix.lapsui.service.Ajax.Settings.Sections.Email
{
	[DResourceAttr("s-smtp-test-email.html")]
	internal class SMTPTestEmailModal: DynamicBootstrapWindowEx
	{
		public SMTPTestEmailModal() : base("modal-smtp-test-email", false)
		{
		}

		public override void Initialize()
		{
			base.Initialize();

			this.Title = base.Builder.GetLanguageString("testSMTP_Title", false);
		}

		protected override void SetupForm()
		{
			base.SetupForm();

			this.FormAttributes.ID = "form-smtp-test-email";
		}

		protected override void InitButtons()
		{
			base.InitButtons();

			// Being a submit button, it posts this window's form, which carries the email input
			// written in WriteBody.
			Button btnStart = new Button(null, new ComponentAttributes("btn-test-email", "btn-test-email"))
			{
				Type = Button.ButtonType.Submit,
				Text = base.Builder.GetLanguageString("button_SendTestEmail", false),
				Style = Button.ButtonStyle.Primary,
				Icon = LineAwesomeIcon.FAEnvelope
			};
			this.SetButton(ButtonSlot.Left, btnStart);
		}

		public override bool Authorized()
		{
			if (!base.Authorized())
				return false;

			// The mask test needs every bit of Administrator set in the caller's settings. A user
			// whose settings lack the flag masks to something other than Administrator and is
			// refused.
			if ((UserObject.Settings & UserSettingsEnum.Administrator) != UserSettingsEnum.Administrator)
			{
				// The refused attempt is written to the security history with the caller's ID,
				// domain and username before returning false.
				HistoryLog.Security(UserObject.UserID, base.Builder.GetLanguageString("historyLog_Security_Attempt_SendTestEmail", true), UserObject.Domain, UserObject.Username);
				return false;
			}

			return true;
		}

		protected override void WriteBody()
		{
			using (new Div(base.Builder.HTMLContent, new ComponentAttributes()))
			{
				// are email notifications enabled?
				if (!configuration.Email.EmailIsEnabled())
				{
					// no, tell the user
					using (Paragraph paragraph = new Paragraph(base.Builder.HTMLContent))
					{
						paragraph.Append(base.Builder.GetLanguageString("testSMTP_NotEnabled", false));
					}

					// Returning here skips the description and the input entirely. The enclosing
					// using blocks still close the paragraph and the div.
					return;
				}

				// explain the purpose of this window
				using (Paragraph paragraph = new Paragraph(base.Builder.HTMLContent))
				{
					paragraph.Append(base.Builder.GetLanguageString("testSMTP_Desc", false));
				}

				// add an input control for the email
				using (new FormGroup(base.Builder.HTMLContent))
				{
					// The label gets the same ID string as the input below, tying the caption to
					// that field.
					using (Label label = new Label(base.Builder.HTMLContent, "inp-test-email"))
					{
						label.Append(base.Builder.GetLanguageString("testSMTP_Address", false));
					}

					using (Input email = new Input(base.Builder.HTMLContent, InputType.email, new ComponentAttributes("inp-test-email", "inp-test-email")))
					{
						email.Autocomplete = AutoCompleteValues.Email;
						// Marking the field required keeps the browser from submitting the form
						// with no address.
						email.Required();

						// A blank or whitespace-only session address leaves the field empty rather
						// than prefilling spaces.
						if (!String.IsNullOrWhiteSpace(base.Builder.Session.EmailAddress))
							email.Value = base.Builder.Session.EmailAddress;
					}
				}
				
			}
		}
	
	}
}
