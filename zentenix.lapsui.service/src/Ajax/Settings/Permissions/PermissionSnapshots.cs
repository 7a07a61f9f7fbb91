/*
 * Two admin-only modals for permission snapshots. PermissionSnapshotListModal lists every stored
 * snapshot, each with restore and delete links that carry the snapshot ID in a data-id attribute.
 * Below the list it offers the form "form-permissions-snapshots-new" for naming and saving a new
 * snapshot. PermissionsSnapshotConfirmation asks the user to confirm a restore or a delete. That
 * choice comes from the posted "mode" field and decides both the confirmation text and which
 * security entry is written when a non-admin is refused. Both classes log the user's ID, domain
 * and username to the security history whenever the admin check fails.
 */
using ITfoxtec.Identity.Saml2.Schemas;
using zentenix.http;
using zentenix.http.Components;
using zentenix.http.Components.Forms;
using zentenix.http.Components.Icons;
using zentenix.http.Components.Table;
using DynamicBootstrapWindow = zentenix.http.DResource.DynamicBootstrapWindow;
using zentenix.http.Request;
using zentenix.lapsui.db.LAPSDB;
using zentenix.lapsui.db.LAPSDB.ActiveDirectory;
using zentenix.lapsui.db.LAPSDB.History;
using zentenix.lapsui.db.LAPSDB.Links;
using zentenix.lapsui.db.LAPSDB.Settings;
using zentenix.log;
using zentenix.resourcemanager;
using System;
using System.Collections.Generic;
using System.Linq;
using FUserSettings = zentenix.lapsui.db.LAPSDB.ActiveDirectory.User.UserSetting;
using UserContainerSnapshot = zentenix.lapsui.db.LAPSDB.Management.UserContainerSnapshot;

namespace zentenix.lapsui.service.Ajax.Settings.Permissions
{
    /// <summary>
    /// Large modal with the list of existing snapshots above a form for creating a new one; it sets
    /// no action-slot buttons of its own.
    /// </summary>
    [DResource(filename: "permission-snapshots.html", mime: ResourceManager.ResourceMimeType.html, version: ResourceManager.ResourceVersion.v1_0)]
    class PermissionSnapshotListModal : DynamicBootstrapWindowEx
    {
        public PermissionSnapshotListModal() : base("modal-permission-snapshots", false)
        {
        }

        public override void Initialize()
        {
            base.Initialize();

            Title = Builder.GetLanguageString("permissionSnapshots_Title");
            LargeModal = true;
        }

        protected override void SetupForm()
        {
            base.SetupForm();
            // A fixed form ID, different from the confirmation modal's
            // "form-permissions-snapshots-conf", so the two forms can be addressed separately.
            FormAttributes.ID = "form-permissions-snapshots-new";
        }

        public override bool Authorized()
        {
            if (!base.Authorized())
                return false;

            if (!(UserObject.Settings.HasFlag(FUserSettings.Admin)))
            {
                // A refused request is recorded with the user's ID, domain and username before
                // returning false, so attempts by non-admins show up in the security history.
                HistoryLog.Security(UserObject.UserID, Builder.GetLanguageString("historyLog_Security_AttemptToSnapshotPermissions", true), UserObject.Domain, UserObject.Username);
                return false;
            }

            return true;
        }

        protected override void WriteBody()
        {
            using (Div container = new Div(Builder.HTMLContent, new ComponentAttributes(classes: "p-2")))
            {
                //Existing snaphots
                using (HeaderText header = new HeaderText(Builder.HTMLContent, 4))
                {
                    header.Append(Builder.GetLanguageString("permissionSnapshots_Snapshots"));
                }

                using (Div list = new Div(Builder.HTMLContent, new ComponentAttributes(classes: "snapshot-list")))
                {
                    IReadOnlyList<UserContainerSnapshot.SnapshotInstance> snapshots = UserContainerSnapshot.GetSnapshots();

                    // A null result is handled the same as an empty list: both show the
                    // no-snapshots paragraph instead of an empty table.
                    if ((snapshots == null) || (snapshots.Count == 0))
                    {
                        using (Paragraph p = new Paragraph(Builder.HTMLContent))
                        {
                            p.Append(Builder.GetLanguageString("permissionSnapshots_NoSnapshots"));
                        }
                    }
                    else
                    {
                        using (Table table = new Table(Builder.HTMLContent))
                        {
                            foreach (UserContainerSnapshot.SnapshotInstance snapshot in snapshots)
                            {
                                using (Row row = table.AddRow())
                                {
                                    using (Cell cell = row.InitialiseCell())
                                    {
                                        cell.Initialise();
                                        // The name is free text, taken from the name field further
                                        // down, so it is HTML-encoded. The formatted timestamp and
                                        // the localized auto label below are appended without
                                        // encoding.
                                        cell.Append(System.Net.WebUtility.HtmlEncode(snapshot.SnapshotName));

                                        //Add detail
                                        using (SmallNote note = new SmallNote(Builder.HTMLContent, new ComponentAttributes(classes: "d-block")))
                                        {
                                            note.Append(ConfigHelpers.ToFormattedDateTime(snapshot.Timestamp, true));

                                            // Snapshots flagged as automatic get an extra
                                            // highlighted label after the timestamp; manual ones
                                            // show the timestamp alone.
                                            if (snapshot.AutomaticSnapshot)
                                            {
                                                note.Append(" <span class=\"text-info\">" + Builder.GetLanguageString("permissionSnapshots_Auto") + "</span>");
                                            }
                                        }
                                    }

                                    using (Cell cell = row.InitialiseCell(new ComponentAttributes(classes: "text-right")))
                                    {
                                        cell.Initialise();

                                        //Restore
                                        using (Anchor anchor = new Anchor(Builder.HTMLContent, "#", new ComponentAttributes(classes: "snapshot-restore btn btn-small btn-outline-info mr-1")))
                                        {
                                            anchor.Icon = LineAwesomeIcon.History_Solid;
                                            anchor.Text = Builder.GetLanguageString("permissionSnapshots_restore");
                                            anchor.Attributes.AddCustomAttribute("data-id", snapshot.SnapshotID.ToString());
                                        }

                                        //Delete
                                        using (Anchor anchor = new Anchor(Builder.HTMLContent, "#", new ComponentAttributes(classes: "snapshot-delete btn btn-small btn-outline-danger")))
                                        {
                                            anchor.Icon = LineAwesomeIcon.Times_Solid;
                                            anchor.Text = Builder.GetLanguageString("permissionSnapshots_delete");
                                            anchor.Attributes.AddCustomAttribute("data-id", snapshot.SnapshotID.ToString());
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                // Raw rule between the list and the creation form; it is written whether or not
                // any snapshots exist.
                Builder.HTMLContent.Append("<hr>");

                //New snapshot
                using (Div newCont = new Div(Builder.HTMLContent))
                {
                    using (HeaderText header = new HeaderText(Builder.HTMLContent, 4))
                    {
                        header.Append(Builder.GetLanguageString("permissionSnapshots_new"));
                    }

                    using (FormGroup name = new FormGroup(Builder.HTMLContent))
                    {
                        // The label's target must match the input's id below, so the two change
                        // together.
                        using (Label label = new Label(Builder.HTMLContent, "snapshot-new-name"))
                        {
                            label.Append(Builder.GetLanguageString("permissionSnapshots_Name"));
                        }

                        using (Input input = Input.Text(Builder.HTMLContent, new ComponentAttributes(id: "snapshot-new-name", name: "snapshot-new-name")))
                        {
                            // Pre-fills a suggested name: the localized default prefix, a space,
                            // then the current local time formatted by
                            // ConfigHelpers.ToFormattedDateTime.
                            input.Value = Builder.GetLanguageString("permissionSnapshots_Name_Default") + " " + ConfigHelpers.ToFormattedDateTime(DateTime.Now, true);
                        }
                    }

                    using (Div buttBar = new Div(Builder.HTMLContent, new ComponentAttributes(classes: "text-right")))
                    {
                        using (Button button = new Button(Builder.HTMLContent))
                        {
                            // A submit button written straight into the body rather than placed in
                            // a button slot.
                            button.Type = Button.ButtonType.Submit;
                            button.Style = Button.ButtonStyle.Success;
                            button.Icon = LineAwesomeIcon.Save_Regular;

                            button.Text = Builder.GetLanguageString("button_SaveSnapshot");
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Confirmation step shared by restore and delete. The modal and its buttons are the same for
    /// both; only the text and the security log entry depend on Mode.
    /// </summary>
    [DResource(filename: "permission-snapshot-conf.html", mime: ResourceManager.ResourceMimeType.html, version: ResourceManager.ResourceVersion.v1_0)]
    class PermissionsSnapshotConfirmation : DynamicBootstrapWindowEx
    {
        /// <summary>
        /// Defaults to Restore, the enum's zero value, until ProcessPreAuthInputs runs. Authorized
        /// reads this field, so it must be set before authorization for the right refusal entry to
        /// be logged.
        /// </summary>
        ModeValue Mode;

        public PermissionsSnapshotConfirmation() : base("modal-permission-snapshot-conf", false)
        {
        }

        public override void Initialize()
        {
            base.Initialize();

            Title = Builder.GetLanguageString("permissionSnapshots_Conf_Title");
            // The automatic close button is switched off; InitButtons supplies its own Cancel
            // button that dismisses the modal instead.
            AutoAddCloseButton = false;
        }

        protected override void SetupForm()
        {
            base.SetupForm();
            FormAttributes.ID = "form-permissions-snapshots-conf";
        }

        public override void ProcessPreAuthInputs()
        {
            base.ProcessPreAuthInputs();
            // Read before authorization because Authorized needs the mode for its log entry. Only
            // 0, which is also the value when the field is missing, means Restore; any other
            // value, such as 1 or -1, means Delete.
            int mode = Builder.RequestData.GetInt16("mode", 0, PostDataType.FormEncoded);

            if (mode == 0)
                Mode = ModeValue.Restore;
            else
                Mode = ModeValue.Delete;
        }

        public override bool Authorized()
        {
            if (!base.Authorized())
                return false;

            if (!(UserObject.Settings.HasFlag(FUserSettings.Admin)))
            {
                if (Mode == ModeValue.Restore)
                    HistoryLog.Security(UserObject.UserID, Builder.GetLanguageString("historyLog_Security_AttemptToRestoreSnapshot", true), UserObject.Domain, UserObject.Username);
                else
                    HistoryLog.Security(UserObject.UserID, Builder.GetLanguageString("historyLog_Security_AttemptToDeleteSnapshot", true), UserObject.Domain, UserObject.Username);

                return false;
            }

            return true;
        }

        protected override void InitButtons()
        {
            base.InitButtons();

            Button templateSave = new Button();
            templateSave.Type = Button.ButtonType.Submit;
            templateSave.Text = Builder.GetLanguageString("button_Confirm");
            templateSave.Style = Button.ButtonStyle.Success;
            templateSave.Icon = LineAwesomeIcon.Trash_Alt_Regular;

            SetButton(ButtonSlot.ActionOne, templateSave);

            Button templateCancel = new Button();
            templateCancel.Type = Button.ButtonType.Button;
            templateCancel.Text = Builder.GetLanguageString("button_Cancel");
            templateCancel.Style = Button.ButtonStyle.Document;
            templateCancel.Icon = LineAwesomeIcon.Times_Solid;
            // data-dismiss="modal" is the Bootstrap attribute that closes the dialog on click, so
            // Cancel needs no server round trip.
            templateCancel.Attributes.AddCustomAttribute("data-dismiss", "modal");

            SetButton(ButtonSlot.ActionFive, templateCancel);
        }

        protected override void WriteBody()
        {
            using (Div container = new Div(Builder.HTMLContent, new ComponentAttributes(classes: "p-2")))
            {
                //Confirm
                using (Paragraph p = new Paragraph(Builder.HTMLContent))
                {
                    // Only the wording changes with the mode; the form and the buttons are
                    // identical for restore and delete.
                    if (Mode == ModeValue.Restore)
                        p.Append(Builder.GetLanguageString("permissionSnapshots_Conf_Restore"));
                    else
                        p.Append(Builder.GetLanguageString("permissionSnapshots_Conf_Delete"));
                }
            }
        }

        /// <summary>
        /// Restore is 0 and Delete is 1, matching the posted values, but ProcessPreAuthInputs maps
        /// them by comparing with 0 rather than by casting.
        /// </summary>
        enum ModeValue
        {
            Restore,
            Delete
        }
    }
}
