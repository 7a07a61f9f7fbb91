/*
 * Builds a confirmation modal for removing users. It loads the ids posted under "u" and drops any
 * that fail to load. With no users it shows an error and disables the Remove button; otherwise it
 * asks for confirmation above an expanded list of the users. Access needs the ModifyADSettings
 * flag, and a refusal is logged with its own message.
 */
using zentenix.http;
using zentenix.http.DResource;
using zentenix.http.Components;
using zentenix.http.Components.Forms;
using zentenix.http.Components.Icons;
using zentenix.lapsui.db.LAPSDB.ActiveDirectory;
using zentenix.lapsui.db.LAPSDB.History;
using zentenix.resourcemanager;
using zentenix.lapsui.service.SpecComponents;
using System.Collections.Generic;
using UserAccountSettings = zentenix.lapsui.db.LAPSDB.ActiveDirectory.User.UserSetting;

namespace zentenix.lapsui.service.Ajax.Settings.Sections.Users
{
	[DResourceAttr("s-user-remove.html", 1, 1)]
	class RemoveUserModal : DynamicBootstrapWindowEx
	{
		private string inputErrorMessage = null;

		private List<User> removeUserList = new List<User>();

		public RemoveUserModal() : base("modal-user-remove", false)
		{
		}

		public override void Initialize()
		{
			base.Initialize();
			Title = Builder.GetLanguageString("removeUser_Title");
		}

		protected override void SetupForm()
		{
			base.SetupForm();

			FormAttributes.ID = "modal-user-remove-form";
		}

		protected override void InitButtons()
		{
			base.InitButtons();

			Button btn = new Button(null, new ComponentAttributes("btn-confirm-del-user", "btn-confirm-del-user"));
			btn.Type = Button.ButtonType.Button;
			btn.Text = Builder.GetLanguageString("button_Remove");
			btn.Style = Button.ButtonStyle.Danger;
			btn.Icon = LineAwesomeIcon.TrashAlt_Solid;

			SetButton(ButtonSlot.Primary, btn);

			// Either a non-blank error message or an empty list disables Remove. This only works
			// if removeUserList is filled before this runs; WriteBody disables it again for the
			// empty case.
			if (!string.IsNullOrWhiteSpace(inputErrorMessage) || (removeUserList == null || removeUserList.Count == 0))
			{
				Buttons[ButtonSlot.Primary].Attributes.Disable();
			}
		}

		public override bool Authorized()
		{

			if (!base.Authorized()) return false;

			if ((UserObject.Settings & UserAccountSettings.ModifyADSettings) != UserAccountSettings.ModifyADSettings)
			{
				// User doesn't have permission
				HistoryLog.Security(UserObject.UserID, Builder.GetLanguageString("historyLog_Security_Attempt_RemoveUser", historyLog: true), UserObject.Domain, UserObject.Username);
				return false;
			}

			return true;
		}

		public override void ProcessPostAuthInputs()
		{
			long[] users = Builder.RequestData.GetIntArray("u");

			if (users != null && users.Length > 0) foreach (long id in users)
				{
					User user = new User();
					// Ids that fail to load are skipped, so the dialog lists only users that
					// exist; a repeated id appears twice.
					if (user.LoadByID(id)) removeUserList.Add(user);
				}
		}

		protected override void WriteBody()
		{
			using (Div div = new Div(Builder.HTMLContent))
			{
				if (removeUserList == null || removeUserList.Count == 0)
				{
					using (HeaderText h = new HeaderText(Builder.HTMLContent, 4))
						h.Append(Builder.GetLanguageString("removeUser_UnableToRemove"));
					using (Paragraph p = new Paragraph(Builder.HTMLContent))
						p.Append(Builder.GetLanguageString("editUser_UsersCouldNotBeFound"));

					// Disabling here as well covers the empty case whatever the list held when
					// InitButtons ran.
					Buttons[ButtonSlot.Primary].Attributes.Disable();

					return;
				}

				using (Paragraph p = new Paragraph(Builder.HTMLContent))
					p.Append(Builder.GetLanguageString("removeUser_AreYouSure"));

				using (UserListRemovable userList = new UserListRemovable(Builder.HTMLContent, Builder.Session.Language, new ComponentAttributes(null, null, "mt-4")))
				{
					// The list is shown expanded so every user to be removed is visible before
					// confirming.
					userList.Expanded = true;
					userList.AddUsers(removeUserList.ToArray());
				}
			}
		}

	}
}
