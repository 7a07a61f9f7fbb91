/*
 * Builds a modal dialog for changing the site permissions of one or more existing user accounts.
 * User ids posted under "u" are loaded into editUserList, and any id that fails to load is
 * dropped. With no users the body shows an error and the save button is disabled. With exactly one
 * user, each permission becomes a drop-down preselected from that user's stored settings flags.
 * With several users, each permission becomes a row of three radio buttons that defaults to "no
 * change". Both layouts use the same "eum-" field names, and only callers holding the
 * ModifyADSettings flag get in; refusals are written to the security history log.
 */
using zentenix.http;
using zentenix.http.DResource;
using zentenix.http.Components;
using zentenix.http.Components.Forms;
using zentenix.http.Components.Icons;
using zentenix.http.Components.Table;
using zentenix.lapsui.db.LAPSDB.ActiveDirectory;
using zentenix.lapsui.db.LAPSDB.History;
using zentenix.resourcemanager;
using zentenix.lapsui.service.SpecComponents;
using System.Collections.Generic;
using UserAccountSettings = zentenix.lapsui.db.LAPSDB.ActiveDirectory.User.UserSetting;

namespace zentenix.lapsui.service.Ajax.Settings.Sections.Users
{
	[DResourceAttr("s-user-edit.html", 1, 1)]
	class EditUserSiteModal : DynamicBootstrapWindowEx
	{

		/// <summary>
		/// The form carries these values as integer text, so an option or radio value of "2" means
		/// Enable and "0" means NoChange; renumbering the members changes what the form posts.
		/// </summary>
		public enum ChangeMode : int { NoChange = 0, Disable = 1, Enable = 2 }

		/// <summary>
		/// A non-blank value here has the same effect as an empty user list: InitButtons disables
		/// the save button.
		/// </summary>
		private string inputErrorMessage = null;

		/// <summary>
		/// Holds only the users whose ids loaded successfully. Its count picks what WriteBody
		/// renders: 0 shows the error, 1 shows the single-user layout, and 2 or more show the
		/// multi-user layout.
		/// </summary>
		private List<User> editUserList = new List<User>();


		public EditUserSiteModal() : base("modal-user-edit", false)
		{
		}

		public override void Initialize()
		{
			base.Initialize();
			Title = Builder.GetLanguageString("editUser_Title");
			LargeModal = true;
		}

		protected override void SetupForm()
		{
			base.SetupForm();

			FormAttributes.ID = "modal-user-edit-form";
		}

		protected override void InitButtons()
		{
			base.InitButtons();

			// The plain Button type, rather than submit, means a click does not post the form by
			// itself.
			Button btn = new Button(null, new ComponentAttributes("btn-confirm-edit-user", "btn-confirm-edit-user"));
			btn.Type = Button.ButtonType.Button;
			btn.Text = Builder.GetLanguageString("button_SaveChanges");
			btn.Style = Button.ButtonStyle.Primary;
			btn.Icon = LineAwesomeIcon.Save_Regular;

			SetButton(ButtonSlot.Primary, btn);

			// This disable only takes effect if editUserList has already been filled when this
			// runs; WriteBody repeats the disable for the empty case.
			if (!string.IsNullOrWhiteSpace(inputErrorMessage) || (editUserList == null || editUserList.Count == 0))
			{
				Buttons[ButtonSlot.Primary].Attributes.Disable();
			}
		}

		public override bool Authorized()
		{

			if (!base.Authorized()) return false;

			// Every bit of ModifyADSettings must be present in the caller's settings. A caller
			// whose flags hold only ViewHistory masks to 0, which is unequal, so the attempt is
			// logged and refused.
			if ((UserObject.Settings & UserAccountSettings.ModifyADSettings) != UserAccountSettings.ModifyADSettings)
			{
				// User doesn't have permission
				HistoryLog.Security(UserObject.UserID, Builder.GetLanguageString("historyLog_Security_AttemptEditUserPermissions", historyLog: true), UserObject.Domain, UserObject.Username);
				return false;
			}

			return true;
		}

		public override void ProcessPostAuthInputs()
		{
			// A missing or empty "u" array leaves editUserList empty, which leads WriteBody to the
			// error branch.
			long[] users = Builder.RequestData.GetIntArray("u");

			if (users != null && users.Length > 0) foreach (long id in users)
				{
					User user = new User();
					// Ids that fail LoadByID are skipped silently. Three ids with one unknown
					// yield two users and the multi layout; an id sent twice is loaded and added
					// twice.
					if (user.LoadByID(id)) editUserList.Add(user);
				}
		}

		protected override void WriteBody()
		{

			using (Div div = new Div(Builder.HTMLContent))
			{
				if (editUserList == null || editUserList.Count == 0)
				{
					using (HeaderText h = new HeaderText(Builder.HTMLContent, 4))
						h.Append(Builder.GetLanguageString("editUser_UnableToEditUser"));
					using (Paragraph p = new Paragraph(Builder.HTMLContent))
						p.Append(Builder.GetLanguageString("editUser_UsersCouldNotBeFound"));

					// Disabling here as well keeps the empty case disabled whatever state the list
					// was in when InitButtons ran.
					Buttons[ButtonSlot.Primary].Attributes.Disable();

					// Returning skips both layouts; the using block still closes the div.
					return;
				}

				if (editUserList.Count == 1)
				{
					SingleUserControls(div);
				}
				else
				{
					MultiUserControls(div);
				}
			}
		}

		/// <summary>
		/// Emits two table rows per setting: a required label beside a required select, then a hint
		/// row spanning both columns. The select offers only Disable and Enable, and it preselects
		/// the one matching `enabled`, so this layout always posts 1 or 2, never NoChange.
		/// </summary>
		private void addSingleUserSettingRow(Table tblSiteSettings, string label, string id, bool enabled, string enabledString, string disabledString, string comment)
		{
			// The label id is derived from the field id (for example "eum-admin" becomes
			// "lbl-eum-admin"), and the select points back to it through LabelledBy.
			string idLbl = "lbl-" + id;

			using (Row row = tblSiteSettings.AddRow())
			{
				using (Cell cell = row.InitialiseCell())
				{
					cell.Initialise();
					using (Label l = new Label(Builder.HTMLContent, null, new ComponentAttributes(idLbl, null)))
					{
						l.Required();
						l.Append(label);
					}
				}
				using (Cell cell = row.InitialiseCell())
				{
					cell.Initialise();
					using (Select s = new Select(Builder.HTMLContent, new ComponentAttributes(id, id)))
					{
						s.Required();
						s.Attributes.LabelledBy(idLbl);
						s.AddItem(((int)ChangeMode.Disable).ToString(), disabledString, !enabled);
						s.AddItem(((int)ChangeMode.Enable).ToString(), enabledString, enabled);
					}
				}
			}
			using (Row row = tblSiteSettings.AddRow())
			{
				using (Cell cell = row.InitialiseCell())
				{
					// colspan 2 lets the hint span both the label column and the select column.
					cell.Attributes.AddCustomAttribute("colspan", "2");
					cell.Initialise();
					AddModalHint(comment);
				}
			}
		}
		/// <summary>
		/// Has the same two-row shape as addSingleUserSettingRow, but NoChange is listed first and
		/// preselected, so the posted value is 0 unless the user picks otherwise.
		/// </summary>
		private void addMultiUserSettingRow(Table tblSiteSettings, string label, string id, string noChangeString, string enabledString, string disabledString, string comment)
		{
			string idLbl = "lbl-" + id;

			using (Row row = tblSiteSettings.AddRow())
			{
				using (Cell cell = row.InitialiseCell())
				{
					cell.Initialise();
					using (Label l = new Label(Builder.HTMLContent, null, new ComponentAttributes(idLbl, null)))
					{
						l.Required();
						l.Append(label);
					}
				}
				using (Cell cell = row.InitialiseCell())
				{
					cell.Initialise();
					using (Select s = new Select(Builder.HTMLContent, new ComponentAttributes(id, id)))
					{
						s.Required();
						s.Attributes.LabelledBy(idLbl);
						s.AddItem(((int)ChangeMode.NoChange).ToString(), noChangeString, true);
						s.AddItem(((int)ChangeMode.Disable).ToString(), disabledString, false);
						s.AddItem(((int)ChangeMode.Enable).ToString(), enabledString, false);
					}
				}
			}
			using (Row row = tblSiteSettings.AddRow())
			{
				using (Cell cell = row.InitialiseCell())
				{
					cell.Attributes.AddCustomAttribute("colspan", "2");
					cell.Initialise();
					AddModalHint(comment);
				}
			}
		}
		/// <summary>
		/// Emits one row per setting: the label with its description as a small note, then three
		/// radio cells in the order Disable, NoChange, Enable. This order must match the header
		/// columns built in MultiUserControls.
		/// </summary>
		private void addMultiUserSettingRow2(Table tblSiteSettings, string label, string id, string comment)
		{

			using (Row row = tblSiteSettings.AddRow())
			{
				// This suffix form ("eum-history" becomes "eum-history-lbl") differs from the
				// "lbl-" prefix used by the select-based rows.
				string idLbl = id + "-lbl";

				using (Cell cell = row.InitialiseCell())
				{
					cell.Initialise();
					using (Label lbl = new Label(Builder.HTMLContent, null, new ComponentAttributes(idLbl, null)))
						lbl.Append(label);

					using (SmallNote note = new SmallNote(Builder.HTMLContent))
						note.Append(comment);
				}

				using (Cell cell = row.InitialiseCell(new ComponentAttributes(null, null, "cell-checkbox")))
				{
					cell.Initialise();
					// Each radio gets only a name, the shared id, and no element id, so the three
					// radios in a row form one group and only one value is posted per setting.
					using (RadioCustom r = new RadioCustom(Builder.HTMLContent, new ComponentAttributes(null, id)))
					{
						r.Style = RadioCustom.RadioStyle.Off;
						r.RadioValue = ((int)ChangeMode.Disable).ToString();
						r.Attributes.AddCustomAttribute("labelled-by", idLbl);
					}
				}

				using (Cell cell = row.InitialiseCell(new ComponentAttributes(null, null, "cell-checkbox")))
				{
					cell.Initialise();
					using (RadioCustom r = new RadioCustom(Builder.HTMLContent, new ComponentAttributes(null, id)))
					{
						r.Style = RadioCustom.RadioStyle.Default;
						r.RadioValue = ((int)ChangeMode.NoChange).ToString();
						// NoChange is the checked default, so a bulk save posts 0 for every row
						// the user leaves untouched.
						r.Checked = true;
						r.Attributes.AddCustomAttribute("labelled-by", idLbl);
					}
				}

				using (Cell cell = row.InitialiseCell(new ComponentAttributes(null, null, "cell-checkbox")))
				{
					cell.Initialise();
					using (RadioCustom r = new RadioCustom(Builder.HTMLContent, new ComponentAttributes(null, id)))
					{
						r.Style = RadioCustom.RadioStyle.On;
						r.RadioValue = ((int)ChangeMode.Enable).ToString();
						r.Attributes.AddCustomAttribute("labelled-by", idLbl);
					}
				}
			}
		}

		/// <summary>
		/// Renders the single-user layout: a hidden field carrying the user's id, a section header,
		/// then one select row per permission. Each select is preset from the user's current flags.
		/// </summary>
		private void SingleUserControls(Div bodyDiv)
		{
			// The name ends in "[]", so the lone id posts in the same array-style field shape.
			using (Input hidden = new Input(Builder.HTMLContent, Input.InputType.Hidden, new ComponentAttributes(null, "eum-u[]")))
				hidden.Value = editUserList[0].UserID.ToString();

			bodyDiv.AppendHeader(Builder.GetLanguageString("userPermissions_SiteSection"), 4);

			// Each flag counts as set only when all of its bits are present in the user's
			// Settings.
			bool enabled_admin = ((editUserList[0].Settings & UserAccountSettings.ModifyADSettings) == UserAccountSettings.ModifyADSettings);
			bool enabled_selfservice = ((editUserList[0].Settings & UserAccountSettings.CanEditSelfService) == UserAccountSettings.CanEditSelfService);
			bool enabled_history = ((editUserList[0].Settings & UserAccountSettings.ViewHistory) == UserAccountSettings.ViewHistory);
			bool enabled_reports = ((editUserList[0].Settings & UserAccountSettings.ViewReports) == UserAccountSettings.ViewReports);
			bool enabled_expireDt = ((editUserList[0].Settings & UserAccountSettings.UseExpiryDateTime) == UserAccountSettings.UseExpiryDateTime);
			// This test is inverted: browsing counts as enabled when NoADBrowse is absent. A user
			// without that flag therefore sees Enable preselected.
			bool enabled_allow_browsing = ((editUserList[0].Settings & UserAccountSettings.NoADBrowse) != UserAccountSettings.NoADBrowse);
			bool enabled_allow_viewdeleted = ((editUserList[0].Settings & UserAccountSettings.AccessViewDeleted) == UserAccountSettings.AccessViewDeleted);

			using (Table tblSiteSettings = new Table(Builder.HTMLContent, new ComponentAttributes(null, null, "tbl-user-site-access")))
			{

				addSingleUserSettingRow(tblSiteSettings, Builder.GetLanguageString("userPermissions_EditSettings"), "eum-admin", enabled_admin, Builder.GetLanguageString("userPermissions_EditSettings_Enabled"), Builder.GetLanguageString("userPermissions_EditSettings_Disabled"), Builder.GetLanguageString("userPermissions_EditSettings_Desc"));
				addSingleUserSettingRow(tblSiteSettings, Builder.GetLanguageString("userPermissions_EditSelfService"), "eum-selfservice", enabled_selfservice, Builder.GetLanguageString("userPermissions_EditSelfService_Enabled"), Builder.GetLanguageString("userPermissions_EditSelfService_Disabled"), Builder.GetLanguageString("userPermissions_EditSelfService_Desc"));
				addSingleUserSettingRow(tblSiteSettings, Builder.GetLanguageString("userPermissions_ViewHistory"), "eum-history", enabled_history, Builder.GetLanguageString("userPermissions_ViewHistory_Enabled"), Builder.GetLanguageString("userPermissions_ViewHistory_Disabled"), Builder.GetLanguageString("userPermissions_ViewHistory_Desc"));
				addSingleUserSettingRow(tblSiteSettings, Builder.GetLanguageString("userPermissions_ViewReports"), "eum-reports", enabled_reports, Builder.GetLanguageString("userPermissions_ViewReports_Enabled"), Builder.GetLanguageString("userPermissions_ViewReports_Disabled"), Builder.GetLanguageString("userPermissions_ViewReports_Desc"));
				addSingleUserSettingRow(tblSiteSettings, Builder.GetLanguageString("userPermissions_ExpireDateTime"), "eum-expire-dt", enabled_expireDt, Builder.GetLanguageString("userPermissions_ExpireDateTime_Enabled"), Builder.GetLanguageString("userPermissions_ExpireDateTime_Disabled"), Builder.GetLanguageString("userPermissions_ExpireDateTime_Desc"));
				addSingleUserSettingRow(tblSiteSettings, Builder.GetLanguageString("userPermissions_AllowBrowsing"), "eum-allow-browsing", enabled_allow_browsing, Builder.GetLanguageString("userPermissions_AllowBrowsing_Enabled"), Builder.GetLanguageString("userPermissions_AllowBrowsing_Disabled"), Builder.GetLanguageString("userPermissions_AllowBrowsing_Desc"));
				addSingleUserSettingRow(tblSiteSettings, Builder.GetLanguageString("userPermissions_AllowViewDeleted"), "eum-allow-view-deleted", enabled_allow_viewdeleted, Builder.GetLanguageString("userPermissions_AllowViewDeleted_Enabled"), Builder.GetLanguageString("userPermissions_AllowViewDeleted_Disabled"), Builder.GetLanguageString("userPermissions_AllowViewDeleted_Desc"));

			}
		}
		/// <summary>
		/// Renders the multi-user layout: the list of selected users, a rule, a header with a note
		/// that changes apply to all of them, then one radio row per permission. The rows use the
		/// same field ids as the single-user layout.
		/// </summary>
		private void MultiUserControls(Div bodyDiv)
		{
			using (UserListRemovable userList = new UserListRemovable(Builder.HTMLContent, Builder.Session.Language))
				userList.AddUsers(editUserList.ToArray());

			bodyDiv.AppendHorizRule();

			bodyDiv.AppendHeader(Builder.GetLanguageString("userPermissions_SiteSection"), 4);
			bodyDiv.AppendSmallNote(Builder.GetLanguageString("editUser_ChangesApplyToAllSelectedUsers"));

			using (Table tblSiteSettings = new Table(Builder.HTMLContent, new ComponentAttributes(null, null, "tbl-user-site-access header-no-wrap")))
			{

				// Has four header cells: a blank one over the label column, then "not allowed",
				// "no change" and "allowed" above the Disable, NoChange and Enable radios in that
				// order.
				tblSiteSettings.AddHeader(null, "&nbsp;", Builder.GetLanguageString("userPermissions_EditSettings_NotAllowed"), Builder.GetLanguageString("userPermissions_EditSettings_NoChange"), Builder.GetLanguageString("userPermissions_EditSettings_Allowed"));


				addMultiUserSettingRow2(tblSiteSettings, Builder.GetLanguageString("userPermissions_EditSettings"), "eum-admin", Builder.GetLanguageString("userPermissions_EditSettings_Desc"));
				addMultiUserSettingRow2(tblSiteSettings, Builder.GetLanguageString("userPermissions_EditSelfService"), "eum-selfservice", Builder.GetLanguageString("userPermissions_EditSelfService_Desc"));
				addMultiUserSettingRow2(tblSiteSettings, Builder.GetLanguageString("userPermissions_ViewHistory"), "eum-history", Builder.GetLanguageString("userPermissions_ViewHistory_Desc"));
				addMultiUserSettingRow2(tblSiteSettings, Builder.GetLanguageString("userPermissions_ViewReports"), "eum-reports", Builder.GetLanguageString("userPermissions_ViewReports_Desc"));
				addMultiUserSettingRow2(tblSiteSettings, Builder.GetLanguageString("userPermissions_ExpireDateTime"), "eum-expire-dt", Builder.GetLanguageString("userPermissions_ExpireDateTime_Desc"));
				addMultiUserSettingRow2(tblSiteSettings, Builder.GetLanguageString("userPermissions_AllowBrowsing"), "eum-allow-browsing", Builder.GetLanguageString("userPermissions_AllowBrowsing_Desc"));
				addMultiUserSettingRow2(tblSiteSettings, Builder.GetLanguageString("userPermissions_AllowViewDeleted"), "eum-allow-view-deleted", Builder.GetLanguageString("userPermissions_AllowViewDeleted_Desc"));

			}
		}
	}
}
