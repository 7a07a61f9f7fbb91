/*
 * Builds the modal window in which an authorised user edits the self-service settings of one or
 * more users and submits them as a form to config.html. Authorized first checks the caller's
 * settings flags and writes a security history entry when it refuses. ProcessPostAuthInputs loads
 * each requested user into editUserList, and InitButtons and WriteBody both read that list, so the
 * body and the save button only reflect users loaded before they run. WriteBody merges the users'
 * active self-service computers into one hostname-sorted list and passes it to the tab-pane
 * writers. The Entra tab appears only when tenants exist, and the authoriser tab only when email
 * is enabled.
 */
using zentenix.http;
using zentenix.http.Components;
using zentenix.http.Components.Bootstrap;
using zentenix.http.Components.Bootstrap.Tabs;
using zentenix.http.Components.Forms;
using zentenix.http.Components.Icons;
using zentenix.http.Components.Layout;
using zentenix.http.Components.Table;
using DynamicBootstrapWindow = zentenix.http.DResource.DynamicBootstrapWindow;
using zentenix.http.Request;
using zentenix.lapsui.db;
using zentenix.lapsui.service.SpecComponents;
using zentenix.resourcemanager;
using System.Collections.Generic;
using System.Linq;
using static zentenix.http.Components.Forms.Button;
using static zentenix.http.DResource.DynamicBootstrapWindow;
using static zentenix.lapsui.configuration.Email;
using static zentenix.lapsui.db.LAPSDB.ActiveDirectory.User;
using static zentenix.lapsui.db.LAPSDB.History.HistoryLog;
using static zentenix.lapsui.db.LAPSDB.UserSettings.SelfService;
using static zentenix.lapsui.db.LAPSDB.Entra.EntraTenant;
using System;
using User = zentenix.lapsui.db.LAPSDB.ActiveDirectory.User;
using HistoryLog = zentenix.lapsui.db.LAPSDB.History.HistoryLog;
using SelfService = zentenix.lapsui.db.LAPSDB.UserSettings.SelfService;
using Email = zentenix.lapsui.configuration.Email;
using UserObjectSettings = zentenix.lapsui.db.LAPSDB.ActiveDirectory.User.UserSetting;

namespace zentenix.lapsui.service.Ajax.Settings.Sections.Users
{
    using Email = zentenix.lapsui.configuration.Email;
    [DResourceAttr("s-user-selfserv.html", 1, 1)]
    class EditUserSelfServiceModal : DynamicBootstrapWindowEx
    {
        /// <summary>
        /// Users whose IDs were posted and loaded. An empty list makes WriteBody show a "not found"
        /// message, and it disables the save button in both InitButtons and WriteBody.
        /// </summary>
        private List<User> editUserList = new List<User>();
        private string inputErrorMessage = null;

        /// <summary>
        /// Passes the modal's element ID to the base window; the client-side script and the form ID
        /// set in SetupForm share the same "modal-user-selfserv" prefix.
        /// </summary>
        public EditUserSelfServiceModal() : base("modal-user-selfserv", true)
        { }

        public override void Initialize()
        {
            base.Initialize();

            // Set after base.Initialize so that this localised title is the one the window uses.
            Title = Builder.GetLanguageString("editSelfService_Title");
        }

        protected override void SetupForm()
        {
            base.SetupForm();

            // The form gets a fixed ID and posts to config.html, so the save button below submits
            // these settings there.
            FormAttributes.ID = "modal-user-selfserv-form";
            FormAttributes.Action = "config.html";
        }

        protected override void InitButtons()
        {
            base.InitButtons();

            // Submit-type button, so clicking it posts the whole form, including every hidden
            // input written by WriteBody and the tab panes.
            var btnSave = new Button(attributes: new ComponentAttributes("btn-user-selfserv", "btn-user-selfserv"));
            btnSave.Type = ButtonType.Submit;
            btnSave.Text = Builder.GetLanguageString("button_SaveChanges");
            btnSave.Style = ButtonStyle.Primary;
            btnSave.Icon = LineAwesomeIcon.FloppyDisk;
            SetButton(ButtonSlot.Left, btnSave);

            // Greys out saving when there is nothing to edit, so an empty user list cannot be
            // submitted.
            if (!string.IsNullOrWhiteSpace(inputErrorMessage) || editUserList == null || editUserList.Count == 0)
                Buttons[ButtonSlot.Left].Attributes.Disable();
        }

        /// <summary>
        /// Access needs both the base check and at least one of the two self-service user flags.
        /// The base check runs first, so a request it rejects does not reach the flag test or the
        /// logging.
        /// </summary>
        public override bool Authorized()
        {
            if (!base.Authorized())
                return false;

            // Access is refused only when the caller has neither N_SelfService nor
            // SelfService_Is_On, so either flag alone is enough.
            if (!UserObject.Settings.HasFlag(UserObjectSettings.N_SelfService) && !UserObject.Settings.HasFlag(UserObjectSettings.SelfService_Is_On))
            {
                // Each refused attempt is recorded as a security entry with the caller's ID,
                // domain and username before false is returned.
                HistoryLog.Security(UserObject.UserID, Builder.GetLanguageString("historyLog_Security_AttemptEditSelfService", true), UserObject.Domain, UserObject.Username);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reads the "u" ID array and adds each user that loads into editUserList. IDs that fail to
        /// load are skipped silently, so posting three IDs with one unknown gives a list of two.
        /// </summary>
        public override void ProcessPostAuthInputs()
        {
            // PostDataType.Both lets the IDs come from either request source, matching the hidden
            // "eum-u[]" input and the user list that WriteBody renders.
            long[] ids = Builder.RequestData.GetIntArray("u", PostDataType.Both, true);
            if (ids != null && ids.Length >= 0)
            {
                foreach (long id in ids)
                {
                    User u = new User();
                    // Only users that LoadByID accepts are kept, and duplicate IDs are added once
                    // per occurrence.
                    if (u.LoadByID(id))
                    {
                        editUserList.Add(u);
                    }
                }
            }
        }

        /// <summary>
        /// Writes either a "could not find users" message or the user header followed by the tab
        /// strip and its panes. Each pane is written inside the shared TabContent, and each writer
        /// builds its own pane from the same merged computer list.
        /// </summary>
        protected override void WriteBody()
        {
            // When email is off, the container gets the email-disabled class, the authoriser tab
            // is left out and authorisation choices are disabled.
            bool emailSystemDisabled = false;
            if (!Email.EmailIsEnabled())
                emailSystemDisabled = true;

            // Despite its name, this flag is true when at least one Entra tenant is counted, and
            // only then are the Entra tab and pane written.
            bool entraSystemDisabled = false;
            if (CountTenants() > 0)
                entraSystemDisabled = true;

            // DivDeferred lets the class be added before Initialise writes the opening tag; adding
            // it after Initialise would not reach the output.
            using (Div mainContDiv = new DivDeferred(Builder.HTMLContent, new ComponentAttributes("self-serv-computer-container")))
            {
                if (emailSystemDisabled)
                    mainContDiv.Attributes.AddClass("email-disabled");
                mainContDiv.Initialise();

                // With no users there is nothing to edit. The method returns early, and because
                // the return sits inside the using block, the container div is still closed.
                if (editUserList == null || editUserList.Count == 0)
                {
                    using (HeaderText hdrNoUsers = new HeaderText(Builder.HTMLContent, 4))
                        hdrNoUsers.Append(Builder.GetLanguageString("editUser_UnableToEditUser"));

                    using (Paragraph hdrNoUsers = new Paragraph(Builder.HTMLContent))
                        hdrNoUsers.Append(Builder.GetLanguageString("editUser_UsersCouldNotBeFound"));

                    // Repeats the disable here because WriteBody may run after the buttons were
                    // already set up.
                    Buttons[ButtonSlot.Left].Attributes.Disable();

                    return;
                }

                // A single user is carried as one hidden "eum-u[]" value. Two or more users are
                // shown in a removable list instead, followed by a horizontal rule.
                if (editUserList.Count == 1)
                {
                    using (Input inp1 = new Input(Builder.HTMLContent, Input.InputType.Hidden, new ComponentAttributes(null, "eum-u[]")))
                        inp1.Value = editUserList[0].UserID.ToString();
                }
                else
                {
                    using (UserListRemovable ul = new UserListRemovable(Builder.HTMLContent, Builder.Session.Language))
                        ul.AddUsers(editUserList.ToArray());
                    mainContDiv.AppendHorizRule();
                }

                // Collects only the active self-service computers of every user, so the Computers,
                // Authoriser and Expiry panes all show the combined set.
                List<SelfService> allComputers = new List<SelfService>();
                foreach (User u in editUserList)
                {
                    var tmp = SelfService.GetSelfServiceComputersForUser(u.UserID, SelfService.GetSelfServiceComputerOptions.OnlyActive);
                    if (tmp != null && tmp.Count > 0)
                    {
                        foreach (var computer in tmp)
                        {
                            // A computer counts as a duplicate when both hostname and container DN
                            // match. For example, PC1 in OU=A held by two users appears once,
                            // while PC1 in OU=A and PC1 in OU=B both stay, and the first user's
                            // record wins.
                            if (!allComputers.Any(c => c.Hostname == computer.Hostname && c.ContainerDistinguishedName == computer.ContainerDistinguishedName))
                                allComputers.Add(computer);
                        }
                    }
                }
                // Sorting by hostname fixes which record comes first, which decides the authoriser
                // and expiry that are preselected later.
                allComputers = allComputers.OrderBy(c => c.Hostname).ToList();

                using (Div tabCardContDiv = new Div(Builder.HTMLContent, new ComponentAttributes(class_: "tab-card")))
                {
                    using (TabControl tabCont = new TabControl(Builder.HTMLContent, new ComponentAttributes("tab-self-service")))
                    {
                        // Tab IDs here must match the pane IDs given to AddPane in the tabPane_
                        // methods. Only the Computers tab is marked active.
                        tabCont.AddPreLoadedTab(Builder.GetLanguageString("selfService_Computers"), "pane-computers", LineAwesomeIcon.Computer, true, Builder.GetLanguageString("selfService_Computers"));
                        tabCont.AddPreLoadedTab(Builder.GetLanguageString("selfService_ManagedBy"), "pane-managedby", LineAwesomeIcon.MicrosoftWindows, false, Builder.GetLanguageString("selfService_ManagedBy"));
                        // The Entra tab and its pane share the same condition, so they are written
                        // together or not at all.
                        if (entraSystemDisabled)
                            tabCont.AddPreLoadedTab(Builder.GetLanguageString("selfService_Entra"), "pane-entra", LineAwesomeIcon.Microsoft, false, Builder.GetLanguageString("selfService_Entra"));
                        // The authoriser tab is left out when email is disabled.
                        // tabPane_Authorisor also returns early on the same flag, so no orphan
                        // pane is written.
                        if (!emailSystemDisabled)
                            tabCont.AddPreLoadedTab(Builder.GetLanguageString("selfService_Authoriser"), "pane-authoriser", LineAwesomeIcon.UserCircle, false, Builder.GetLanguageString("selfService_Authoriser"));
                        tabCont.AddPreLoadedTab(Builder.GetLanguageString("selfService_Expiry"), "pane-expiry", LineAwesomeIcon.CalendarTimes, false, Builder.GetLanguageString("selfService_Expiry"));
                    }

                    using (TabContent tabContDiv = new TabContent(Builder.HTMLContent))
                    {
                        // Panes are written in the same order as the tabs above.
                        tabPane_Computers(tabContDiv, allComputers, emailSystemDisabled);
                        tabPane_ManagedBy(tabContDiv, emailSystemDisabled);
                        if (entraSystemDisabled)
                            tabPane_Entra(tabContDiv, emailSystemDisabled);
                        if (!emailSystemDisabled)
                            tabPane_Authorisor(tabContDiv, allComputers, emailSystemDisabled);
                        tabPane_Expiry(tabContDiv, allComputers);
                    }
                }
            }
        }

        /// <summary>
        /// Writes the computer search box, one hidden self-serv-id[] per existing entry, and a
        /// table with per-computer justification and authorisation checkboxes and a remove button.
        /// </summary>
        private void tabPane_Computers(TabContent passContDiv, List<SelfService> allComputers, bool emailSystemDisabled)
        {
            using (passContDiv.AddPane("pane-computers", true))
            {
                using (Paragraph p = new Paragraph(Builder.HTMLContent))
                    p.Append(Builder.GetLanguageString("selfService_AutoSuggest_Desc"));

                // The search asks findcomputer.json for suggestions once at least two characters
                // are typed.
                using (AjaxAutoSuggest aas = new AjaxAutoSuggest(Builder.HTMLContent, Builder.GetLanguageString("label_ComputerName"), "self-serv-aas-input", "findcomputer.json", attributes: new ComponentAttributes("self-serv-aas-as")))
                    aas.MinChars = 2;

                // These hidden IDs list every existing self-service entry being edited, separate
                // from the per-row fields keyed by the same SelfServiceID.
                foreach (SelfService cs in allComputers)
                {
                    using (Input inp = new Input(Builder.HTMLContent, Input.InputType.Hidden, new ComponentAttributes(null, "self-serv-id[]")))
                        inp.Value = cs.SelfServiceID.ToString();
                }

                using (Table tbl = new Table(Builder.HTMLContent, new ComponentAttributes("self-serv-computer-table")))
                {
                    using (Row hrow = tbl.AddHeader())
                    {
                        hrow.AddCell(Builder.GetLanguageString("label_ComputerName"));
                        hrow.AddCell(LineAwesome.ToItalic(LineAwesomeIcon.LongArrowAltRight, BootstrapColour.Info, Builder.GetLanguageString("containerUsers_Permission_RequireJustification")), new ComponentAttributes(class_: "text-center"));
                        hrow.AddCell(LineAwesome.ToItalic(LineAwesomeIcon.UserCheck, BootstrapColour.Info, Builder.GetLanguageString("label_AuthorisationRequired")), new ComponentAttributes(class_: "text-center"));
                        hrow.AddCell("&nbsp;");
                    }

                    // With no computers, placeholder rows fill the four columns. The return leaves
                    // through the using blocks, so the table and pane are still closed.
                    if (allComputers.Count == 0) 
                    {
                        tbl.AddEmptyRows(4, 4);
                        return;
                    }

                    // Write a list of standard access rights
                    foreach (SelfService item in allComputers)
                    {
                        using (Row row = tbl.AddRow())
                        {
                            row.AddCell(item.Hostname);

                            // Field names embed the SelfServiceID, so for ID 42 the form posts
                            // self-serv-comps-42-just, keeping each row's values separate.
                            row.AddCheckbox($"self-serv-comps-{item.SelfServiceID}-just", 1, "self-serv-comps-just", item.Options.HasFlag(SelfServiceOption.JustificationRequired));

                            // When email is disabled, this checkbox is disabled and gets the
                            // no-email class, because authorisation depends on email. Its ticked
                            // state still reflects the stored AuthRequired flag.
                            row.AddCheckbox($"self-serv-comps-{item.SelfServiceID}-auth", 1, "self-serv-comps-auth " + (emailSystemDisabled ? "no-email" : ""), item.Options.HasFlag(SelfServiceOption.AuthRequired), emailSystemDisabled, false);

                            using (Cell cellDel = row.InitialiseCell())
                            {
                                cellDel.Attributes.AddClass("text-right");
                                cellDel.Initialise();

                                // The GUID and container DN travel with the row, so a computer can
                                // be identified by more than its SelfServiceID.
                                using (Input inp1 = new Input(Builder.HTMLContent, Input.InputType.Hidden, new ComponentAttributes(null, $"self-serv-comps-{item.SelfServiceID}-guid")))
                                    inp1.Value = item.GUID;

                                using (Input inp2 = new Input(Builder.HTMLContent, Input.InputType.Hidden, new ComponentAttributes(null, $"self-serv-comps-{item.SelfServiceID}-container")))
                                    inp2.Value = item.ContainerDistinguishedName;

                                using (Button btn = new Button(Builder.HTMLContent, new ComponentAttributes(class_: "btn-self-serv-remove-comp")))
                                {
                                    btn.Type = ButtonType.Link;
                                    btn.Icon = LineAwesomeIcon.TrashAlt;
                                    btn.Style = ButtonStyle.IconSmall;
                                    btn.Text = "";
                                }
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Writes a radio group whose preselected value (0 to 3) is derived from the users'
        /// managed-by flags.
        /// </summary>
        private void tabPane_ManagedBy(TabContent passContDiv, bool emailSystemDisabled)
        {
            using (passContDiv.AddPane("pane-managedby", false))
            {
                // -1 means not yet decided. It becomes 2 if any user has
                // N_SelfServiceManagedByComputers and is otherwise set to 0.
                int managedByExistingSettings = -1;
                foreach (User u in editUserList)
                {
                    if (u.Settings.HasFlag(User.UserSetting.N_SelfServiceManagedByComputers))
                    {
                        managedByExistingSettings = 2; // No need Authorisation
                    }
                }
                // Only the first matching flag across users changes 2. Auth is tested before
                // justification for each user, so a user with both flags gives 1. If user A has
                // only justification and user B has auth, the result is 3 because A is checked
                // first. These flags are read from every user, not only those with the managed-by
                // flag.
                if (managedByExistingSettings > 0)
                {
                    foreach (User u in editUserList)
                    {
                        if (u.Settings.HasFlag(User.UserSetting.SelfServiceManagedByAuth) && managedByExistingSettings == 2)
                            managedByExistingSettings = 1; // Yes needs Authorisation

                        if (u.Settings.HasFlag(User.UserSetting.SelfServiceManagedByJustification) && managedByExistingSettings == 2)
                            managedByExistingSettings = 3; // Yes needs Justification
                    }
                }
                else
                    managedByExistingSettings = 0; // No managed computers


                using (HeaderText mgsHeader = new HeaderText(Builder.HTMLContent, 5))
                    mgsHeader.Append(Builder.GetLanguageString("selfService_IncludeManagedBy"));

                using (SmallNote mgsNote = new SmallNote(Builder.HTMLContent))
                    mgsNote.Append(Builder.GetLanguageString("selfService_IncludeManagedBy_Desc"));

                using (RadioGroup rg = new RadioGroup(Builder.HTMLContent, new ComponentAttributes(null, "self-serv-inc-managed")))
                {
                    rg.AddRadio("0", Builder.GetLanguageString("selfService_ManagedByNone"), Builder.GetLanguageString("selfService_ManagedByNone_Desc"), managedByExistingSettings == 0, false);
                    // The "requires authorisation" option is disabled when email is off, since
                    // authorisation needs email.
                    rg.AddRadio("1", Builder.GetLanguageString("selfService_ManagedByReqAuth"), Builder.GetLanguageString("selfService_ManagedByReqAuth_Desc"), managedByExistingSettings == 1, emailSystemDisabled);
                    rg.AddRadio("2", Builder.GetLanguageString("selfService_ManagedByNoAuth"), Builder.GetLanguageString("selfService_ManagedByNoAuth_Desc"), managedByExistingSettings == 2, false);
                    rg.AddRadio("3", Builder.GetLanguageString("selfService_ManagedByJustification"), Builder.GetLanguageString("selfService_ManagedByJustification_Desc"), managedByExistingSettings == 3, false);
                };
            }
        }
        /// <summary>
        /// Writes the Entra-owned radio group, chosen with the same 2→1/3 rule as the managed-by
        /// pane, followed by a device search and a table of the first user's Entra self-service
        /// devices.
        /// </summary>
        private void tabPane_Entra(TabContent passContDiv, bool emailSystemDisabled)
        {
            using (passContDiv.AddPane("pane-entra", false))
            {
                int entraOwnedExistingSettings = -1;
                foreach (User u in editUserList)
                {
                    if (u.Settings.HasFlag(User.UserSetting.N_SelfServiceEntraOwnedComputers))
                    {
                        entraOwnedExistingSettings = 2; // No need Authorisation
                    }
                }
                if (entraOwnedExistingSettings > 0)
                {
                    foreach (User u in editUserList)
                    {
                        if (u.Settings.HasFlag(User.UserSetting.SelfServiceEntraOwnedAuth) && entraOwnedExistingSettings == 2)
                            entraOwnedExistingSettings = 1; // Yes needs Authorisation

                        if (u.Settings.HasFlag(User.UserSetting.SelfServiceEntraOwnedJustification) && entraOwnedExistingSettings == 2)
                            entraOwnedExistingSettings = 3; // Yes needs Justification
                    }
                }
                else
                    entraOwnedExistingSettings = 0; // No managed computers


                using (HeaderText mgsHeader = new HeaderText(Builder.HTMLContent, 5))
                    mgsHeader.Append(Builder.GetLanguageString("selfService_IncludeEntraOwned"));

                using (SmallNote mgsNote = new SmallNote(Builder.HTMLContent))
                    mgsNote.Append(Builder.GetLanguageString("selfService_IncludeEntraOwned_Desc"));

                // Values 0 to 3 mirror the managed-by options. Only the authorisation option
                // depends on email, and the justification option is never disabled.
                using (RadioGroup rg = new RadioGroup(Builder.HTMLContent, new ComponentAttributes(null, "self-serv-inc-entra-owned")))
                {
                    bool emailDisabled = emailSystemDisabled ? true : false;
                    bool justDisabled = false;

                    rg.AddRadio("0", Builder.GetLanguageString("selfService_EntraOwnedNone"), Builder.GetLanguageString("selfService_EntraOwnedNone_Desc"), entraOwnedExistingSettings == 0, false);
                    rg.AddRadio("1", Builder.GetLanguageString("selfService_EntraOwnedReqAuth"), Builder.GetLanguageString("selfService_EntraOwnedReqAuth_Desc"), entraOwnedExistingSettings == 1, emailDisabled);
                    rg.AddRadio("2", Builder.GetLanguageString("selfService_EntraOwnedNoAuth"), Builder.GetLanguageString("selfService_EntraOwnedNoAuth_Desc"), entraOwnedExistingSettings == 2, false);
                    rg.AddRadio("3", Builder.GetLanguageString("selfService_EntraOwnedJustification"), Builder.GetLanguageString("selfService_EntraOwnedJustification_Desc"), entraOwnedExistingSettings == 3, justDisabled);
                };

                Builder.AppendHTML("<hr />");

                using (HeaderText entraHdr = new HeaderText(Builder.HTMLContent, 5))
                    entraHdr.Append(Builder.GetLanguageString("selfService_EntraDevices"));

                using (Label entraAutoLbl = new Label(Builder.HTMLContent, "self-serv-entra-device"))
                    entraAutoLbl.Append(Builder.GetLanguageString("label_Name"));

                using (InputGroup ig = new InputGroup(Builder.HTMLContent))
                {
                    // The search field and button carry fixed IDs so that client-side code can
                    // look up devices and add rows to the table below.
                    ig.AddInput("", Builder.GetLanguageString("selfService_EntraDeviceSearch_Placeholder"), Input.InputType.Text, new ComponentAttributes("self-serv-entra-device-search", "self-serv-entra-device-search"));
                    ig.AddAppendButton(Builder.GetLanguageString("label_Search"), ButtonType.Link, ButtonStyle.Secondary, LineAwesomeIcon.Search, false, new ComponentAttributes("self-serv-entra-device-sub", class_: ""));
                }

                using (Div tbl = new Div(Builder.HTMLContent, new ComponentAttributes(class_: "table-responsive")))
                {
                    using (Table tbl2 = new Table(Builder.HTMLContent, new ComponentAttributes("self-serv-entra-device-list")))
                    {
                        using (Row hrow = tbl2.AddHeader())
                        {
                            hrow.AddCell(Builder.GetLanguageString("label_Hostname"));
                            hrow.AddCell(Builder.GetLanguageString("selfService_EntraDeviceID"));
                            hrow.AddCell(LineAwesome.ToItalic(LineAwesomeIcon.LockOpen, BootstrapColour.Info, Builder.GetLanguageString("label_EntraDeviceSelfServiceEnabled")), new ComponentAttributes(class_: "text-center"));
                            hrow.AddCell(LineAwesome.ToItalic(LineAwesomeIcon.LongArrowAltRight, BootstrapColour.Info, Builder.GetLanguageString("containerUsers_Permission_RequireJustification")), new ComponentAttributes(class_: "text-center"));
                            hrow.AddCell(LineAwesome.ToItalic(LineAwesomeIcon.UserCheck, BootstrapColour.Info, Builder.GetLanguageString("label_AuthorisationRequired")), new ComponentAttributes(class_: "text-center"));
                        }

                        // Devices are loaded for editUserList[0] alone, so with several users only
                        // the first user's Entra devices are listed. The list is never empty here,
                        // because WriteBody returns earlier when it is.
                        IReadOnlyList<SelfService> selfServedDevices = SelfService.GetSelfServiceComputersForUser(editUserList[0].UserID, SelfService.GetSelfServiceComputerOptions.OnlyEntra);
                        // With no devices, an empty table body is still started, so rows added
                        // later have a tbody to go into.
                        if (null == selfServedDevices || selfServedDevices.Count == 0)
                        {
                            tbl2.StartNewBody();
                        }
                        else
                        {
                            foreach (SelfService ss in selfServedDevices)
                            {
                                using (Row row = tbl2.AddRow())
                                {
                                    row.AddCell(ss.Hostname);
                                    row.AddCell(ss.GUID);

                                    // Each checkbox value packs tenant ID, device GUID and
                                    // hostname separated by "|", for example "3|guid|LAPTOP1". The
                                    // select box is always rendered ticked for devices that
                                    // already exist.
                                    row.AddCheckbox("self-serv-entra-device[]", ss.TenantID.ToString() + "|" + ss.GUID + "|" + ss.Hostname, "self-serv-entra-device-select", true, false, true);
                                    // This is a HasFlag test, so the box is ticked whenever
                                    // JustificationRequired is among the options set.
                                    row.AddCheckbox("self-serv-entra-device-just[]", ss.TenantID.ToString() + "|" + ss.GUID + "|" + ss.Hostname, "self-serv-entra-device-just", ss.Options.HasFlag(SelfServiceOption.JustificationRequired), false, true);
                                    // This is a HasFlag test, so the box is ticked whenever
                                    // AuthRequired is among the options set.
                                    row.AddCheckbox("self-serv-entra-device-auth[]", ss.TenantID.ToString() + "|" + ss.GUID + "|" + ss.Hostname, "self-serv-entra-device-auth", ss.Options.HasFlag(SelfServiceOption.AuthRequired), false, true);
                                }
                            }
                        }
                    }
                }

                // A warning alert closes the Entra pane, below the device table.
                using (Alert dataCont = new Alert(Builder.HTMLContent))
                {
                    dataCont.BackgroundColour = BootstrapColour.Warning;

                    dataCont.Append(Builder.GetLanguageString("label_EntraSelfServiceAuthoriserWarning"));
                }
            }
        }
        /// <summary>
        /// Preselects a single authoriser for all edited users and stores it in a hidden user ID,
        /// with a user search box for changing it.
        /// </summary>
        private void tabPane_Authorisor(TabContent passContDiv, List<SelfService> allComputers, bool emailSystemDisabled)
        {
            if (emailSystemDisabled)
                return;

            using (passContDiv.AddPane("pane-authoriser", false))
            {
                using (Paragraph p = new Paragraph(Builder.HTMLContent))
                    p.Append(Builder.GetLanguageString("selfService_SpecificAuthoriser_Desc"));

                // 0 means no authoriser. The first computer in hostname order with a positive
                // AuthoriserID wins, and later ones are ignored even if they differ.
                long authID = 0;
                if (allComputers != null && allComputers.Count > 0)
                {
                    foreach (SelfService s in allComputers)
                    {
                        if (s.AuthoriserID > 0 && authID == 0)
                            authID = s.AuthoriserID;
                    }
                }
                else
                {
                    // When there are no computers, the first user for whom
                    // GetAuthorisorForSelfServiceUser returns a positive ID supplies it.
                    foreach (User u in editUserList)
                    {
                        long tmpAuthID = SelfService.GetAuthorisorForSelfServiceUser(u.UserID);
                        if (tmpAuthID > 0 && authID == 0)
                            authID = tmpAuthID;
                    }
                }

                string authName = null;
                if (authID > 0)
                {
                    // If the authoriser no longer loads, the ID is reset to 0, so the hidden field
                    // and the search box stay consistent and both come out empty.
                    User u = new User();
                    if (u.LoadByID(authID))
                        authName = u.SafeDomain + "/" + u.SafeUsername;
                    else
                        authID = 0;
                }

                // The hidden field always holds a number, "0" when no authoriser is known, so it
                // is never empty.
                using (Input userID = new Input(Builder.HTMLContent, Input.InputType.Hidden, new ComponentAttributes("self-serv-auth-userid", "self-serv-auth-userid")))
                    userID.Value = authID.ToString();

                using (AjaxAutoSuggest aas = new AjaxAutoSuggest(Builder.HTMLContent, Builder.GetLanguageString("selfService_SpecificAuthoriser"), "self-serv-auth-input", "finduser.json", attributes: new ComponentAttributes("self-serv-auth-as")))
                {
                    aas.MinChars = 3;
                    aas.Attributes.AddCustomAttribute("autocomplete", "off");
                    // Shows the loaded authoriser as "domain/username" built from the Safe
                    // properties, or an empty box.
                    aas.InputValue = authName == null ? "" : authName;
                }
            }
        }
        /// <summary>
        /// Prefills one expiry for all edited entries, taken from the first computer in hostname
        /// order that has an expiry.
        /// </summary>
        private void tabPane_Expiry(TabContent passContDiv, List<SelfService> allComputers)
        {
            using (passContDiv.AddPane("pane-expiry", false))
            {
                using (Paragraph p = new Paragraph(Builder.HTMLContent))
                    p.Append(Builder.GetLanguageString("selfService_Expiry_Desc"));

                // Stays null when no computer has an expiry, and the input is then left blank.
                DateTime? expiry = null;
                foreach (SelfService s in allComputers)
                {
                    if (s.Expiry.HasValue && !expiry.HasValue)
                        expiry = s.Expiry.Value;
                }

                using (FormGroup fg = new FormGroup(Builder.HTMLContent))
                {
                    fg.AddLabel("self-serv-expiry", Builder.GetLanguageString("selfService_Expiry_DateTime"));
                    using (Input inp = new Input(Builder.HTMLContent, Input.InputType.Text, new ComponentAttributes("self-serv-expiry", "self-serv-expiry")))
                    {
                        // The stored value is converted to server local time and written as a
                        // four-digit year, then two-digit month, day, hour and minute, for example
                        // "yyyy/MM/dd HH:mm".
                        inp.Value = expiry == null ? "" : expiry.Value.ToLocalTime().ToString("yyyy/MM/dd HH:mm");
                        // The pattern makes the browser accept exactly that layout, so a prefilled
                        // value always passes its own validation.
                        inp.Attributes.AddCustomAttribute("pattern", @"\d{4}/\d{2}/\d{2} \d{2}:\d{2}");
                    }

                    fg.AppendNote(Builder.GetLanguageString("selfService_Expiry_DateTime_Desc"));
                }
            }
        }
    }
}
