/*
 * Builds a large modal that shows the details of one Entra device inside an Entra device container
 * and may offer a button to reveal its BitLocker keys. The container and device GUIDs are read
 * from the request before authorization. Authorized stores the caller's container permission, and
 * ProcessPostAuthInputs uses those GUIDs to load the container, tenant, device details and key
 * count into fields. WriteBody renders only from these fields, so an empty field leads to an error
 * paragraph instead of the table.
 */
using System;
using System.Text;
using zentenix.lapsui.db.LAPSDB.ActiveDirectory;
using zentenix.lapsui.db.LAPSDB.History;
using zentenix.http;
using zentenix.http.Components;
using zentenix.http.Components.Icons;
using zentenix.http.Components.Table;
using zentenix.lapsui.configuration;
using zentenix.lapsui.db.LAPSDB.Links;
using zentenix.lapsui.entra;
using zentenix.log;
using zentenix.resourcemanager;
using zentenix.system;
using zentenix.system.ExtensionMethods;
using zentenix.system.Localization;

namespace zentenix.lapsui.service.Ajax.Computers.ComputerInfo
{
    [DResourceAttr("edevice-info.html", 1, 1)]
    internal class EntraDeviceInfoModal : DynamicBootstrapWindowEx
    {
        /// <summary>
        /// Set in Authorized: admins get All, and other users get their stored permission on the
        /// container. WriteBody reads it again to decide on the BitLocker row.
        /// </summary>
        private ContainerPermission UserPermission;
        /// <summary>
        /// Taken from request key "c" with the Guid filter. It is echoed back as a hidden input and
        /// as a data attribute on the reveal button.
        /// </summary>
        private string ContainerGuid;
        private string ComputerGuid;
        /// <summary>
        /// Assigned before the load is attempted, so it is non-null whenever ProcessPostAuthInputs
        /// has run, even if the GUID did not resolve.
        /// </summary>
        private ADContainer Container;
        /// <summary>
        /// Stays null if any check in ProcessPostAuthInputs fails, and WriteBody then shows the
        /// not-found message.
        /// </summary>
        private EntraDeviceItem.EntraDeviceFullDetails ComputerInfo;
        /// <summary>
        /// Keeps its default of 0 unless the device was fully resolved, and 0 suppresses the
        /// BitLocker row.
        /// </summary>
        private int totalBitlockerKeyCount;

        public EntraDeviceInfoModal() : base("modal-device-info", false) {

        }

        public override void Initialize()
        {
            base.Initialize();
            // Default title, replaced in ProcessPostAuthInputs by one that includes the device
            // name once the device is found.
            this.Title = Builder.GetLanguageString("computerInfo_Title");
            this.LargeModal = true;
            InnerDivClasses.Add("modal-info");
        }

        public override void ProcessPreAuthInputs()
        {
            // Only values that pass the Guid filter are kept. Anything else leaves the field in a
            // state that Authorized rejects as blank.
            this.ContainerGuid = Builder.RequestData.GetString("c", filterType: FilterType.Guid);
            this.ComputerGuid = Builder.RequestData.GetString("d", filterType: FilterType.Guid);
        }

        public override bool Authorized()
        {
            if (!base.Authorized())
                return false;

            // A missing GUID rejects the request before any permission lookup and without a
            // security log entry.
            if (string.IsNullOrWhiteSpace(ContainerGuid))
                return false;
            if (string.IsNullOrWhiteSpace(ComputerGuid))
                return false;

            // Admins skip the per-container lookup. All includes the ReadComputerInfo bit, so they
            // also pass the later container check in WriteBody.
            if(UserObject.UserIsAdmin())
            {
                UserPermission = ContainerPermission.All;
                return true;
            }

            UserPermission = UserContainer.GetUserPermissionsByContainerGuid(UserObject.UserID, ContainerGuid);
            // Bitmask test: any permission set that contains the ReadComputerInfo flag passes,
            // whatever other flags it holds.
            if ((UserPermission & ContainerPermission.ReadComputerInfo) == ContainerPermission.ReadComputerInfo)
                return true;

            // Only a signed-in non-admin with valid GUIDs but without the flag reaches this point,
            // so only such attempts are logged.
            HistoryLog.Security(Builder.Session.UserID, Builder.GetLanguageString("historyLog_Security_Attempt_ReadComputerInfoNoPermission", true), ContainerGuid);
            return false;
        }

        public override void ProcessPostAuthInputs()
        {
            base.ProcessPostAuthInputs();

            Container = new ADContainer();
            // Each early return below leaves ComputerInfo null and totalBitlockerKeyCount at 0,
            // which WriteBody treats as device not found.
            if (!Container.LoadByGUID(this.ContainerGuid))
                return;

            // this modal is for entra device containers
            if (Container.ContainerType != ADContainer.ContainerTypeValue.EntraDevices)
                return;

            // The tenant is found through the container's parent, the tenant's virtual container.
            // A non-positive id means no tenant matched.
            long tenantId = zentenix.lapsui.db.LAPSDB.Entra.EntraTenant.GetIdByVirtualContainerId(Container.ParentID);
            if (tenantId <= 0)
                return;

            // The device must be a member of this group.
            if (!Passwords.ComputerLAPSPassword.DeviceInContainer(tenantId, Container, ComputerGuid))
                return;

            // The connector is scoped to the resolved tenant, so the device lookup and key count
            // run against that tenant only.
            EntraDevicesConnector connector = EntraConnector.GetConnector<EntraDevicesConnector>(tenantId) as EntraDevicesConnector;
            ComputerInfo = connector.GetDeviceFullDetails(ComputerGuid);
            // A device without a display name is treated the same as one that was not returned at
            // all.
            if (ComputerInfo == null || string.IsNullOrWhiteSpace(ComputerInfo.DisplayName))
                return;

            this.Title = string.Format(Builder.GetLanguageString("computerInfo_Title") + " ({0})", ComputerInfo.DisplayName);

            // Check if Bitlocker keys exist
            totalBitlockerKeyCount = connector.CountBitlockerKeys(ComputerInfo.ID, ComputerInfo.DeviceId);
            // The key count is only logged here. The keys themselves are not fetched by this
            // modal.
            Log.Write($"EntraDeviceInfoModal: bitlockerKeyCount: {totalBitlockerKeyCount}", LogCat.Debug);
            // The read is recorded in history only after every check has passed and the details
            // were loaded.
            HistoryLog.Insert(HistoryAction.ReadComputerInfo, Builder.Session.UserID, Language.GetSystemString("historyLog_Event_ReadComputerInfo"), ComputerInfo.DisplayName);
        }

        protected override void WriteBody()
        {
            // Placeholder markup for empty values, shown muted in place of a missing text, date or
            // flag.
            string notset = "<span class=\"text-muted\">" + Builder.GetLanguageString("computerInfo_ValueNotSet") + "</span>";

            if (Container == null)
            {
                AddParagraph(Builder.GetLanguageString("computerInfo_InvalidContainer"));
                return;
            }

            // Same test as at the end of ProcessPostAuthInputs, so any failed step there ends up
            // here.
            if (ComputerInfo == null || string.IsNullOrWhiteSpace(ComputerInfo.DisplayName))
            {
                AddParagraph(Builder.GetLanguageString("computerInfo_ComputerNotFound"));
                return;
            }

            // Echoes the request GUIDs back into the modal under element ids clinfo-c and
            // clinfo-d.
            AddHiddenInput("c", ContainerGuid, "clinfo-c");
            AddHiddenInput("d", ComputerGuid, "clinfo-d");

            using (Table table = new Table(Builder.HTMLContent, new ComponentAttributes(ClassNames: new string[] { "tbl-info tbl-computer-info" })))
            {
                table.Responsive = true;

                // Cell strings are written as markup (the placeholder itself is a span), so device
                // text fields are HTML-encoded in place on the loaded object before use.
                ComputerInfo.DisplayName = ComputerInfo.DisplayName.HTMLEncode();
                ComputerInfo.OperatingSystem = ComputerInfo.OperatingSystem.HTMLEncode();
                ComputerInfo.OperatingSystemVersion = ComputerInfo.OperatingSystemVersion.HTMLEncode();
                ComputerInfo.Manufacturer = ComputerInfo.Manufacturer.HTMLEncode();
                ComputerInfo.Model = ComputerInfo.Model.HTMLEncode();
                ComputerInfo.DeviceCategory = ComputerInfo.DeviceCategory.HTMLEncode();
                ComputerInfo.EnrollmentProfileName = ComputerInfo.EnrollmentProfileName.HTMLEncode();
                ComputerInfo.MdmAppId = ComputerInfo.MdmAppId.HTMLEncode();

                table.AddRow(new string[] { Builder.GetLanguageString("computerInfo_Row_Name"), ComputerInfo.DisplayName ?? notset });
                table.AddRow(new string[] { Builder.GetLanguageString("computerInfo_Row_Manufacturer"), ComputerInfo.Manufacturer ?? notset});
                table.AddRow(new string[] { Builder.GetLanguageString("computerInfo_Row_Model"), ComputerInfo.Model ?? notset});
                table.AddRow(new string[] { Builder.GetLanguageString("computerInfo_Row_OperatingSystem"), ComputerInfo.OperatingSystem ?? notset});
                table.AddRow(new string[] { Builder.GetLanguageString("computerInfo_Row_OperatingSystemVersion"), ComputerInfo.OperatingSystemVersion ?? notset});
                // Nullable dates go through ConfigHelpers formatting. A null date shows the
                // placeholder.
                table.AddRow(new string[] { Builder.GetLanguageString("computerInfo_Row_RegistrationDateTime"), ComputerInfo.RegistrationDateTime.HasValue ? ConfigHelpers.ToFormattedDateTime(ComputerInfo.RegistrationDateTime.Value) : notset });
                table.AddRow(new string[] { Builder.GetLanguageString("computerInfo_Row_LastSignin"), ComputerInfo.ApproximateLastSignInDateTime.HasValue ? ConfigHelpers.ToFormattedDateTime(ComputerInfo.ApproximateLastSignInDateTime.Value) : notset });
                table.AddRow(new string[] { Builder.GetLanguageString("computerInfo_Row_Category"), ComputerInfo.DeviceCategory ?? notset });
                // Enum fields are always shown through ToString and never fall back to the
                // placeholder.
                table.AddRow(new string[] { Builder.GetLanguageString("computerInfo_Row_DeviceOwnership"), ComputerInfo.DeviceOwnership.ToString() });
                table.AddRow(new string[] { Builder.GetLanguageString("computerInfo_Row_EnrollmentType"), ComputerInfo.EnrollmentType.ToString() });
                table.AddRow(new string[] { Builder.GetLanguageString("computerInfo_Row_EnrollmentProf"), ComputerInfo.EnrollmentProfileName ?? notset });
                table.AddRow(new string[] { Builder.GetLanguageString("computerInfo_Row_IsCompliant"), ComputerInfo.IsCompliant.HasValue ? ComputerInfo.IsCompliant.Value.ToString() : notset });
                table.AddRow(new string[] { Builder.GetLanguageString("computerInfo_Row_ComplianceExp"), ComputerInfo.ComplianceExpirationDateTime.HasValue ? ConfigHelpers.ToFormattedDateTime(ComputerInfo.ComplianceExpirationDateTime.Value) : notset });
                table.AddRow(new string[] { Builder.GetLanguageString("computerInfo_Row_IsManaged"), ComputerInfo.IsManaged.HasValue ? ComputerInfo.IsManaged.Value.ToString() : notset });
                table.AddRow(new string[] { Builder.GetLanguageString("computerInfo_Row_ManagementType"), ComputerInfo.ManagementType.ToString() });
                table.AddRow(new string[] { Builder.GetLanguageString("computerInfo_Row_MDMAppId"), ComputerInfo.MdmAppId ?? notset });
                table.AddRow(new string[] { Builder.GetLanguageString("computerInfo_Row_OnPremEnabled"), ComputerInfo.OnPremisesSyncEnabled.HasValue ? ComputerInfo.OnPremisesSyncEnabled.Value.ToString() : notset });
                table.AddRow(new string[] { Builder.GetLanguageString("computerInfo_Row_OnPremSyncTime"), ComputerInfo.OnPremisesLastSyncDateTime.HasValue ? ConfigHelpers.ToFormattedDateTime(ComputerInfo.OnPremisesLastSyncDateTime.Value) : notset });

                // The registered-users row appears only when there is at least one user. For
                // example, ["ann", "bob"] gives "ann<br />bob", with each name encoded and the
                // separator added only after the first entry.
                if (ComputerInfo.RegisteredUsers.Count > 0)
                {
                    using (Row row = table.AddRow())
                    {
                        row.AddCell(Builder.GetLanguageString("computerInfo_Row_RegUsers"));
                        string value = "";
                        foreach (string registeredUser in ComputerInfo.RegisteredUsers)
                        {
                            if (!string.IsNullOrWhiteSpace(value))
                                value += "<br />";
                            value += registeredUser.HTMLEncode();
                        }
                        row.AddCell(value);
                    }
                }

                // The row is shown only when the count is positive and the user either has the
                // ReadBitlockerRecoveryKeys account setting, or the global allow setting is on and
                // the container permission includes ReadComputerInfo. For example, with a count of
                // 2, no account setting, the global allow setting on and ReadComputerInfo on the
                // container, the row is shown. With the global setting off, it is hidden.
                bool showBitlockerKeys = false;

                if (totalBitlockerKeyCount <= 0)
                {
                    showBitlockerKeys = false;
                }
                else
                {
                    // user has permission to read all keys
                    if ((UserObject.Settings & LAPSDB.ActiveDirectory.User.UserSetting.ReadBitlockerRecoveryKeys) == LAPSDB.ActiveDirectory.User.UserSetting.ReadBitlockerRecoveryKeys)
                    {
                        showBitlockerKeys = true;
                    }
                    else
                    {
                        // This global switch only widens access for users without the account
                        // setting. Admins, whose permission is All, also pass through this branch.
                        if (ActiveDirectory.AllowUsersToReadBitlockerRecoveryKey)
                        {
                            if ((UserPermission & ContainerPermission.ReadComputerInfo) == ContainerPermission.ReadComputerInfo)
                            {
                                // user has permission on this container
                                showBitlockerKeys = true;
                            }
                        }
                    }
                }

                if (showBitlockerKeys)
                {
                    using (Row row = table.AddRow())
                    {
                        row.AddCell(Builder.GetLanguageString("computerInfo_Row_Bitlocker"));
                        // The cell gets the class "cell-bitlocker", and the reveal link is built
                        // inside it after Initialise.
                        using (Cell cell = row.InitialiseCell(new ComponentAttributes("cell-bitlocker")))
                        {
                            cell.Initialise();
                            using (Anchor expandKeyBtn = new Anchor(Builder.HTMLContent, new ComponentAttributes("btn-reveal-e-bitlocker")))
                            {
                                // The link holds no key data. It carries the device's DeviceId
                                // (not the request GUID), the container GUID and the total key
                                // count.
                                expandKeyBtn.Attributes.AddCustomAttribute("data-d", ComputerInfo.DeviceId);
                                expandKeyBtn.Attributes.AddCustomAttribute("data-c", ContainerGuid);
                                expandKeyBtn.Attributes.AddCustomAttribute("data-total", totalBitlockerKeyCount.ToString());
                                expandKeyBtn.HREF = "#";
                                expandKeyBtn.Icon = LineAwesomeIcon.AngleDoubleDown;
                                expandKeyBtn.Text = Builder.GetLanguageString("bitLocker_Reveal");
                            }
                        }
                    }
                }
            }


        }

    }
}
