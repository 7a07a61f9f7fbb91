/*
 * Builds the administrator-only confirmation dialog for the account expiry bypass action on one
 * user. The user ID arrives in request field "u" after authorization. If that ID is absent or the
 * user won't load, the body explains why and disables the confirm button. Otherwise it stores the
 * loaded user's ID in a hidden field also named "u" and shows the are-you-sure text.
 * Non-administrators are refused without a security history entry.
 */
using System;
using zentenix.http.Components;
using zentenix.http.Components.Forms;
using zentenix.http.Components.Icons;
using zentenix.http.DResource;
using zentenix.http.Request;
using zentenix.lapsui.db.LAPSDB.ActiveDirectory;
using zentenix.resourcemanager;
using UserSettingsEnum = zentenix.lapsui.db.LAPSDB.ActiveDirectory.User.UserSetting;
using static zentenix.http.DResource.DynamicBootstrapWindow;

namespace zentenix.lapsui.service.Ajax.Settings.Sections.Users
{
	[DResourceAttr("s-user-disable-aeb.html")]
	internal class EditUserDisableAccountExpiryCheck : DynamicBootstrapWindowEx
	{
		#region Private Members

		/// <summary>
		/// Zero stands for "no user selected" until ProcessPostAuthInputs reads the request.
		/// </summary>
		private Int64 selectedUserId = 0;

		#endregion

		#region Constructors

		public EditUserDisableAccountExpiryCheck() : base("modal-user-disable-aeb", false)
		{
		}

		#endregion

		#region Public Class Methods

		public override void Initialize()
		{
			base.Initialize();

			this.Title = base.Builder.GetLanguageString("action_EnableAccExpBypass", false);
		}

		protected override void SetupForm()
		{
			base.SetupForm();

			this.FormAttributes.ID = "modal-user-disable-aeb-form";
		}

		protected override void InitButtons()
		{
			base.InitButtons();

			Button button = new Button()
			{
				Type = Button.ButtonType.Submit,
				Text = base.Builder.GetLanguageString("action_Confirm", false),
				Style = Button.ButtonStyle.Danger,
				Icon = LineAwesomeIcon.FACheck
			};
			this.SetButton(ButtonSlot.Left, button);
		}

		public override bool Authorized()
		{
			if (!base.Authorized())
				return false;

			// Every bit of the Administrator flag must be present; anything less returns false.
			if ((UserObject.Settings & UserSettingsEnum.Administrator) != UserSettingsEnum.Administrator)
				return false;

			return true;
		}

		public override void ProcessPostAuthInputs()
		{
			// The second argument, 0, is the fallback value, which WriteBody treats as no
			// selection.
			this.selectedUserId = base.Builder.RequestData.GetInt64("u", 0, PostDataType.Raw);
		}

		protected override void WriteBody()
		{
			// add a div to hold our action for later replacement
			using (new Div(base.Builder.HTMLContent))
			{
				// add user selection content 
				using (Paragraph paragraph = new Paragraph(base.Builder.HTMLContent))
				{
					// Negative IDs are rejected together with zero, so u=-5 shows the same error
					// as an absent u.
					if (this.selectedUserId <= 0)
					{
						paragraph.Append(base.Builder.GetLanguageString("error_ValidUserMustBeSelected", false));
						// Disabling the left-slot confirm button from InitButtons stops
						// submission. The early return still closes the paragraph and div through
						// their using blocks.
						base.Buttons[ButtonSlot.Left].Attributes.Disable();
						return;
					}

					User selectedUser = new User();
					// A positive ID that matches no stored user stops here with the load error.
					if (!selectedUser.LoadByID(this.selectedUserId))
					{
						paragraph.Append(base.Builder.GetLanguageString("error_UserCouldNotBeLoaded", false));
						base.Buttons[ButtonSlot.Left].Attributes.Disable();
						return;
					}

					// and the input to hold it
					using (Input input = new Input(base.Builder.HTMLContent, Input.InputType.hidden, new ComponentAttributes(null, "u")))
					{
						// The hidden field posts back the loaded user's ID, not the raw request
						// value, under the name "u".
						input.Value = selectedUser.UserID.ToString();
					}

					// add the warning
					paragraph.Append(base.Builder.GetLanguageString("enableAccExpBypass_AreYouSure", false));
				}
			}
		}

		#endregion
	}
}
