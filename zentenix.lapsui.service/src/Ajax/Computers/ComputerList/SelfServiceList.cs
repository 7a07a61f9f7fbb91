/*
 * Builds the self-service page listing computers whose password the signed-in user may view, drawn
 * from up to three sources. ProcessPostAuthInputs records whether the request asked for a refresh,
 * and BuildHTML uses that to bypass the cached Entra device list. BuildHTML first gathers stored
 * self-service records without duplicates, then computers managed by the user in Active Directory,
 * then Entra devices. The last two sources are used only when the matching user setting is
 * present. If all three come back empty it writes a single alert; otherwise it writes one headed
 * section per non-empty source, with each computer as a card holding a view-password button.
 */
using zentenix.activedirectory.Computers;
using zentenix.http;
using zentenix.http.Components;
using zentenix.http.Components.Bootstrap;
using zentenix.http.Components.Icons;
using zentenix.http.Components.Layout;
using zentenix.lapsui.db.LAPSDB.Entra;
using zentenix.lapsui.db.LAPSDB.Links;
using zentenix.lapsui.db.LAPSDB.UserSettings;
using zentenix.lapsui.entra;
using zentenix.lapsui.service.SpecComponents;
using zentenix.lapsui.service.Utilities;
using zentenix.log;
using zentenix.system;
using zentenix.system.ExtensionMethods;
using System;
using System.Collections.Generic;
using System.Linq;


namespace zentenix.lapsui.service.Ajax.Computers.ComputerList
{
    class SelfServiceList : AjaxResource
    {
        /// <summary>
        /// Used as the container identifier on Entra self-service device links, in place of a
        /// directory container value.
        /// </summary>
        public const string SELF_SERVICE_ENTRA_OWNED_ID = "SELFSERVICEOWNED_OLONLY";

        /// <summary>
        /// Set only when the request carries a true refresh value. When set, the Entra device list
        /// is rebuilt even if a recent cache exists.
        /// </summary>
        bool ForceRefresh { get; set; }

        #region Constructor
        public SelfServiceList()
        {
        }
        #endregion

        #region Post Auth
        /// <summary>
        /// Post: Collect self-service refresh setting + base processing
        /// </summary>
        public override void ProcessPostAuthInputs()
        {
            // Base processing runs first. Refresh defaults to false, so a request without it keeps
            // using the cached list.
            base.ProcessPostAuthInputs();

            if (Builder.RequestData.GetBoolean("refresh", false))
            {
                ForceRefresh = true;
            }
        }
        #endregion

        #region HTML
        public override void BuildHTML()
        {
            List<SelfService> computers = new List<SelfService>();
            foreach (SelfService computer in SelfService.GetSelfServiceComputersForUser(Builder.Session.UserID, SelfService.GetSelfServiceComputerOptions.OnlyManagedByADGroup | SelfService.GetSelfServiceComputerOptions.OnlyOwnedByADUsers))
            {
                // Makes sure we don't show a computer twice
                if (computers.Any(c => c.Hostname == computer.Hostname && c.ContainerDistinguishedName == computer.ContainerDistinguishedName) == false)
                {
                    // A record counts as a duplicate only when both hostname and container
                    // distinguished name match an earlier one, and the first occurrence is kept.
                    // For example, PC1 in two different containers appears twice, but PC1 listed
                    // twice in one container appears once.
                    computers.Add(computer);
                }
            }

            #region Managed-By AD Computers
            IReadOnlyList<DomainComputer> activeDirectoryComputers = null;
            // The mask comparison requires the LocalAdminAccessToOwnedDevices bit. Without it
            // activeDirectoryComputers stays null and the managed section is skipped.
            if ((UserObject.Settings & zentenix.lapsui.db.LAPSDB.ActiveDirectory.User.UserSetting.LocalAdminAccessToOwnedDevices) == zentenix.lapsui.db.LAPSDB.ActiveDirectory.User.UserSetting.LocalAdminAccessToOwnedDevices)
            {
                // Looks up computers managed by the user's distinguished name, using the
                // configured domain query settings.
                activeDirectoryComputers = activedirectory.Computers.DomainComputer.GetComputersManagedByUser(UserObject.DistinguishedName, zentenix.lapsui.configuration.ActiveDirectory.DomainComputerQueryConfig());
            }
            #endregion

            #region Entra
            List<EntraDeviceItem> entraComputers = null;
            // Entra devices are fetched only for users with the WindowsLAPSEntraSelfService
            // setting; otherwise entraComputers stays null.
            if ((UserObject.Settings & zentenix.lapsui.db.LAPSDB.ActiveDirectory.User.UserSetting.WindowsLAPSEntraSelfService) == zentenix.lapsui.db.LAPSDB.ActiveDirectory.User.UserSetting.WindowsLAPSEntraSelfService)
            {
                // Cant find device without email
                if (String.IsNullOrWhiteSpace(UserObject.Email))
                {
                    // With no e-mail address the lookup is skipped and only a warning naming the
                    // username is logged. The other sections still render.
                    Log.Write("Failed to get Entra Self-Service devices for user {0}: they do not have an email address associated with their account.", LogCat.Warning, UserObject.Username);
                }
                else
                {
                    // The list is created empty before the cache check so the cached branch can
                    // append to it. The refresh branch replaces it with the list that the refresh
                    // returns.
                    entraComputers = new List<EntraDeviceItem>();

                    // A cache younger than the configured period is reused. Entries are then read
                    // with that same configured period.
                    if (ForceRefresh == false && EntraSelfServiceCache.Exists(UserObject.UserID, zentenix.lapsui.configuration.GlobalEntraSettings.SelfServiceCachePeriodInMins) == true)
                    {
                        // Cached rows are mapped field by field onto EntraDeviceItem, carrying the
                        // unique ID, device ID, display name and tenant ID.
                        foreach (EntraSelfServiceCache item in EntraSelfServiceCache.Get(UserObject.UserID, zentenix.lapsui.configuration.GlobalEntraSettings.SelfServiceCachePeriodInMins))
                        {
                            entraComputers.Add(new EntraDeviceItem()
                            {
                                ID = item.UniqueID,
                                DeviceId = item.DeviceID,
                                DisplayName = item.DisplayName,
                                TenantId = item.TenantID
                            });
                        }
                    }
                    else
                    {
                        // A refresh identifies the user by ObjectID when it is non-blank, and by
                        // e-mail address otherwise. Both calls pass the user's settings and the
                        // Windows-only device option.
                        if (String.IsNullOrWhiteSpace(UserObject.ObjectID))
                        {
                            entraComputers = EntraDeviceCacheManager.RefreshSelfServiceCache(UserObject.UserID,
                                                                                             UserObject.Email,
                                                                                             UserObject.Settings,
                                                                                             configuration.GlobalEntraSettings.OnlyShowWindowsDevices);
                        }
                        else
                        {
                            entraComputers = EntraDeviceCacheManager.RefreshSelfServiceCache(UserObject.UserID,
                                                                                             UserObject.ObjectID,
                                                                                             UserObject.Settings,
                                                                                             configuration.GlobalEntraSettings.OnlyShowWindowsDevices);
                        }
                    }
                }
            }
            #endregion

            // The alert is shown only when every source is null or empty. Any single non-empty
            // source is enough to render the sections instead.
            if ((computers == null || computers.Count == 0) && (activeDirectoryComputers == null || activeDirectoryComputers.Count == 0) && (entraComputers == null || entraComputers.Count == 0))
            {
                using (Alert alert = new Alert(Builder.HTMLContent, BootstrapColour.Primary, BootstrapColour.White))
                {
                    alert.Append(Builder.GetLanguageString("selfServiceList_NoComputers"));
                }

                return;
            }

            using (Div outer = new Div(Builder.HTMLContent))
            {
                #region Self-service
                // Each section is written only when its list has entries, so no header or rule
                // appears for an empty source.
                if (computers != null && computers.Count > 0)
                {
                    using (HeaderText header = new HeaderText(Builder.HTMLContent, 1))
                    {
                        header.Append("<i class=\"la la-bolt text-primary\"></i> " + Builder.GetLanguageString("selfServiceList_Title"));
                    }

                    Builder.HTMLContent.Append("<hr>");

                    foreach (SelfService computer in computers)
                    {
                        // A ComputerPostInfo entry is registered for the session user per record,
                        // keyed by container distinguished name and computer GUID. The button
                        // takes its hostname, GUID and container from that entry.
                        ComputerPostInfo computerInfo = ComputerPostInfoCache.New(Builder.Session.UserID, null);
                        computerInfo.Hostname = computer.Hostname;
                        computerInfo.ContainerIdentifier = computer.ContainerDistinguishedName;
                        computerInfo.ComputerGUID = computer.GUID;
                        computerInfo.Mode = ComputerPostInfo.RequestFlags.ContainerDN_ComputerGUID;

                        using (Div computerOuter = new Div(Builder.HTMLContent, new ComponentAttributes(null, null, "self-service-computer box-shadow-soft")))
                        {
                            using (Div titleDiv = new Div(Builder.HTMLContent))
                            {
                                using (HeaderText computerHeader = new HeaderText(Builder.HTMLContent, 4))
                                {
                                    computerHeader.AppendFormat("<i class=\"la la-desktop text-primary\"></i> {0}", computer.Hostname.HTMLEncode());
                                }
                                // When a record has an expiry, a small note shows it formatted
                                // through ConfigHelpers. Records without one show only the
                                // hostname.
                                if (computer.Expiry != null)
                                {
                                    using (SmallNote expiry = new SmallNote(Builder.HTMLContent))
                                    {
                                        expiry.AppendFormat("{0}: {1}", Builder.GetLanguageString("selfServiceList_ExpiresAt"), ConfigHelpers.ToFormattedDateTime(computer.Expiry.Value, true));
                                    }
                                }
                            }
                            using (Div buttonDiv = new Div(Builder.HTMLContent, new ComponentAttributes(null, null, "text-right")))
                            {
                                using (ComputerAnchor viewPassword = new ComputerAnchor(Builder.HTMLContent, null))
                                {
                                    viewPassword.Hostname = computerInfo.Hostname;
                                    viewPassword.ComputerGUID = computerInfo.ComputerGUID;
                                    viewPassword.ContainerIdentifier = computerInfo.ContainerIdentifier;
                                    // A record whose container distinguished name equals the
                                    // placeholder string gets the PostedGUID_FromTenantID mode
                                    // instead of ContainerDN_ComputerGUID. Both branches add the
                                    // SelfServiceList flag.
                                    if (computer.ContainerDistinguishedName == "entra-self-service-device-placeholder-record")
                                    {
                                        viewPassword.Mode = ComputerPostInfo.RequestFlags.PostedGUID_FromTenantID | ComputerPostInfo.RequestFlags.SelfServiceList;
                                    }
                                    else
                                    {
                                        viewPassword.Mode = ComputerPostInfo.RequestFlags.ContainerDN_ComputerGUID | ComputerPostInfo.RequestFlags.SelfServiceList;
                                    }

                                    viewPassword.Icon = LineAwesomeIcon.Key;
                                    viewPassword.Attributes.AddClass("btn btn-primary");
                                    viewPassword.Append(Builder.GetLanguageString("button_ViewPassword"));
                                }
                            }
                        }
                    }
                }
                #endregion

                #region Managed-By Active Directory
                if (activeDirectoryComputers != null && activeDirectoryComputers.Count > 0)
                {
                    using (HeaderText header = new HeaderText(Builder.HTMLContent, 1, new ComponentAttributes(null, null, "mt-4")))
                    {
                        header.Append("<i class=\"la la-bolt text-primary\"></i> " + Builder.GetLanguageString("selfServiceList_ManagedTitle"));
                    }

                    Builder.HTMLContent.Append("<hr>");

                    foreach (activedirectory.Computers.DomainComputer computer in activeDirectoryComputers)
                    {
                        using (Div computerOuter = new Div(Builder.HTMLContent, new ComponentAttributes(null, null, "self-service-computer box-shadow-soft")))
                        {
                            using (HeaderText computerHeader = new HeaderText(Builder.HTMLContent, 4))
                            {
                                computerHeader.AppendFormat("<i class=\"la la-desktop text-primary\"></i> {0}", computer.Name.HTMLEncode());
                            }
                            using (Div buttonDiv = new Div(Builder.HTMLContent, new ComponentAttributes(null, null, "text-right")))
                            {
                                using (ComputerAnchor viewPassword = new ComputerAnchor(Builder.HTMLContent, null))
                                {
                                    // Managed computers get no ComputerPostInfo entry here. The
                                    // button is filled straight from the directory object, keyed
                                    // by its container GUID, and its mode also carries
                                    // PrefetchedPassword.
                                    viewPassword.Hostname = computer.Name;
                                    viewPassword.ContainerIdentifier = computer.Container.GUID;
                                    viewPassword.ComputerGUID = computer.GUID;
                                    viewPassword.Mode = ComputerPostInfo.RequestFlags.ContainerGUID_ComputerGUID | ComputerPostInfo.RequestFlags.SelfServiceList | ComputerPostInfo.RequestFlags.PrefetchedPassword;

                                    viewPassword.Icon = LineAwesomeIcon.Key;
                                    viewPassword.Attributes.AddClass("btn btn-primary");
                                    viewPassword.Append(Builder.GetLanguageString("button_ViewPassword"));
                                }
                            }
                        }
                    }
                }
                #endregion

                #region Entra
                if (entraComputers != null && entraComputers.Count > 0)
                {
                    using (HeaderText header = new HeaderText(Builder.HTMLContent, 1, new ComponentAttributes(null, null, "mt-4")))
                    {
                        header.Append("<i class=\"la la-bolt text-primary\"></i> " + Builder.GetLanguageString("selfServiceList_EntraTitle"));
                    }

                    Builder.HTMLContent.Append("<hr>");

                    foreach (EntraDeviceItem computer in entraComputers)
                    {
                        ComputerPostInfo computerInfo = ComputerPostInfoCache.New(Builder.Session.UserID, null);
                        computerInfo.Hostname = computer.DisplayName;
                        // Entra devices have no directory container, so the fixed
                        // SELF_SERVICE_ENTRA_OWNED_ID is used as the container identifier, and the
                        // tenant ID is recorded on the entry.
                        computerInfo.ContainerIdentifier = SELF_SERVICE_ENTRA_OWNED_ID;
                        computerInfo.ComputerGUID = computer.ID;
                        computerInfo.TenantID = computer.TenantId;

                        computerInfo.Mode = ComputerPostInfo.RequestFlags.PostedGUID_FromTenantID | ComputerPostInfo.RequestFlags.SelfServiceList | ComputerPostInfo.RequestFlags.PrefetchedPassword;
                        // The device ID replaces the default ID only when configuration enables it
                        // and the device ID is non-blank. For example, a device with a blank
                        // DeviceId keeps its ID even with the option on.
                        if (zentenix.lapsui.configuration.GlobalEntraSettings.UseDeviceIdForLocalCreds == true && (String.IsNullOrWhiteSpace(computer.DeviceId) == false))
                        {
                            computerInfo.ComputerGUID = computer.DeviceId;
                        }

                        using (Div computerOuter = new Div(Builder.HTMLContent, new ComponentAttributes(null, null, "self-service-computer box-shadow-soft")))
                        {
                            using (HeaderText computerHeader = new HeaderText(Builder.HTMLContent, 4))
                            {
                                computerHeader.AppendFormat("<i class=\"la la-desktop text-primary\"></i> {0}", computer.DisplayName.HTMLEncode());
                            }
                            using (Div buttonDiv = new Div(Builder.HTMLContent, new ComponentAttributes(null, null, "text-right")))
                            {
                                using (ComputerAnchor viewPassword = new ComputerAnchor(Builder.HTMLContent, null))
                                {
                                    // The button copies hostname, GUID, container identifier and
                                    // mode from the entry built above, so the device-ID choice
                                    // carries through to the link.
                                    viewPassword.Hostname = computerInfo.Hostname;
                                    viewPassword.ComputerGUID = computerInfo.ComputerGUID;
                                    viewPassword.ContainerIdentifier = computerInfo.ContainerIdentifier;
                                    viewPassword.Mode = computerInfo.Mode;

                                    viewPassword.Icon = LineAwesomeIcon.Key;
                                    viewPassword.Attributes.AddClass("btn btn-primary");
                                    viewPassword.Append(Builder.GetLanguageString("button_ViewPassword"));
                                }
                            }
                        }
                    }
                }
                #endregion
            }
        }
        #endregion
    }
}
