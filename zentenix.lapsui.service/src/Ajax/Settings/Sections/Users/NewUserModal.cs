/*
 * Builds the add-user modal, which posts to config.html with autocomplete disabled. The form
 * carries a hidden section field set to "users" and three empty hidden fields for username, domain
 * and guid. It also holds an auto-suggest box that queries finddomainuser.json and a labelled
 * slider with a description for each permission. Only callers holding the ModifyADSettings flag
 * may open it, and refused attempts are written to the security history log.
 */
using zentenix.http;
using zentenix.http.Components;
using zentenix.http.Components.Forms;
using zentenix.http.Components.Icons;
using zentenix.http.Components.Table;
using zentenix.http.DResource;
using zentenix.lapsui.db.LAPSDB.ActiveDirectory;
using zentenix.lapsui.db.LAPSDB.History;
using zentenix.resourcemanager;
using UserAccountSettings = zentenix.lapsui.db.LAPSDB.ActiveDirectory.User.UserSetting;

namespace zentenix.lapsui.service.Ajax.Settings.Sections.Users
{
	[DResourceAttr("s-user-new.html", 1, 1)]
	class NewUserModal : DynamicBootstrapWindowEx
	{

		public NewUserModal() : base("modal-user-new", false)
		{
		}

		public override void Initialize()
		{
			base.Initialize();
			Title = Builder.GetLanguageString("addUser_Title");
			LargeModal = true;
		}

		protected override void SetupForm()
		{
			base.SetupForm();

			FormAttributes.ID = "modal-user-new-form";
			FormAttributes.Action = "config.html";
			FormAttributes.DisableAutoComplete = true;
		}

		protected override void InitButtons()
		{
			base.InitButtons();

			// The button is of plain Button type, so clicking it does not submit the form by
			// itself.
			Button btn = new Button(null, new ComponentAttributes("btn-user-new", "btn-user-new"));
			btn.Type = Button.ButtonType.Button;
			btn.Text = Builder.GetLanguageString("action_AddUser");
			btn.Style = Button.ButtonStyle.Primary;
			btn.Icon = LineAwesomeIcon.UserPlus_Solid;

			SetButton(ButtonSlot.Primary, btn);
		}

		public override bool Authorized()
		{

			if (!base.Authorized()) return false;

			// The caller's settings must contain every bit of ModifyADSettings, the same test that
			// guards the edit and remove modals, but a different message is logged.
			if ((UserObject.Settings & UserAccountSettings.ModifyADSettings) != UserAccountSettings.ModifyADSettings)
			{
				// User doesn't have permission
				HistoryLog.Security(UserObject.UserID, Builder.GetLanguageString("historyLog_Security_Attempt_AddUser", historyLog: true), UserObject.Domain, UserObject.Username);
				return false;
			}

			return true;
		}

		protected override void WriteBody()
		{
			using (Div bodyDiv = new Div(Builder.HTMLContent))
			{
				using (Input section = new Input(Builder.HTMLContent, Input.InputType.Hidden, new ComponentAttributes(null, "section")))
					section.Value = "users";
				// These three hidden inputs are created empty with matching id and name; nothing
				// in this class assigns them a value.
				using (new Input(Builder.HTMLContent, Input.InputType.Hidden, new ComponentAttributes("num-username", "num-username"))) { }
				using (new Input(Builder.HTMLContent, Input.InputType.Hidden, new ComponentAttributes("num-domain", "num-domain"))) { }
				using (new Input(Builder.HTMLContent, Input.InputType.Hidden, new ComponentAttributes("num-guid", "num-guid"))) { }

				using (AjaxAutoSuggest suggest = new AjaxAutoSuggest(Builder.HTMLContent, Builder.GetLanguageString("addUser_UserGroupName"), "aas-unman", "finddomainuser.json", new ComponentAttributes("aas-unman-as", "aas-unman", "mt-0")))
				{
					// Suggestions are requested only once at least three characters have been
					// typed.
					suggest.MinChars = 3;
					suggest.Autocomplete = AutoCompleteValues.Off;
				}

				bodyDiv.AppendHeader(Builder.GetLanguageString("addUser_Permissions"), 4);

				permissionsCheckboxes();
			}
		}

		/// <summary>
		/// Writes one labelled slider, a description note and a rule for each of six permissions,
		/// in the same order as the edit modal's rows. There is no slider for AccessViewDeleted.
		/// </summary>
		private void permissionsCheckboxes()
		{
			// Edit Settings
			using (Slider slider = new Slider(Builder.HTMLContent, new ComponentAttributes(null, "num-edit-settings")))
				slider.Label = Builder.GetLanguageString("userPermissions_EditSettings");

			using (SmallNote note = new SmallNote(Builder.HTMLContent))
				note.Append(Builder.GetLanguageString("userPermissions_EditSettings_Desc"));
			// A raw "<hr>" is appended straight to the output between groups; the last group is
			// not followed by one.
			Builder.HTMLContent.Append("<hr>");

			// Edit Self-Service Settings
			using (Slider slider = new Slider(Builder.HTMLContent, new ComponentAttributes(null, "num-edit-selfservice")))
				slider.Label = Builder.GetLanguageString("userPermissions_EditSelfService");

			using (SmallNote note = new SmallNote(Builder.HTMLContent))
				note.Append(Builder.GetLanguageString("userPermissions_EditSelfService_Desc"));
			Builder.HTMLContent.Append("<hr>");

			// View History
			using (Slider slider = new Slider(Builder.HTMLContent, new ComponentAttributes(null, "num-history")))
				slider.Label = Builder.GetLanguageString("userPermissions_ViewHistory");

			using (SmallNote note = new SmallNote(Builder.HTMLContent))
				note.Append(Builder.GetLanguageString("userPermissions_ViewHistory_Desc"));
			Builder.HTMLContent.Append("<hr>");

			// View Reports
			using (Slider slider = new Slider(Builder.HTMLContent, new ComponentAttributes(null, "num-reports")))
				slider.Label = Builder.GetLanguageString("userPermissions_ViewReports");

			using (SmallNote note = new SmallNote(Builder.HTMLContent))
				note.Append(Builder.GetLanguageString("userPermissions_ViewReports_Desc"));
			Builder.HTMLContent.Append("<hr>");

			// Expire date/time
			using (Slider slider = new Slider(Builder.HTMLContent, new ComponentAttributes(null, "num-expiredt")))
				slider.Label = Builder.GetLanguageString("userPermissions_ExpireDateTime");

			using (SmallNote note = new SmallNote(Builder.HTMLContent))
				note.Append(Builder.GetLanguageString("userPermissions_ExpireDateTime_Desc"));
			Builder.HTMLContent.Append("<hr>");

			// Allow Browsing
			using (Slider slider = new Slider(Builder.HTMLContent, new ComponentAttributes(null, "num-allow-browsing")))
			{
				// Allow browsing is the only slider set checked here, and its note uses the
				// "_Desc_New" text instead of the edit modal's description.
				slider.Checked = true;
				slider.Label = Builder.GetLanguageString("userPermissions_AllowBrowsing");
			}

			using (SmallNote note = new SmallNote(Builder.HTMLContent))
				note.Append(Builder.GetLanguageString("userPermissions_AllowBrowsing_Desc_New"));
		}

	}
}
