/*
 * Renders a modal that shows and edits the password-request and password-reset rate limits of one
 * or more users, chosen by user IDs posted with the request. Authorized first applies the base
 * check and then requires the Settings flag, writing a security history entry when that flag is
 * missing. ProcessPostAuthInputs fills editUserList from the posted IDs. When exactly one user
 * loads, it also copies that user's enabled limits into the global* fields. InitButtons and
 * WriteBody read that shared state, so the fields must be filled before rendering for the form to
 * show stored values. With several users the form shows the defaults, plus a note that changes
 * apply to every selected user.
 */
using zentenix.http;
using zentenix.http.Components;
using zentenix.http.Components.Bootstrap.Tabs;
using zentenix.http.Components.Forms;
using zentenix.http.Components.Icons;
using DynamicBootstrapWindow = zentenix.http.DResource.DynamicBootstrapWindow;
using zentenix.http.Request;
using zentenix.lapsui.db.LAPSDB.ActiveDirectory;
using zentenix.lapsui.db.LAPSDB.History;
using zentenix.lapsui.db.LAPSDB.UserSettings;
using zentenix.lapsui.service.SpecComponents;
using zentenix.resourcemanager;
using System.Collections.Generic;
using UserSettingsSet = zentenix.lapsui.db.LAPSDB.ActiveDirectory.User.UserSetting;

namespace zentenix.lapsui.service.Ajax.Settings.Sections.Users
{
    /// <summary>
    /// Modal for editing global user-level rate limits
    /// </summary>
    [DResourceAttr("s-user-ratelimit.html", 1, 1)]
    class EditUserRateLimitModal : DynamicBootstrapWindowEx
    {
        /// <summary>
        /// Holds only the users whose IDs loaded successfully. Its count picks the body WriteBody
        /// renders (error, single user, or list), and an empty list disables the save button.
        /// </summary>
        private List<User> editUserList = new List<User>() { };
        /// <summary>
        /// Defaults used when no enabled request limit was loaded: unchecked, 20 requests every 10
        /// units. The period field is read only when the limit is enabled, so its enum default
        /// never reaches the page.
        /// </summary>
        private bool globalReqEnabled = false;
        private long globalReqMax = 20;
        private long globalReqVal = 10;
        private RateLimit.RateLimitUnit globalReqPeriod;
        /// <summary>
        /// Reset-limit counterparts of the request fields, with the same defaults and the same rule
        /// that the period is read only when enabled.
        /// </summary>
        private bool globalResetEnabled = false;
        private long globalResetMax = 20;
        private long globalResetVal = 10;
        private RateLimit.RateLimitUnit globalResetPeriod;
        /// <summary>
        /// Any non-blank value disables the save button in InitButtons.
        /// </summary>
        private string inputErrorMessage = null;

        public EditUserRateLimitModal() : base("modal-user-ratelimit", true) { }

        public override void Initialize()
        {
            base.Initialize();
            Title = Builder.GetLanguageString("editRateLimit_Title");
        }

        public override bool Authorized()
        {
            // Base authorization is checked first, and its failure returns without writing a
            // history entry.
            if (!base.Authorized()) return false;

            // check for general settings permission
            if (!UserObject.Settings.HasFlag(UserSettingsSet.Settings))
            {
                // Logs the denied attempt with the caller's ID, domain and username before
                // refusing, so missing permission leaves a security record.
                HistoryLog.Security(UserObject.UserID, Builder.GetLanguageString("historyLog_Security_AttemptToEditRateLimit", true), UserObject.Domain, UserObject.Username);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Loads the selected users and their current rate limits.
        /// </summary>
        public override void ProcessPostAuthInputs()
        {
            // Reads the posted "u" field as an array of longs. A null or empty array leaves
            // editUserList empty, which makes WriteBody show the "users could not be found"
            // message.
            long[] users = Builder.RequestData.GetIntArray("u", PostDataType.POST, true);
            if (users != null && users.Length > 0)
            {
                foreach (var u in users)
                {
                    User user = new User();
                    // IDs that fail to load are skipped without error. The list is not checked for
                    // duplicates, so an ID posted twice is added twice.
                    if (user.LoadByID(u))
                    {
                        editUserList.Add(user);
                    }
                }

                // load the user's global limits
                if (editUserList.Count == 1)
                {
                    // requests
                    RateLimit rReq = new RateLimit();
                    // Stored limits are preloaded only for a single user, because several users
                    // may hold different values. A missing or disabled record leaves the defaults
                    // and an unchecked box. For example, a stored limit of 5 per 2 hours gives
                    // globalReqMax 5, globalReqVal 2 and period Hours, which later selects "hour".
                    if (rReq.LoadByUserID(editUserList[0].UserID, RateLimit.RateLimitType.Requests))
                    {
                        if (rReq.Enabled)
                        {
                            globalReqEnabled = true;
                            globalReqMax = rReq.MaxRequests;
                            globalReqVal = rReq.PerValue;
                            globalReqPeriod = rReq.PerUnit;
                        }
                    }
                    // resets
                    RateLimit rReset = new RateLimit();
                    // The same load is done for the reset-password limit type, with the same
                    // fallback to defaults when no enabled record exists.
                    if (rReset.LoadByUserID(editUserList[0].UserID, RateLimit.RateLimitType.ResetPassword))
                    {
                        if (rReset.Enabled)
                        {
                            globalResetEnabled = true;
                            globalResetMax = rReset.MaxRequests;
                            globalResetVal = rReset.PerValue;
                            globalResetPeriod = rReset.PerUnit;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Initializes the buttons.
        /// </summary>
        protected override void InitButtons()
        {
            // Base buttons are set up first, then Button1 is replaced with the submit button.
            base.InitButtons();
            Button btn1 = new Button();
            btn1.Type = Button.ButtonType.Submit;
            btn1.Attributes.Name = "btn-confirm-edit-ratelimit";
            // The button's name and value are posted with the form when it is used to submit.
            btn1.Value = "1";
            btn1.Text = Builder.GetLanguageString("button_SaveChanges");
            btn1.Style = Button.ButtonStyle.Primary;
            btn1.Icon = LineAwesomeIcon.SaveSolid;
            SetButton(ButtonSlot.Button1, btn1);

            // Blocks saving when there is an input error or no user loaded, so the form cannot
            // submit changes with no target.
            if (!string.IsNullOrWhiteSpace(inputErrorMessage) || editUserList.Count == 0)
            {
                Buttons[ButtonSlot.Button1].Attributes.Disable();
            }

        }

        protected override void SetupForm()
        {
            base.SetupForm();
            // Gives the form a fixed ID derived from the modal ID passed to the base constructor.
            FormAttributes.ID = "modal-user-ratelimit-form";
        }

        protected override void WriteBody()
        {
            using (Div id = new Div(Builder.HTMLContent))
            {
                // With no loaded users only the error heading and text are written, and the method
                // returns before any inputs exist.
                if (editUserList == null || editUserList.Count == 0)
                {
                    // invalid user
                    using (HeaderText header = new HeaderText(Builder.HTMLContent, 4))
                    {
                        header.Append(Builder.GetLanguageString("editUser_UnableToEditUser"));
                    }

                    // invalid user
                    using (Paragraph paragraph = new Paragraph(Builder.HTMLContent))
                    {
                        paragraph.Append(Builder.GetLanguageString("editUser_UsersCouldNotBeFound"));
                    }
                    // Disables the save button again while writing the error body.
                    Buttons[ButtonSlot.Button1].Attributes.Disable();

                    // Returning inside the using block still disposes the outer Div, so its markup
                    // is closed.
                    return;
                }
                else if (editUserList.Count == 1)
                {
                    // edit a single user
                    // hidden input containing user ID
                    using (Input hiddenUser = new Input(Builder.HTMLContent, Input.InputType.Hidden, new ComponentAttributes(null, "eum-u[]")))
                    {
                        hiddenUser.Value = editUserList[0].UserID.ToString();
                    }
                }
                else
                {
                    // edit multiple users
                    using (UserListRemovable userList = new UserListRemovable(Builder.HTMLContent, Builder.Session.Language, null))
                    {
                        // Several users are shown in a removable list. The inputs below keep their
                        // defaults, because no stored limits were loaded for them.
                        userList.AddUsers(editUserList.ToArray());
                    }
                    id.AppendHorizRule();
                    using (SmallNote note = new SmallNote(Builder.HTMLContent))
                    {
                        note.Append(Builder.GetLanguageString("editUser_ChangesApplyToAllSelectedUsers"));
                    }
                }

                using (new Div(Builder.HTMLContent, new ComponentAttributes() { Class = { "tab-card" } }))
                {
                    using (TabControl tabs = new TabControl(Builder.HTMLContent, new ComponentAttributes("tab-rate-limit")))
                    {
                        // Each tab's target ID must match a pane ID added below. The request tab
                        // and pane are the ones passed true, the reset ones are not.
                        tabs.AddPreLoadedTab(Builder.GetLanguageString("rateLimit_PasswordRequests"), "pane-rl-request", LineAwesomeIcon.KeyboardSolid, true);
                        tabs.AddPreLoadedTab(Builder.GetLanguageString("rateLimit_PasswordResets"), "pane-rl-reset", LineAwesomeIcon.RedoAltSolid);
                    }
                    using (TabContent tContent = new TabContent(Builder.HTMLContent))
                    {
                        // password requests
                        using (tContent.AddPane(true, new ComponentAttributes("pane-rl-request", null, "px-2")))
                        {
                            // Both panes are written inside the same TabContent, so switching tabs
                            // hides fields without leaving the form, and both limit types post
                            // together.
                            PasswordRequestSection();
                        }

                        // password resets
                        using (tContent.AddPane(false, new ComponentAttributes("pane-rl-reset", null, "px-2")))
                        {
                            PasswordResetSection();
                        }
                    }
                }
            }
        }

        private void PasswordRequestSection()
        {
            using (Checkbox enableCheckbox = new Checkbox(Builder.HTMLContent, new ComponentAttributes("erl-maxrequests-enabled", "erl-maxrequests-enabled")))
            {
                // The checkbox starts checked only when an enabled request limit was loaded for a
                // single user.
                if (globalReqEnabled) enableCheckbox.Checked = true;
                enableCheckbox.Label = Builder.GetLanguageString("rateLimit_EnableOnRequests");
                enableCheckbox.Subtitle = Builder.GetLanguageString("rateLimit_EnableOnRequests_Desc");
            }

            using (new Div(Builder.HTMLContent, new ComponentAttributes() { Class = { "row" } }))
            {
                using (new FormGroup(Builder.HTMLContent, new ComponentAttributes() { Class = { "col" } }))
                {
                    using (Label l = new Label(Builder.HTMLContent, "erl-maxrequests"))
                    {
                        l.Required();
                        l.Append(Builder.GetLanguageString("rateLimit_MaximumRequests"));
                    }
                    using (Input iGroupName = new Input(Builder.HTMLContent, Input.InputType.Number, new ComponentAttributes("erl-maxrequests", "erl-maxrequests")))
                    {
                        iGroupName.Required();
                        iGroupName.Value = globalReqMax.ToString();
                        // The number inputs carry min and max attributes: 1 to 500 for maximum
                        // requests, and 1 to 100 for the period count.
                        iGroupName.Attributes.AddCustomAttribute("min", "1");
                        iGroupName.Attributes.AddCustomAttribute("max", "500");
                        // When the limit is off the inputs are rendered disabled. Browsers leave
                        // disabled fields out of a form submission.
                        if (!globalReqEnabled) iGroupName.Disabled();
                    }
                }
                using (new FormGroup(Builder.HTMLContent, new ComponentAttributes() { Class = { "col" } }))
                {
                    using (Label l = new Label(Builder.HTMLContent, "erl-maxrequests-val"))
                    {
                        l.Required();
                        l.Append(Builder.GetLanguageString("rateLimit_Every"));
                    }
                    using (Input iGroupName = new Input(Builder.HTMLContent, Input.InputType.Number, new ComponentAttributes("erl-maxrequests-val", "erl-maxrequests-val")))
                    {
                        iGroupName.Required();
                        iGroupName.Value = globalReqVal.ToString();
                        iGroupName.Attributes.AddCustomAttribute("min", "1");
                        iGroupName.Attributes.AddCustomAttribute("max", "100");
                        if (!globalReqEnabled) iGroupName.Disabled();
                    }
                }
                using (new FormGroup(Builder.HTMLContent, new ComponentAttributes() { Class = { "col" } }))
                {
                    using (Label l = new Label(Builder.HTMLContent, "erl-maxrequests-unit"))
                    {
                        l.Required();
                        l.Append(Builder.GetLanguageString("rateLimit_Period"));
                    }
                    using (Select sUnit = new Select(Builder.HTMLContent, new ComponentAttributes("erl-maxrequests-unit", "erl-maxrequests-unit")))
                    {
                        // Starts at "min". The switch runs only for an enabled limit and maps
                        // Minutes, Hours and Days to option values, and any other value keeps
                        // "min".
                        string defaultVal = "min";
                        sUnit.Required();
                        if (!globalReqEnabled) sUnit.Disabled();
                        else
                        {
                            switch (globalReqPeriod)
                            {
                                case RateLimit.RateLimitUnit.Minutes:
                                    defaultVal = "min";
                                    break;
                                case RateLimit.RateLimitUnit.Hours:
                                    defaultVal = "hour";
                                    break;
                                case RateLimit.RateLimitUnit.Days:
                                    defaultVal = "day";
                                    break;
                            }
                        }
                        // Each option compares its value with defaultVal, so exactly one of the
                        // three is marked selected.
                        sUnit.AddItem("min", Builder.GetLanguageString("timeUnit_Minutes"), defaultVal == "min");
                        sUnit.AddItem("hour", Builder.GetLanguageString("timeUnit_Hours"), defaultVal == "hour");
                        sUnit.AddItem("day", Builder.GetLanguageString("timeUnit_Days"), defaultVal == "day");
                    }
                }
            }
        }

        private void PasswordResetSection()
        {
            // Mirrors the request section with "erl-maxresets" IDs, and state comes from the reset
            // fields.
            using (Checkbox enableCheckbox = new Checkbox(Builder.HTMLContent, new ComponentAttributes("erl-maxresets-enabled", "erl-maxresets-enabled")))
            {
                if (globalResetEnabled) enableCheckbox.Checked = true;
                enableCheckbox.Label = Builder.GetLanguageString("rateLimit_EnableOnResets");
                enableCheckbox.Subtitle = Builder.GetLanguageString("rateLimit_EnableOnResets_Desc");
            }

            using (new Div(Builder.HTMLContent, new ComponentAttributes() { Class = { "row" } }))
            {
                using (new FormGroup(Builder.HTMLContent, new ComponentAttributes() { Class = { "col" } }))
                {
                    using (Label l = new Label(Builder.HTMLContent, "erl-maxresets"))
                    {
                        l.Required();
                        l.Append(Builder.GetLanguageString("rateLimit_MaximumResets"));
                    }
                    using (Input iGroupName = new Input(Builder.HTMLContent, Input.InputType.Number, new ComponentAttributes("erl-maxresets", "erl-maxresets")))
                    {
                        iGroupName.Required();
                        iGroupName.Value = globalResetMax.ToString();
                        iGroupName.Attributes.AddCustomAttribute("min", "1");
                        // The maximum-resets input is bounded at 100, while maximum requests is
                        // bounded at 500.
                        iGroupName.Attributes.AddCustomAttribute("max", "100");
                        if (!globalResetEnabled) iGroupName.Disabled();
                    }
                }
                using (new FormGroup(Builder.HTMLContent, new ComponentAttributes() { Class = { "col" } }))
                {
                    using (Label l = new Label(Builder.HTMLContent, "erl-maxresets-val"))
                    {
                        l.Required();
                        l.Append(Builder.GetLanguageString("rateLimit_Every"));
                    }
                    using (Input iGroupName = new Input(Builder.HTMLContent, Input.InputType.Number, new ComponentAttributes("erl-maxresets-val", "erl-maxresets-val")))
                    {
                        iGroupName.Required();
                        iGroupName.Value = globalResetVal.ToString();
                        iGroupName.Attributes.AddCustomAttribute("min", "1");
                        iGroupName.Attributes.AddCustomAttribute("max", "100");
                        if (!globalResetEnabled) iGroupName.Disabled();
                    }
                }
                using (new FormGroup(Builder.HTMLContent, new ComponentAttributes() { Class = { "col" } }))
                {
                    using (Label l = new Label(Builder.HTMLContent, "erl-maxresets-unit"))
                    {
                        l.Required();
                        l.Append(Builder.GetLanguageString("rateLimit_Period"));
                    }
                    using (Select sUnit = new Select(Builder.HTMLContent, new ComponentAttributes("erl-maxresets-unit", "erl-maxresets-unit")))
                    {
                        string defaultVal = "min";
                        sUnit.Required();
                        // When resets are off, the unit select is disabled through a raw
                        // disabled="disabled" attribute, and "min" stays selected.
                        if (!globalResetEnabled) sUnit.Attributes.AddCustomAttribute("disabled", "disabled");
                        else
                        {
                            switch (globalResetPeriod)
                            {
                                case RateLimit.RateLimitUnit.Minutes:
                                    defaultVal = "min";
                                    break;
                                case RateLimit.RateLimitUnit.Hours:
                                    defaultVal = "hour";
                                    break;
                                case RateLimit.RateLimitUnit.Days:
                                    defaultVal = "day";
                                    break;
                            }
                        }
                        // The same three option values as the request select are used, so both
                        // unit fields post the same vocabulary.
                        sUnit.AddItem("min", Builder.GetLanguageString("timeUnit_Minutes"), defaultVal == "min");
                        sUnit.AddItem("hour", Builder.GetLanguageString("timeUnit_Hours"), defaultVal == "hour");
                        sUnit.AddItem("day", Builder.GetLanguageString("timeUnit_Days"), defaultVal == "day");
                    }
                }
            }
        }

    }
}
