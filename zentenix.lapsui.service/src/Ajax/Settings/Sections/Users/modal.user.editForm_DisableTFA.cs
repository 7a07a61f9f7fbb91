/*
 * Builds the administrator-only confirmation dialog for turning off two-factor authentication for
 * one user. The target user ID comes from request field "u" after authorization. The body then
 * runs its checks in order: no ID, load failure, group account, no two-factor key. Each failure
 * shows its own message and disables the confirm button. Only when every check passes is the ID
 * written back into a hidden "u" field beside the warning. Non-administrators are refused, and the
 * attempt is recorded in the security history.
 */
using System;
using zentenix.http.Components;
using zentenix.http.Components.Forms;
using zentenix.http.Components.Icons;
using zentenix.http.DResource;
using zentenix.http.Request;
using zentenix.lapsui.db.LAPSDB.ActiveDirectory;
using zentenix.lapsui.db.LAPSDB.History;
using zentenix.resourcemanager;
using UserSettingsEnum = zentenix.lapsui.db.LAPSDB.ActiveDirectory.User.UserSetting;
using static zentenix.http.DResource.DynamicBootstrapWindow;

namespace zentenix.lapsui.service.Ajax.Settings.Sections.Users
{
	[DResourceAttr("s-user-disable-tfa.html")]
	internal class EditUserDisableTFA: DynamicBootstrapWindowEx
	{
		#region Private Members

		/// <summary>
		/// Zero means no user is selected until ProcessPostAuthInputs sets it.
		/// </summary>
		private Int64 selectedUserId = 0;

		#endregion

		#region Constructors

		public EditUserDisableTFA(): base("modal-user-disable-tfa", false)
		{
		}

		#endregion

		#region Public Class Methods

		public override void Initialize()
		{
			base.Initialize();

			this.Title = base.Builder.GetLanguageString("action_DisableTwoFactor", false);
		}

		protected override void SetupForm()
		{
			base.SetupForm();

			this.FormAttributes.ID = "modal-user-disable-tfa-form";
		}

		protected override void InitButtons()
		{
			base.InitButtons();

			Button button = new Button()
			{
				Type = Button.ButtonType.Submit,
				Text = base.Builder.GetLanguageString("action_DisableTwoFactor", false),
				Style = Button.ButtonStyle.Danger,
				Icon = LineAwesomeIcon.FACheck
			};
			this.SetButton(ButtonSlot.Left, button);
		}

		public override bool Authorized()
		{
			if (!base.Authorized())
				return false;

			if ((UserObject.Settings & UserSettingsEnum.Administrator) != UserSettingsEnum.Administrator)
			{
				// The refused attempt is logged with the caller's ID, domain and username before
				// returning false.
				HistoryLog.Security(UserObject.UserID, base.Builder.GetLanguageString("historyLog_Security_AttemptDisableTFA", true), UserObject.Domain, UserObject.Username);
				return false;
			}

			return true;
		}

		public override void ProcessPostAuthInputs()
		{
			// The second argument, 0, is the fallback, which WriteBody reads as no selection.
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
					// Zero or negative IDs are treated as no selection.
					if (this.selectedUserId <= 0)
					{
						paragraph.Append(base.Builder.GetLanguageString("error_ValidUserMustBeSelected", false));
						// The window stays viewable, but with the confirm button disabled it can't
						// be submitted. The using blocks still close their elements on return.
						base.Buttons[ButtonSlot.Left].Attributes.Disable();
						return;
					}

					User selectedUser = new User();
					if (!selectedUser.LoadByID(this.selectedUserId))
					{
						paragraph.Append(base.Builder.GetLanguageString("error_UserCouldNotBeLoaded", false));
						base.Buttons[ButtonSlot.Left].Attributes.Disable();
						return;
					}

					// Groups are checked before the key, so a group entry gets the group message
					// even if it holds a key.
					if ((selectedUser.Settings & UserSettingsEnum.IsGroup) == UserSettingsEnum.IsGroup)
					{
						paragraph.Append(base.Builder.GetLanguageString("disableTwoFactor_GroupsCannotUseTFA", false));
						base.Buttons[ButtonSlot.Left].Attributes.Disable();
						return;
					}

					// Only a null key counts as not enrolled; any other value passes on to the
					// confirmation.
					if (selectedUser.TwoFactorKey == null)
					{
						paragraph.Append(base.Builder.GetLanguageString("disableTwoFactor_UserDoesntHaveTFA", false));
						base.Buttons[ButtonSlot.Left].Attributes.Disable();
						return;
					}

					// and the input to hold it
					using (Input input = new Input(base.Builder.HTMLContent, Input.InputType.hidden, new ComponentAttributes(null, "u")))
					{
						// Echoing the loaded user's ID makes the submitted form target the same
						// user that passed these checks.
						input.Value = selectedUser.UserID.ToString();
					}

					// add the warning
					paragraph.Append(base.Builder.GetLanguageString("disableTwoFactor_AreYouSure", false));
				}
			}
		}

		#endregion
	}
}
