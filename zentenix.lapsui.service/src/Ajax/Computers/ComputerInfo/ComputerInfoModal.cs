/*
 * Renders a modal window that shows Active Directory details of one computer within one container,
 * for the container and computer GUIDs posted as 'c' and 'd'. The steps depend on each other in
 * order: ProcessPreAuthInputs reads the GUIDs, and Authorized needs both of them. Authorized
 * decides access and stores the caller's container permission flags in UserPermission.
 * ProcessPostAuthInputs loads the container and then the computer, and InitButtons and WriteBody
 * read that shared state to choose the buttons and build the table. Viewing requires admin rights
 * or the ReadComputerInfo flag; EditComputerInfo adds a save button and an editable description.
 */
using zentenix.activedirectory.Computers;
using zentenix.http;
using zentenix.http.Components;
using zentenix.http.Components.Bootstrap;
using zentenix.http.Components.Forms;
using zentenix.http.Components.Icons;
using zentenix.http.DResource;
using zentenix.http.Request;
using zentenix.lapsui.db;
using zentenix.lapsui.service;
using zentenix.lapsui.service.Management.ComputerManagement;
using zentenix.resourcemanager;
using zentenix.system.ExtensionMethods;
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Table = zentenix.http.Components.Table;

namespace zentenix.lapsui.service.Ajax.Computers.ComputerInfo
{
    [DResourceAttr("computer-info.html", 1, 1)]
    internal class ComputerInfoModal : DynamicBootstrapWindowEx
    {
        /// <summary>
        /// Permission flags of the caller on this container, set in Authorized (All for admins) and
        /// tested bitwise in InitButtons and WriteBody.
        /// </summary>
        private LAPSDB.Links.ContainerPermission UserPermission;
        /// <summary>
        /// Both GUIDs come from POST values that pass the GUID filter, and are null otherwise; a
        /// null or blank value makes Authorized refuse.
        /// </summary>
        private string? ContainerGuid;
        private string? ComputerGuid;
        /// <summary>
        /// Null when the container GUID does not load; WriteBody then shows the invalid-container
        /// text and nothing else.
        /// </summary>
        private LAPSDB.ActiveDirectory.ADContainer? Container;
        /// <summary>
        /// Null until loaded, or when the lookup finds no computer; WriteBody then shows the
        /// not-found text. WriteBody HTML-encodes its string fields in place, so after rendering
        /// they hold encoded text.
        /// </summary>
        private DomainComputer? ComputerInfo;

        public ComputerInfoModal() : base("modal-comp-info", false)
        {
        }

        public override void Initialize()
        {
            base.Initialize();
            // Generic title; ProcessPostAuthInputs appends the DNS host name once the computer is
            // found.
            Title = Builder.GetLanguageString("computerInfo_Title");
            LargeModal = true;
            InnerDivClasses.Add("modal-info");
        }

        public override void ProcessPreAuthInputs()
        {
            // Read before authorization because Authorized needs both GUIDs; a missing value or
            // one that fails the GUID filter yields the null default.
            ContainerGuid = Builder.RequestData.GetString("c", null, PostDataType.Post, FilterType.Guid, FilterFlags.None);
            ComputerGuid = Builder.RequestData.GetString("d", null, PostDataType.Post, FilterType.Guid, FilterFlags.None);
        }

        public override bool Authorized()
        {
            if (!base.Authorized())
            {
                return false;
            }

            // A missing or malformed GUID denies access without writing a security history entry,
            // unlike the permission failure below.
            if (string.IsNullOrWhiteSpace(ContainerGuid))
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(ComputerGuid))
            {
                return false;
            }

            // Admins skip the per-container lookup and get the All permission set.
            if (UserObject.UserIsAdmin())
            {
                UserPermission = LAPSDB.Links.ContainerPermission.All;
                return true;
            }

            // Non-admins need the ReadComputerInfo bit among their flags for this container; the
            // mask test requires that bit and ignores any other flags.
            UserPermission = LAPSDB.Links.UserContainer.GetUserPermissionsByContainerGuid(UserObject.UserID, ContainerGuid);
            if ((UserPermission & LAPSDB.Links.ContainerPermission.ReadComputerInfo) == LAPSDB.Links.ContainerPermission.ReadComputerInfo)
            {
                return true;
            }

            // A denial for lack of permission is written to the security history together with the
            // container GUID.
            LAPSDB.History.HistoryLog.Security(Builder.Session.UserID, Builder.GetLanguageString("historyLog_Security_Attempt_ReadComputerInfoNoPermission", true), ContainerGuid);
            return false;
        }

        public override void ProcessPostAuthInputs()
        {
            base.ProcessPostAuthInputs();

            // A failed load resets Container to null and returns early, so the computer lookup
            // never runs and WriteBody shows the invalid-container message.
            Container = new LAPSDB.ActiveDirectory.ADContainer();
            if (!Container.LoadByGUID(ContainerGuid, false, false))
            {
                Container = null;
                return;
            }

            // The lookup receives the computer GUID along with the container's distinguished name;
            // a null result sends WriteBody to the not-found message.
            ComputerInfo = DomainComputer.GetComputerFullDetailsByGUID(ComputerGuid, Container.DistinguishedName, zentenix.lapsui.configuration.ActiveDirectory.DomainComputerQueryConfig(true));
            if (ComputerInfo != null)
            {
                // Only a found computer adds its DNS host name to the title and writes a read
                // event to the history log with its distinguished name.
                Title = $"{Builder.GetLanguageString("computerInfo_Title")} ({ComputerInfo.DNSHostName})";
                LAPSDB.History.HistoryLog.Insert(LAPSDB.History.HistoryAction.ReadComputerInfo, Builder.Session.UserID, zentenix.system.Localization.Language.GetSystemString("historyLog_Event_ReadComputerInfo"), ComputerInfo.DistinguishedName);
            }
        }

        protected override void InitButtons()
        {
            base.InitButtons();

            // The save button appears only for admins or callers holding EditComputerInfo, the
            // same test WriteBody uses to make the description editable.
            if (UserObject.UserIsAdmin() || (UserPermission & LAPSDB.Links.ContainerPermission.EditComputerInfo) == LAPSDB.Links.ContainerPermission.EditComputerInfo)
            {
                Button editButton = new(null, null)
                {
                    Type = Button.ButtonType.Normal,
                    Attributes =
                    {
                        Name = "btn-confirm-edit-comp-info"
                    },
                    Value = "1",
                    Text = Builder.GetLanguageString("button_SaveChanges"),
                    Style = Button.ButtonStyle.Primary,
                    Icon = LineAwesomeIcon.SaveSolid
                };
                SetButton(ButtonSlot.Option1, editButton);
            }
        }

        protected override void WriteBody()
        {
            // The container is checked first, since without it the computer was never looked up.
            if (Container == null)
            {
                AddParagraph(Builder.GetLanguageString("computerInfo_InvalidContainer"));
                return;
            }

            if (ComputerInfo == null)
            {
                AddParagraph(Builder.GetLanguageString("computerInfo_ComputerNotFound"));
                return;
            }

            // Add hidden inputs for container and computer GUIDs
            AddHiddenInput("c", ContainerGuid, id: "clinfo-c");
            // The hidden inputs use the same keys, 'c' and 'd', that ProcessPreAuthInputs reads,
            // and keep both GUIDs in the rendered modal.
            AddHiddenInput("d", ComputerGuid, id: "clinfo-d");

            bool canEditDescription = UserObject.UserIsAdmin() || (UserPermission & LAPSDB.Links.ContainerPermission.EditComputerInfo) == LAPSDB.Links.ContainerPermission.EditComputerInfo;

            // Build the info table
            string notSetValue = $"<span class=\"text-muted\">{Builder.GetLanguageString("computerInfo_ValueNotSet")}</span>";
            // notSetValue is markup and replaces any null field. The rows receive raw HTML, which
            // is why the directory strings are encoded first.
            using (Table.Table tbl = new(Builder.HTMLContent, new ComponentAttributes(classes: new[] { "tbl-info tbl-computer-info" })))
            {
                tbl.Responsive = true;

                // Encoding happens in place and before any markup is added. If it came later, the
                // inserted <wbr> tags would be escaped and shown as text.
                ComputerInfo.Name = ComputerInfo.Name.HTMLEncode();
                ComputerInfo.DNSHostName = ComputerInfo.DNSHostName.HTMLEncode();
                ComputerInfo.DistinguishedName = ComputerInfo.DistinguishedName.HTMLEncode();
                ComputerInfo.Description = ComputerInfo.Description.HTMLEncode();
                ComputerInfo.Location = ComputerInfo.Location.HTMLEncode();
                ComputerInfo.ManagedBy = ComputerInfo.ManagedBy.HTMLEncode();
                ComputerInfo.OperatingSystem = ComputerInfo.OperatingSystem.HTMLEncode();
                ComputerInfo.OperatingSystemVersion = ComputerInfo.OperatingSystemVersion.HTMLEncode();

                // Word-break hints after each comma let long names wrap: CN=PC1,OU=Sales,DC=corp
                // becomes CN=PC1,<wbr>OU=Sales,<wbr>DC=corp. The null checks keep Replace from
                // running on null values.
                if (ComputerInfo.DistinguishedName != null)
                {
                    ComputerInfo.DistinguishedName = ComputerInfo.DistinguishedName.Replace(",", ",<wbr>");
                }
                if (ComputerInfo.ManagedBy != null)
                {
                    ComputerInfo.ManagedBy = ComputerInfo.ManagedBy.Replace(",", ",<wbr>");
                }

                tbl.AddRow(Builder.GetLanguageString("computerInfo_Row_Name"), ComputerInfo.Name ?? notSetValue);
                tbl.AddRow(Builder.GetLanguageString("computerInfo_Row_DNSHostName"), ComputerInfo.DNSHostName ?? notSetValue);
                tbl.AddRow(Builder.GetLanguageString("computerInfo_Row_DistinguishedName"), ComputerInfo.DistinguishedName ?? notSetValue);

                // Last ping task result

                string guid = ComputerManagementTask.GetGUIDByType(typeof(PingTask));
                // The last-ping row is added only when a GUID is registered for the PingTask type;
                // otherwise the row is left out.
                if (!string.IsNullOrWhiteSpace(guid))
                {
                    Table.Row row = tbl.AddRow(Builder.GetLanguageString("computerInfo_Row_LastPing"));

                    // The record is fetched by the PingTask GUID, Success status and this
                    // computer's GUID; a null result shows the no-info text.
                    LAPSDB.Management.ComputerManagementData lastPingTask = LAPSDB.Management.ComputerManagementData.GetLastTaskResultForComputer(guid, LAPSDB.Management.ComputerManagementData.ComputerManagementTaskStatus.Success, ComputerInfo.GUID);
                    if (lastPingTask == null)
                    {
                        row.AddCell(Builder.GetLanguageString("computerinfo_Row_LastPing_NoInfo"));
                    }
                    else if (string.IsNullOrWhiteSpace(lastPingTask.TaskData))
                    {
                        // Empty task data is logged at debug level and shown as no info rather
                        // than passed to DeSerialize.
                        zentenix.log.Log.Write("Invalid Task Data.", zentenix.log.LogCat.Debug);
                        row.AddCell(Builder.GetLanguageString("computerinfo_Row_LastPing_NoInfo"));
                    }
                    else
                    {
                        try
                        {
                            // Data that deserializes to another task type gives null from the
                            // as-cast and shows the no-info text.
                            PingTask? t = ComputerManagementTask.DeSerialize(lastPingTask.TaskData) as PingTask;
                            if (lastPingTask == null || t == null)
                            {
                                row.AddCell(Builder.GetLanguageString("computerinfo_Row_LastPing_NoInfo"));
                            }
                            else if (t.Result != ComputerManagementTaskResult.Success)
                            {
                                // A stored record can hold a task result other than Success; that
                                // case shows the failed text with the record's update time, while
                                // a successful ping shows its IP address and that time.
                                row.AddCell(Builder.GetLanguageString("computerManagement_Failed") + " (" + lastPingTask.LastUpdate.ToFormattedDateTime(true) + ")");
                            }
                            else
                            {
                                row.AddCell($"{t.IPAddress} ({lastPingTask.LastUpdate.ToFormattedDateTime(true)})");
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any error while reading the ping data is logged and shown as failed,
                            // so one bad record does not stop the rest of the table.
                            zentenix.log.Log.WriteException("Exception reading last ping task data.", ex);
                            row.AddCell(Builder.GetLanguageString("computerManagement_Failed"));
                        }
                    }

                }


                // Editable description field
                if (canEditDescription)
                {
                    // Editors get a textarea, named and identified by cinfo-desc, inside a cell
                    // whose title carries the click-to-edit hint.
                    using (Table.Row descRow = tbl.AddRow(Builder.GetLanguageString("label_Description")))
                    using (Table.Cell descCell = descRow.InitialiseCell(new ComponentAttributes(classes: new[] { "cinfo-desc-edit-container" })))
                    {
                        descCell.Attributes.Title = Builder.GetLanguageString("label_ClickToEdit");
                        descCell.Initialise();
                        using (TextArea descTextArea = new(Builder.HTMLContent, new ComponentAttributes(name: "cinfo-desc", id: "cinfo-desc")))
                        {
                            // Limited to 1024 characters; the appended value is the already
                            // HTML-encoded description, or empty when it is null.
                            descTextArea.MaxLength = 1024;
                            descTextArea.Append(ComputerInfo.Description ?? "");
                        }
                    }
                }
                else
                {
                    tbl.AddRow(Builder.GetLanguageString("label_Description"), ComputerInfo.Description ?? notSetValue);
                }

                // Dates earlier than minDate are cleared to null, so very old values show the
                // not-set text instead of a date.
                DateTime minDate = new DateTime(1980, 1, 1);

                if (ComputerInfo.LastLogon.HasValue && ComputerInfo.LastLogon.Value < minDate)
                {
                    ComputerInfo.LastLogon = null;
                }

                if (ComputerInfo.LastLogoff.HasValue && ComputerInfo.LastLogoff.Value < minDate)
                {
                    ComputerInfo.LastLogoff = null;
                }

                if (ComputerInfo.WhenCreated.HasValue && ComputerInfo.WhenCreated.Value < minDate)
                {
                    ComputerInfo.WhenCreated = null;
                }

                if (ComputerInfo.WhenChanged.HasValue && ComputerInfo.WhenChanged.Value < minDate)
                {
                    ComputerInfo.WhenChanged = null;
                }

                tbl.AddRow(Builder.GetLanguageString("computerInfo_Row_GUID"), ComputerInfo.GUID ?? notSetValue);
                tbl.AddRow(Builder.GetLanguageString("computerInfo_Row_Location"), ComputerInfo.Location ?? notSetValue);
                tbl.AddRow(Builder.GetLanguageString("computerInfo_Row_LastLogon"), ComputerInfo.LastLogon == null ? notSetValue : ComputerInfo.LastLogon.Value.ToFormattedDateTime(true));
                tbl.AddRow(Builder.GetLanguageString("computerInfo_Row_LastLogoff"), ComputerInfo.LastLogoff == null ? notSetValue : ComputerInfo.LastLogoff.Value.ToFormattedDateTime(true));
                // LogonCount has no not-set fallback and shows 0 as a number.
                tbl.AddRow(Builder.GetLanguageString("computerInfo_Row_LogonCount"), ComputerInfo.LogonCount.ToString());
                tbl.AddRow(Builder.GetLanguageString("computerInfo_Row_ManagedBy"), ComputerInfo.ManagedBy ?? notSetValue);

                // Name X with version Y gives "X (Y)"; either one alone is shown by itself, and
                // with neither the not-set text is shown.
                string os = notSetValue;
                if (!string.IsNullOrWhiteSpace(ComputerInfo.OperatingSystem) && !string.IsNullOrWhiteSpace(ComputerInfo.OperatingSystemVersion))
                {
                    os = $"{ComputerInfo.OperatingSystem} ({ComputerInfo.OperatingSystemVersion})";
                }
                else if (!string.IsNullOrWhiteSpace(ComputerInfo.OperatingSystem))
                {
                    os = ComputerInfo.OperatingSystem;
                }
                else if (!string.IsNullOrWhiteSpace(ComputerInfo.OperatingSystemVersion))
                {
                    os = ComputerInfo.OperatingSystemVersion;
                }
                tbl.AddRow(Builder.GetLanguageString("computerInfo_Row_OperatingSystem"), os);
                // Each SPN is encoded separately and followed by a line break; with none the cell
                // stays empty rather than showing the not-set text.
                string spn = "";
                if (ComputerInfo.ServicePrincipalNames != null && ComputerInfo.ServicePrincipalNames.Length > 0)
                {
                    spn = "";
                    foreach (string sp in ComputerInfo.ServicePrincipalNames)
                    {
                        spn += sp.HTMLEncode() + "<br />";
                    }
                }
                tbl.AddRow(Builder.GetLanguageString("computerInfo_Row_ServicePrincipalNames"), spn);
                tbl.AddRow(Builder.GetLanguageString("computerInfo_Row_WhenCreated"), ComputerInfo.WhenCreated == null ? notSetValue : ComputerInfo.WhenCreated.Value.ToFormattedDateTime(true));
                tbl.AddRow(Builder.GetLanguageString("computerInfo_Row_WhenChanged"), ComputerInfo.WhenChanged == null ? notSetValue : ComputerInfo.WhenChanged.Value.ToFormattedDateTime(true));
                // A set password shows the set text, plus an expired-at or expires-at suffix,
                // chosen by PasswordExpired, when an expiry date exists; an unset password shows a
                // red ban icon before the not-set text.
                string lapsStatus = "";
                if (ComputerInfo.PasswordSet)
                {
                    lapsStatus = Builder.GetLanguageString("computerInfo_LAPSSet");
                    if (ComputerInfo.PasswordExpiryDate.HasValue)
                    {
                        if (ComputerInfo.PasswordExpired)
                        {
                            lapsStatus += $" ({Builder.GetLanguageString("computerInfo_LAPSExpiredAt")} {ComputerInfo.PasswordExpiryDate.Value.ToFormattedDateTime(true)})";
                        }
                        else
                        {
                            lapsStatus += $" ({Builder.GetLanguageString("computerInfo_LAPSExpiresAt")} {ComputerInfo.PasswordExpiryDate.Value.ToFormattedDateTime(true)})";
                        }
                    }
                }
                else
                {
                    lapsStatus = LineAwesome.ToItalic(LineAwesomeIcon.BanSolid, zentenix.http.Components.Bootstrap.BootstrapColour.Red) + " " + Builder.GetLanguageString("computerInfo_LAPSNotSet");
                }
                tbl.AddRow(Builder.GetLanguageString("computerInfo_Row_LAPSStatus"), lapsStatus);

                // The BitLocker row needs both the configuration switch and the ReadComputerInfo
                // bit in UserPermission, and it renders only a reveal link, never the key itself.
                if (zentenix.lapsui.configuration.ActiveDirectory.AllowUsersToReadBitlockerRecoveryKey && (UserPermission & LAPSDB.Links.ContainerPermission.ReadComputerInfo) == LAPSDB.Links.ContainerPermission.ReadComputerInfo)
                {
                    using (Table.Row row = tbl.AddRow())
                    {
                        row.AddCell(Builder.GetLanguageString("computerInfo_Row_Bitlocker"));
                        using (Table.Cell cell = row.InitialiseCell(new zentenix.http.Components.ComponentAttributes("cell-bitlocker")))
                        {
                            cell.Initialise();
                            using (Anchor revealBtn = new(Builder.HTMLContent, new zentenix.http.Components.ComponentAttributes("btn-reveal-bitlocker")))
                            {
                                // The link carries the same GUID pair this modal was opened with,
                                // as data-d and data-c, and points to '#' so clicking it does not
                                // navigate.
                                revealBtn.Attributes.AddCustomAttribute("data-d", ComputerGuid);
                                revealBtn.Attributes.AddCustomAttribute("data-c", ContainerGuid);
                                revealBtn.HREF = "#";
                                revealBtn.Icon = LineAwesomeIcon.QrcodeSolid;
                                revealBtn.Text = Builder.GetLanguageString("bitLocker_Reveal");
                            }
                        }
                    }

                }
            }
        }
    }
}
