/*
 * Builds the site's top navigation bar: a brand title and logo, one link per page the signed-in
 * user may reach, and a right-aligned user menu. The constructor stores session, user and current
 * page, then starts initialisation. SetProperties fills the title, icon and localised hints, using
 * system strings when there is no session. PreInitialise asks GetVisibleMenuItems for a Pages bit
 * set built from the user's Settings bits, configuration and database lookups, then adds items in
 * a fixed order, highlighting the one equal to CurrentPage.
 */
using zentenix.http;
using zentenix.http.Components;
using zentenix.http.Components.Bootstrap.Navbar;
using zentenix.http.Components.Icons;
using zentenix.lapsui.db.LAPSDB.ActiveDirectory;
using zentenix.lapsui.db.LAPSDB.Links;
using zentenix.lapsui.db.LAPSDB.Security;
using zentenix.lapsui.db.LAPSDB.UserSettings;
using zentenix.system.ExtensionMethods;
using localization = zentenix.system.Localization;
using System;
using System.Linq;
using System.Text;
using lconfig = zentenix.lapsui.configuration;

namespace zentenix.lapsui.service.SpecComponents
{
	public class MainNavbar : Navbar
	{
		/// <summary>
		/// Each page owns one bit so GetVisibleMenuItems can OR them into one set; NotApplicable is
		/// 0, and since CurrentPage is compared by equality, it or any combined value highlights no
		/// item.
		/// </summary>
		[Flags()]
		public enum Pages : int {
			NotApplicable = 0,
			Browse = (1 << 0),
			Authorisation = (1 << 1),
			SelfService = (1 << 2),
			History = (1 << 3),
			Search = (1 << 4),
			Settings = (1 << 5),
			Profile = (1 << 6),
			ComputerManagement = (1 << 7),
			Reports = (1 << 8),
		}

		private readonly UserSession Session = null;
		private readonly User UserObject = null;
		private readonly Pages CurrentPage = Pages.NotApplicable;

		/// <summary>
		/// When true, the logout entry gets the wia-logout class even if the session itself does
		/// not use integrated authentication.
		/// </summary>
		public bool WIALogout = false;

		public override string ComponentTag { get { return "nav"; } }
		protected override bool DeferredInit { get { return true; } }
		public override bool HasClosingTag { get { return true; } }

		public MainNavbar(StringBuilder stringBuilder, UserSession session, User userObject, Pages currentPage = Pages.NotApplicable, ComponentAttributes attributes = null) : base(stringBuilder, attributes) {
			Session = session;
			UserObject = userObject;
			CurrentPage = currentPage;
			//needs to be last to ensure that descendant properties are available from the constructor
			this.Initialise();
		}

		protected override void SetProperties() {
			// The ID is fixed here, replacing any ID passed in through attributes.
			this.Attributes.ID = "homenav";

			Title = lconfig.Customisation.ShortPageTitle ?? "OVERLAPS Pro";
			TitleLinkTarget = "index.html";
			Icon = "img/logo-64.png";
			IconTitle = lconfig.Customisation.LongPageTitle ?? "OVERLAPS Pro for Microsoft LAPS";
			// Titles are HTML-encoded first, and the localised trial text is appended after that
			// encoding.
			Title = Title.HTMLEncode();
			IconTitle = IconTitle.HTMLEncode();

			// A missing or logged-out session has no user language to read, so the system-wide
			// string is used.
			if(Session == null || !Session.LoggedIn) {
				this.ToggleCollapseHint = localization.Language.GetSystemString("navbar_ToggleNavigation");
			}
			else {
				this.ToggleCollapseHint = Session.Language.GetString("navbar_ToggleNavigation");
			}

			this.ResponsiveBehaviour = Navbar.ResponsiveBehaviourType.AlwaysShown;
			this.Theme = NavbarTheme.Custom;
			this.Placement = NavbarPlacement.Top;

			string trialText = null;
			// This fallback depends on whether a language object exists, not on login, so a
			// logged-out session that has a language still uses it.
			if(Session == null || Session.Language == null) {
				trialText = localization.Language.GetSystemString("navigation_Menu_Trial");
			}
			else {
				trialText = Session.Language.GetString("navigation_Menu_Trial");
			}
			Title = Title + " " + trialText;
			IconTitle = IconTitle + " " + trialText;

			base.SetProperties();
		}

		/// <summary>
		/// Starts from NotApplicable and only adds bits, except that Settings bit 0x4000 removes
		/// Browse; several sources can grant the same page, and OR makes repeats harmless.
		/// </summary>
		private Pages GetVisibleMenuItems() {
			Pages visibleItems = Pages.NotApplicable;

			//browser section
			if(UserObject.CanBrowse()) {
				visibleItems |= Pages.Browse | Pages.Search;
			}

			// This bit gives Search without Browse even when CanBrowse is false; example:
			// CanBrowse true plus this bit leaves Search only.
			if(((int)UserObject.Settings & 0x000004000) == 0x000004000) {
				visibleItems &= ~(Pages.Browse);
				visibleItems |= Pages.Search;
			}

			//self-service section
			if(((int)UserObject.Settings & 0x00000040) == 0x00000040 || SelfService.Count(UserObject.UserID) > 0) {
				visibleItems |= Pages.SelfService;
			}

			//password management
			if(((int)UserObject.Settings & 0x00400000) == 0x00400000 || ((int)UserObject.Settings & 0x00800000) == 0x00800000 || ((int)UserObject.Settings & 0x01000000) == 0x01000000) {
				visibleItems |= Pages.SelfService;
			}

			//computer management
			if(lconfig.ComputerManagement.AllEnabledTasks().Count > 0 && UserObject.CanRunComputerTasks()) {
				visibleItems |= Pages.ComputerManagement;
			}

			//authorisation section
			if(lconfig.Email.EmailIsEnabled()) {
				if(UserContainer.AuthorisationMenuVisible(UserObject.UserID) || SelfService.AuthorisationMenuVisible(UserObject.UserID) || ((int)UserObject.Settings & 0x00800000) == 0x00800000) {
					visibleItems |= Pages.Authorisation;
				}
			}

			//history section
			if(((int)UserObject.Settings & 0x00000002) == 0x00000002) {
				visibleItems |= Pages.History;
			}

			//reports section
			if(((int)UserObject.Settings & 0x00100000) == 0x00100000) {
				visibleItems |= Pages.Reports;
			}

			//settings section
			if(((int)UserObject.Settings & 0x00000008) == 0x00000008 || ((int)UserObject.Settings & 0x00000080) == 0x00000080) {
				visibleItems |= Pages.Settings;
			}

			return visibleItems;
		}

		protected override void PreInitialise() {
			base.PreInitialise();

			this.Attributes.AddClass("bg-info-dark box-shadow");

			// Without a logged-in session and a user object, only the brand and styling are
			// rendered, with no menu items.
			if(this.Session != null && this.Session.LoggedIn && this.UserObject != null) {
				Pages visibleMenuItems = GetVisibleMenuItems();

				// Items are appended in this order: browse, self-service, management,
				// authorisation, history, reports, search, settings, then the user menu; moving
				// these blocks reorders the bar.
				if((visibleMenuItems & Pages.Browse) == Pages.Browse) {
					//append browser item           
					AddNavbarItem("nav-browse", null, Session.Language.GetString("navigation_Menu_Browser"), Session.Language.GetString("navigation_Menu_Browser_Desc"), "#", Icons.LineAwesomeIcon.LIST_SOLID, this.CurrentPage == Pages.Browse);
				}

				if((visibleMenuItems & Pages.SelfService) == Pages.SelfService) {
					//self service item
					AddNavbarItem("nav-selfserv", null, Session.Language.GetString("navigation_Menu_SelfService"), Session.Language.GetString("navigation_Menu_SelfService_Desc"), "selfservice.html", Icons.LineAwesomeIcon.LOCK_SOLID, this.CurrentPage == Pages.SelfService);
				}

				if((visibleMenuItems & Pages.ComputerManagement) == Pages.ComputerManagement) {
					//management item
					AddNavbarItem("nav-compman", null, Session.Language.GetString("navigation_Menu_Management"), Session.Language.GetString("navigation_Menu_Management_Desc"), "management.html", Icons.LineAwesomeIcon.DESKTOP_SOLID, this.CurrentPage == Pages.ComputerManagement);
				}

				if((visibleMenuItems & Pages.Authorisation) == Pages.Authorisation) {
					//authorisation item
					long authCount = AuthorisationRequest.CountForUser(Session.UserID, ((int)UserObject.Settings & 0x00000008) == 0x00000008);
					AddNavbarItem("nav-auth", null, Session.Language.GetString("navigation_Menu_Authorisation") + (authCount == 0 ? "" : "<span class=\"auth-counter\">" + authCount.ToString() + "</span>"), Session.Language.GetString("navigation_Menu_Authorisation_Desc"), "authorisation.html", Icons.LineAwesomeIcon.LOCK_OPEN_SOLID, this.CurrentPage == Pages.Authorisation);
				}

				if((visibleMenuItems & Pages.History) == Pages.History) {
					//history item
					AddNavbarItem(null, null, Session.Language.GetString("navigation_Menu_History"), Session.Language.GetString("navigation_Menu_History_Desc"), "history.html", Icons.LineAwesomeIcon.HISTORY_SOLID, this.CurrentPage == Pages.History);
				}

				if((visibleMenuItems & Pages.Reports) == Pages.Reports) {
					//report item
					AddNavbarItem(null, null, Session.Language.GetString("navigation_Menu_Reports"), Session.Language.GetString("navigation_Menu_Reports_Desc"), "reports.html", Icons.LineAwesomeIcon.FILE_ALT_SOLID, this.CurrentPage == Pages.Reports);
				}

				if((visibleMenuItems & Pages.Search) == Pages.Search) {
					//search item
					AddNavbarItem("nav-search", null, Session.Language.GetString("navigation_Menu_Search"), Session.Language.GetString("navigation_Menu_Search_Desc"), "#", Icons.LineAwesomeIcon.SEARCH_SOLID, this.CurrentPage == Pages.Search);
				}

				if((visibleMenuItems & Pages.Settings) == Pages.Settings) {
					//settings dropdown
					if(((int)UserObject.Settings & 0x00000008) == 0x00000008) {
						NavbarDropdown ndSettings = AddNavbarDropdownItem("nav-config-dd", Session.Language.GetString("navigation_Menu_Config"), Session.Language.GetString("navigation_Menu_Config_Desc"), "#", Icons.LineAwesomeIcon.COG_SOLID, this.CurrentPage == Pages.Settings);
						ndSettings.AddDropdownItem(Session.Language.GetString("pages_Config_Section_UsersAndGroups"), "config.html?section=users", Icons.LineAwesomeIcon.USERS_SOLID, Session.Language.GetString("pages_Config_Section_UsersAndGroups_Desc"));
						ndSettings.AddDropdownItem(Session.Language.GetString("pages_Config_Section_Permissions"), "config.html?section=permissions", Icons.LineAwesomeIcon.KEY_SOLID, Session.Language.GetString("pages_Config_Section_Permissions_Desc"));
						ndSettings.AddDropdownItem(Session.Language.GetString("pages_Config_Section_Settings_Long"), "config.html?section=site", Icons.LineAwesomeIcon.COG_SOLID, Session.Language.GetString("pages_Config_Section_Settings_Desc"));
						ndSettings.AddDropdownItem(Session.Language.GetString("pages_Config_Section_Host_Long"), "config.html?section=host", Icons.LineAwesomeIcon.SERVER_SOLID, Session.Language.GetString("pages_Config_Section_Host_Desc"));
						ndSettings.AddDropdownItem(Session.Language.GetString("pages_Config_Section_Email_Long"), "config.html?section=email", Icons.LineAwesomeIcon.ENVELOPE_SOLID, Session.Language.GetString("pages_Config_Section_Email_Desc"));
						ndSettings.AddDropdownItem(Session.Language.GetString("pages_Config_Section_Sessions_Long"), "config.html?section=sessions", Icons.LineAwesomeIcon.STREAM_SOLID, Session.Language.GetString("pages_Config_Section_Sessions_Desc"));
						ndSettings.AddDropdownItem(Session.Language.GetString("pages_Config_Section_LAPSDebug"), "config.html?section=lapsdebug", Icons.LineAwesomeIcon.BUG_SOLID, Session.Language.GetString("pages_Config_Section_LAPSDebug_Desc"));
					}
					else {
						AddNavbarItem(null, null, Session.Language.GetString("navigation_Menu_Config"), Session.Language.GetString("navigation_Menu_Config_Desc"), "config.html", Icons.LineAwesomeIcon.COG_SOLID, this.CurrentPage == Pages.Settings);
					}
				}

				//add current user dropdown
				NavbarDropdown nd = AddNavbarDropdownItem("nav-user-dd", Session.Username.HTMLEncode(), null, "#", Icons.LineAwesomeIcon.USER_SOLID, this.CurrentPage == Pages.Profile);
				nd.DropdownAlignRight = true;
				nd.Attributes.AddClass("resp-ml-auto");
				nd.AddDropdownItem(Session.Language.GetString("navigation_Menu_Profile"), "profile.html", Icons.LineAwesomeIcon.USER_CIRCLE_SOLID, Session.Language.GetString("navigation_Menu_Profile_Desc"));
				// The logout entry appears only when configuration allows logoff.
				if(lconfig.Security.AllowLogoff) {
					string logoutClasses = "user-logout";
					// The integrated-authentication tests come first, so they win over
					// impersonation; impersonation gets an empty class and every other method gets
					// user-logout, while the link target is ?logout=true in all cases.
					if(Session.UseIntegratedAuthentication || WIALogout || Session.IntegratedAuthenticationForced) {
						logoutClasses = "wia-logout";
					}
					else if(Session.AuthenticationMethod == AuthenticationMethodTypes.Impersonation) {
						logoutClasses = "";
					}
					nd.AddDropdownItem(Session.Language.GetString("navigation_Menu_Logout"), "?logout=true", Icons.LineAwesomeIcon.SIGN_OUT_ALT_SOLID, null, new ComponentAttributes() { Class = { logoutClasses } });
				}
			}
		}
	}
}
