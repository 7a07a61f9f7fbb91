/*
 * Renders the admin-only modal form for creating or editing one Entra tenant record.
 * ProcessPostAuthInputs reads an optional tid from the request into _tenantId. WriteBody then
 * loads the tenant when that value is positive and hands it, or null for a new or missing tenant,
 * to three section writers in order: identity fields, the certificate-or-secret authentication
 * tabs, and group and proxy settings. Each writer fills its inputs from the stored record, or from
 * fixed defaults when the tenant is null. The class only writes markup and saves nothing itself.
 */
using zentenix.http;
using zentenix.http.Components;
using zentenix.http.Components.Bootstrap;
using zentenix.http.Components.Bootstrap.Tabs;
using zentenix.http.Components.Forms;
using zentenix.http.Components.Icons;
using ScrollContainer = zentenix.http.Components.Layout.ScrollContainer;
using zentenix.http.Components.Table;
using DynamicBootstrapWindow = zentenix.http.DResource.DynamicBootstrapWindow;
using zentenix.http.Request;
using zentenix.lapsui.db.LAPSDB.Entra;
using zentenix.log;
using zentenix.resourcemanager;
using zentenix.system.Security;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using ScrollConfig = zentenix.http.Components.Layout.ScrollContainer.ScrollConfig;


namespace zentenix.lapsui.service.Ajax.Settings.EntraSettings
{
    /// <summary>
    /// The attribute binds this window to its HTML template resource, which supplies the
    /// surrounding modal markup.
    /// </summary>
    [DResourceAttr("entra-config-tenant-config-modal.html")]
    internal class TenantConfiguration : DynamicBootstrapWindowEx
    {
        #region Member Variables
        /// <summary>
        /// The TenantId. -1 = new tenant, 0 = not found
        /// </summary>
        private long _tenantId = -1;

        #endregion

        #region Construction
        /// <summary>
        /// Passes the modal's element ID to the base window; the second argument is true here and
        /// false in the delete dialog.
        /// </summary>
        public TenantConfiguration() : base("modal-entra-tenant-conf", true)
        {

        }

        public override void Initialize()
        {
            // Set up the Dynamic Bootstrap Window...
            base.Initialize();
            // Like every visible string in this form, the title is looked up by language resource
            // key rather than written as literal text.
            base.Title = Builder.GetLanguageString("entraConfig_TenantConfig_Title");
        }

        protected override void SetupForm()
        {
            base.SetupForm();
            // The form ID is assigned after the base setup has run, so it replaces any ID the base
            // gave the form.
            FormAttributes.ID = "frm-entra-conf-tenant";
        }

        public override bool Authorized()
        {
            // Access needs both the base check and the Administrator bit in the user's settings
            // flags. The mask-and-compare test passes only when that bit is set, whatever other
            // bits are present.
            if (!base.Authorized())
                return false;

            // Admin only!
            if ((UserObject.Settings & LAPSDB.ActiveDirectory.User.UserSetting.Administrator) != LAPSDB.ActiveDirectory.User.UserSetting.Administrator)
                return false;

            return true;
        }

        public override void ProcessPostAuthInputs()
        {
            base.ProcessPostAuthInputs();

            // When no tid key is posted, _tenantId keeps its initial -1 and the form opens in
            // new-tenant mode.
            if (Builder.RequestData.ContainsKey("tid"))
            {
                // -1 is passed as the default value, which matches the new-tenant meaning of
                // _tenantId.
                _tenantId = Builder.RequestData.GetInt64("tid", -1, PostDataType.Internal);
            }
        }

        protected override void InitButtons()
        {
            base.InitButtons();

            // The primary submit slot gets a green save button. The cancel button comes from the
            // base, and only its text is changed here.
            var btn = new Button
            {
                Type = Button.ButtonType.SUBMIT,
                Text = Builder.GetLanguageString("button_SaveChanges"),
                Style = Button.ButtonStyle.SUCCESS,
                Icon = LineAwesomeIcon.SaveSolid
            };
            SetButton(ButtonSlot.SubmitPrimary, btn);

            Buttons[ButtonSlot.Cancel].Text = Builder.GetLanguageString("action_Cancel");
        }

        #endregion

        /// <summary>
        /// Writes four required text inputs: display name, Graph endpoint, tenant ID and client ID.
        /// Each input uses one string for both of its attributes, and that string is the key the
        /// posted form carries. With a tenant, each input shows the stored value. With null, the
        /// display name and Graph endpoint get fixed defaults and the two ID fields are left blank.
        /// </summary>
        private void sectionGeneral(EntraTenant tenant)
        {
            // Set up the top page content....
            using (var gDisplayName = new FormGroup(Builder.HTMLContent))
            {
                // The label's target string matches the ID of the input written next, which pairs
                // the label with its field.
                using (var lDisplayName = new Label(Builder.HTMLContent, "conf-tenant-display-name"))
                {
                    lDisplayName.Required();
                    lDisplayName.Append(Builder.GetLanguageString("entraConfig_TenantConfig_DisplayName"));
                }
                using (var iDisplayName = new Input(Builder.HTMLContent, Input.InputType.TEXT, new ComponentAttributes("conf-tenant-display-name", "conf-tenant-display-name")))
                {
                    iDisplayName.Required();

                    if (tenant != null)
                    {
                        iDisplayName.Value = tenant.DisplayName;
                    }
                    else
                    {
                        // A new tenant starts with a generic display name, which the admin can
                        // replace.
                        iDisplayName.Value = "Microsoft Entra";
                    }
                }
            }
            using (var gGraphEndpoint = new FormGroup(Builder.HTMLContent))
            {
                using (var lGraphEndpoint = new Label(Builder.HTMLContent, "conf-tenant-graph-endpoint"))
                {
                    lGraphEndpoint.Required();
                    lGraphEndpoint.Append(Builder.GetLanguageString("entraConfig_TenantConfig_GraphEndpoint"));
                }
                using (var iGraphEndpoint = new Input(Builder.HTMLContent, Input.InputType.TEXT, new ComponentAttributes("conf-tenant-graph-endpoint", "conf-tenant-graph-endpoint")))
                {
                    iGraphEndpoint.Required();

                    if (tenant != null)
                    {
                        iGraphEndpoint.Value = tenant.EntraGraphUri;
                    }
                    else
                    {
                        // New tenants default to the Graph resource's .default scope, the form
                        // used in app-only client-credential token requests.
                        iGraphEndpoint.Value = "https://graph.microsoft.com/.default";
                    }
                }
            }
            using (var gTenantId = new FormGroup(Builder.HTMLContent))
            {
                using (var lTenantId = new Label(Builder.HTMLContent, "conf-tenant-id"))
                {
                    lTenantId.Required();
                    lTenantId.Append(Builder.GetLanguageString("entraConfig_TenantConfig_TenantID"));
                }
                using (var iTenantId = new Input(Builder.HTMLContent, Input.InputType.TEXT, new ComponentAttributes("conf-tenant-id", "conf-tenant-id")))
                {
                    iTenantId.Required();

                    // Tenant and client IDs have no default. For a new tenant they start empty,
                    // and the Required mark makes the admin enter them.
                    if (tenant != null)
                    {
                        iTenantId.Value = tenant.TenantID;
                    }
                }
            }
            using (var gClientId = new FormGroup(Builder.HTMLContent))
            {
                using (var lClientId = new Label(Builder.HTMLContent, "conf-tenant-client-id"))
                {
                    lClientId.Required();
                    lClientId.Append(Builder.GetLanguageString("entraConfig_TenantConfig_ClientID"));
                }
                using (var iClientId = new Input(Builder.HTMLContent, Input.InputType.TEXT, new ComponentAttributes("conf-tenant-client-id", "conf-tenant-client-id")))
                {
                    iClientId.Required();

                    if (tenant != null)
                    {
                        iClientId.Value = tenant.ClientID;
                    }
                }
            }
        }

        /// <summary>
        /// Writes two tabs, one for certificate authentication and one for client-secret
        /// authentication, plus their panes. The certificate pane lists certificates from the local
        /// machine's trusted root and personal stores as radio rows. The secret pane shows a masked
        /// form of any stored secret.
        /// </summary>
        private void sectionAuthentication(EntraTenant tenant)
        {
            // Set up the tabs for authentication. Do we use certificate authentication or client secret authentication. Remember which tab is active, the default is certificate authentication.
            int nActiveTab = 0;
            // The certificate tab (0) wins whenever a thumbprint is stored, even if a secret is
            // stored too. The secret tab (1) is chosen only when there is a secret and no
            // thumbprint. A tenant with neither, or no tenant at all, stays on 0.
            if (tenant != null)
            {
                if (!string.IsNullOrWhiteSpace(tenant.CertificateThumbprint))
                {
                    nActiveTab = 0;
                }
                else if (!string.IsNullOrWhiteSpace(tenant.SecretValue))
                {
                    nActiveTab = 1;
                }
            }

            // Tab headers and panes are written separately. Each pane ID must match its tab's
            // target string, and both use the same nActiveTab test, so exactly one tab and its
            // pane start active.
            using (var ctl = new TabControl(Builder.HTMLContent))
            {
                ctl.AddPreLoadedTab(Builder.GetLanguageString("entraConfig_TenantConfig_Certificate"), "tab-certificate", LineAwesomeIcon.UserShieldSolid, nActiveTab == 0);
                ctl.AddPreLoadedTab(Builder.GetLanguageString("entraConfig_TenantConfig_Secret"), "tab-secret", LineAwesomeIcon.UserLockSolid, nActiveTab == 1);
            }

            using (var tabContent = new TabContent(Builder.HTMLContent, new ComponentAttributes(null, null, "box-shadow mb-1")))
            {
                using (var tabCert = tabContent.AddPane("tab-certificate", nActiveTab == 0))
                {
                    // Get the certificates in the local machine trusted root and personal stores....
                    var certStores = new Dictionary<StoreName, List<X509Certificate2>>();
                    // Both stores are read with the same pair of true arguments, and each result
                    // is copied into a list keyed by its store name.
                    try
                    {
                        certStores.Add(StoreName.Root, PublicKeyInfrastructure.GetAllCertificatesFromStore(StoreName.Root, true, true).ToList());
                        certStores.Add(StoreName.My, PublicKeyInfrastructure.GetAllCertificatesFromStore(StoreName.My, true, true).ToList());
                    }
                    catch (Exception exCert)
                    {
                        // A failure while reading either store is written to the log with its
                        // exception.
                        Log.WriteException("Exception getting certificates from local machine store.", exCert);
                    }

                    // Is the local machine certificate store empty?
                    if (certStores[StoreName.Root].Count == 0 && certStores[StoreName.My].Count == 0)
                    {
                        // There are no certificates to choose from in the local machine store...
                        using (var hdr = new HeaderText(Builder.HTMLContent, 2))
                        {
                            hdr.Append(Builder.GetLanguageString("entraConfig_TenantConfig_NoCerts"));
                        }
                        using (var pNoCert = new Paragraph(Builder.HTMLContent))
                        {
                            pNoCert.Append(Builder.GetLanguageString("entraConfig_TenantConfig_NoCerts_Desc"));
                        }
                    }
                    else
                    {
                        // Responsive layout and vertical scrolling are set before Initialise is
                        // called. Headers and rows are added only after it.
                        using (var tCerts = new Table(Builder.HTMLContent, new ComponentAttributes(null, null, "certificate-table")))
                        {
                            tCerts.Responsive = true;
                            tCerts.ScrollConfig = ScrollConfig.VERTICAL;
                            tCerts.Initialise();

                            // The first header is a non-breaking space, which leaves the radio
                            // column with an empty title. The other headers are thumbprint, expiry
                            // and store.
                            tCerts.AddHeader(null, new string[] { "&nbsp;", Builder.GetLanguageString("entraConfig_TenantConfig_Certs_Thumbprint"), Builder.GetLanguageString("entraConfig_TenantConfig_Certs_Expiry"), Builder.GetLanguageString("entraConfig_TenantConfig_Certs_Store") });

                            string storeTrustedRoot = Builder.GetLanguageString("entraConfig_TenantConfig_Certs_Store_TrustedRoot");
                            string storeMy = Builder.GetLanguageString("entraConfig_TenantConfig_Certs_Store_My");

                            // Every row's radio shares the name conf-tenant-cert, so the browser
                            // allows one choice and posts one value. This NONE row is checked for
                            // a new tenant or for one with no stored thumbprint.
                            using (var rNone = tCerts.AddRow())
                            {
                                rNone.AddRadio("conf-tenant-cert", "NONE", null, tenant == null || string.IsNullOrWhiteSpace(tenant.CertificateThumbprint), false, true);
                                rNone.AddCell($"<i>{Builder.GetLanguageString("label_None")}</i>", new ComponentAttributes(null, null, "thumbprint"));
                                rNone.AddCell($"<i>{Builder.GetLanguageString("label_NotApplicable")}</i>");
                                rNone.AddCell($"<i>{Builder.GetLanguageString("label_NotApplicable")}</i>");
                            }
                            foreach (var c in certStores[StoreName.Root])
                            {
                                // Null entries in the store list are skipped and produce no row.
                                if (c == null)
                                {
                                    continue;
                                }

                                using (var r = tCerts.AddRow())
                                {
                                    // The radio value joins the thumbprint and a store tag with a
                                    // pipe, so a thumbprint AB12 from this store posts as
                                    // AB12|ROOT and the chosen store travels with it. The row is
                                    // pre-checked when its thumbprint equals the stored one,
                                    // compared without regard to case.
                                    r.AddRadio("conf-tenant-cert", $"{c.Thumbprint}|ROOT", null, tenant != null && string.Equals(c.Thumbprint, tenant.CertificateThumbprint, StringComparison.OrdinalIgnoreCase), false, true);
                                    r.AddCell(c.Thumbprint, new ComponentAttributes(null, null, "thumbprint") { Title = c.Thumbprint });
                                    // The expiry column shows the certificate's NotAfter date.
                                    r.AddCell(c.NotAfter.ToFormattedDateTime(true));
                                    r.AddCell(storeTrustedRoot);
                                }
                            }
                            // Personal-store certificates are listed after the trusted root ones,
                            // in the same row format but with the MY tag, so AB12 from here posts
                            // as AB12|MY.
                            foreach (var c in certStores[StoreName.My])
                            {
                                if (c == null)
                                {
                                    continue;
                                }

                                using (var r = tCerts.AddRow())
                                {
                                    r.AddRadio("conf-tenant-cert", $"{c.Thumbprint}|MY", null, tenant != null && string.Equals(c.Thumbprint, tenant.CertificateThumbprint, StringComparison.OrdinalIgnoreCase), false, true);
                                    r.AddCell(c.Thumbprint, new ComponentAttributes(null, null, "thumbprint") { Title = c.Thumbprint });
                                    r.AddCell(c.NotAfter.ToFormattedDateTime(true));
                                    r.AddCell(storeMy);
                                }
                            }
                        }
                    }
                }
                using (var tabSecret = tabContent.AddPane("tab-secret", nActiveTab == 1))
                {
                    using (var gSecret = new FormGroup(Builder.HTMLContent))
                    {
                        using (var lSecret = new Label(Builder.HTMLContent, "conf-tenant-secret"))
                        {
                            lSecret.Required();
                            lSecret.Append(Builder.GetLanguageString("entraConfig_TenantConfig_SecretValue"));
                        }
                        // The stored secret is never written out in full. An existing secret shows
                        // only its first three characters followed by a fixed run of asterisks,
                        // and with no secret the field starts empty.
                        using (var iSecret = new Input(Builder.HTMLContent, Input.InputType.TEXT, new ComponentAttributes("conf-tenant-secret", "conf-tenant-secret")))
                        {
                            if (tenant != null && !string.IsNullOrWhiteSpace(tenant.SecretValue))
                            {
                                iSecret.Value = $"{tenant.SecretValue.Substring(0, 3)}*******************";
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes two flag checkboxes, the group refresh interval, page size and filter fields, and
        /// then a collapsible proxy section. Each field takes its value from the tenant, or from a
        /// default when the tenant is null.
        /// </summary>
        private void sectionSettings(EntraTenant tenant)
        {
            using (var chkGroups = new Checkbox(Builder.HTMLContent, new ComponentAttributes("conf-tenant-dis-groups", "conf-tenant-dis-groups")))
            {
                chkGroups.Label = Builder.GetLanguageString("entraConfig_TenantConfig_DisableGroups");
                chkGroups.Subtitle = Builder.GetLanguageString("entraConfig_TenantConfig_DisableGroups_Desc");
                // Flags are tested by mask-and-compare, so the box is ticked only when the
                // DisableNewGroupsByDefault bit is set in Settings, whatever other bits are set.
                if (tenant != null && (tenant.Settings & EntraTenant.TenantFlags.DisableNewGroupsByDefault) == EntraTenant.TenantFlags.DisableNewGroupsByDefault)
                {
                    chkGroups.Checked = true;
                }
            }
            using (var chkCache = new Checkbox(Builder.HTMLContent, new ComponentAttributes("conf-tenant-cache", "conf-tenant-cache")))
            {
                // The device cache box is rendered disabled. It still shows whether the
                // EnableDeviceCache bit is set for this tenant.
                chkCache.Disabled = true;
                chkCache.Label = Builder.GetLanguageString("entraConfig_TenantConfig_EnableDeviceCache");
                chkCache.Subtitle = Builder.GetLanguageString("entraConfig_TenantConfig_EnableDeviceCache_Desc");
                if (tenant != null && (tenant.Settings & EntraTenant.TenantFlags.EnableDeviceCache) == EntraTenant.TenantFlags.EnableDeviceCache)
                {
                    chkCache.Checked = true;
                }
            }
            using (var gRefreshInt = new FormGroup(Builder.HTMLContent))
            {
                using (var lRefreshInt = new Label(Builder.HTMLContent, "conf-tenant-group-refresh"))
                {
                    lRefreshInt.Required();
                    lRefreshInt.Append(Builder.GetLanguageString("entraConfig_TenantConfig_GroupRefresh"));
                }
                // The number input holds the refresh interval in minutes. A new tenant starts at
                // 240, that is, four hours.
                using (var iRefreshInt = new Input(Builder.HTMLContent, Input.InputType.NUMBER, new ComponentAttributes("conf-tenant-group-refresh", "conf-tenant-group-refresh")))
                {
                    iRefreshInt.Required();

                    if (tenant != null)
                    {
                        iRefreshInt.Value = tenant.GroupRefreshIntervalMins.ToString();
                    }
                    else
                    {
                        iRefreshInt.Value = (240).ToString();
                    }
                }
            }
            using (var gPageSize = new FormGroup(Builder.HTMLContent))
            {
                using (var lPageSize = new Label(Builder.HTMLContent, "conf-tenant-group-page-size"))
                {
                    lPageSize.Required();
                    lPageSize.Append(Builder.GetLanguageString("entraConfig_TenantConfig_GroupPageSize"));
                }
                using (var iPageSize = new Input(Builder.HTMLContent, Input.InputType.NUMBER, new ComponentAttributes("conf-tenant-group-page-size", "conf-tenant-group-page-size")))
                {
                    iPageSize.Required();

                    if (tenant != null)
                    {
                        iPageSize.Value = tenant.GroupPageSize.ToString();
                    }
                    else
                    {
                        // A new tenant starts with a group page size of 20. The small note written
                        // below the input explains the setting.
                        iPageSize.Value = (20).ToString();
                    }
                }
                using (var sPageSize = new SmallNote(Builder.HTMLContent))
                {
                    sPageSize.Append(Builder.GetLanguageString("entraConfig_TenantConfig_GroupPageSize_Desc"));
                }
            }
            using (var gFilter = new FormGroup(Builder.HTMLContent))
            {
                using (var lFilter = new Label(Builder.HTMLContent, "conf-tenant-group-filter"))
                {
                    lFilter.Required();
                    lFilter.Append(Builder.GetLanguageString("entraConfig_TenantConfig_GroupFilter"));
                }
                using (var iFilter = new Input(Builder.HTMLContent, Input.InputType.TEXT, new ComponentAttributes("conf-tenant-group-filter", "conf-tenant-group-filter")))
                {
                    // The filter input is not marked Required. The null-coalescing step turns a
                    // stored null filter into an empty field value.
                    if (tenant != null)
                    {
                        iFilter.Value = tenant.GroupFilter ?? "";
                    }
                    else
                    {
                        iFilter.Value = "";
                    }
                }
                using (var sFilter = new SmallNote(Builder.HTMLContent))
                {
                    sFilter.Append(Builder.GetLanguageString("entraConfig_TenantConfig_GroupFilter_Desc"));
                }
            }
            // Proxy settings sit inside a collapsed panel drawn as a full-width subtle button, so
            // the proxy fields stay hidden until the panel is expanded.
            using (var colProxy = new Collapse(Builder.HTMLContent, LineAwesomeIcon.EthernetSolid, Builder.GetLanguageString("entraConfig_TenantConfig_ProxySettings")))
            {
                colProxy.ButtonBlock = true;
                colProxy.ButtonStyle = Button.ButtonStyle.SUBTLE;
                // The two hidden inputs written next carry no name attribute. By HTML form rules
                // they add nothing to the posted data.
                colProxy.Initialise();

                // Firefox "fix"...
                Builder.HTMLContent.Append("<input type=\"text\" class=\"d-none\"><input type=\"password\" class=\"d-none\">");

                using (var gProxyUri = new FormGroup(Builder.HTMLContent))
                {
                    using (var lProxyUri = new Label(Builder.HTMLContent, "conf-tenant-proxy-uri"))
                    {
                        lProxyUri.Append(Builder.GetLanguageString("entraConfig_TenantConfig_ProxyAddress"));
                    }
                    using (var iProxyUri = new Input(Builder.HTMLContent, Input.InputType.TEXT, new ComponentAttributes("conf-tenant-proxy-uri", "conf-tenant-proxy-uri")))
                    {
                        // The placeholder is only a greyed hint. The field's real value comes from
                        // the tenant, or is empty for a new one.
                        iProxyUri.Placeholder = "e.g. https://192.168.0.1:8080 or https://proxy.contoso.com:8080";
                        if (tenant != null)
                        {
                            // Unlike the username below, the proxy address is assigned without a
                            // null-coalescing step.
                            iProxyUri.Value = tenant.WebProxyAddress;
                        }
                        else
                        {
                            iProxyUri.Value = "";
                        }
                    }
                }
                using (var gProxyUser = new FormGroup(Builder.HTMLContent))
                {
                    using (var lProxyUser = new Label(Builder.HTMLContent, "conf-tenant-proxy-pxun"))
                    {
                        lProxyUser.Append(Builder.GetLanguageString("label_Username"));
                    }
                    using (var iProxyUser = new Input(Builder.HTMLContent, Input.InputType.TEXT, new ComponentAttributes("conf-tenant-proxy-pxun", "conf-tenant-proxy-pxun")))
                    {
                        iProxyUser.Autocomplete = AutoCompleteValues.Username;
                        if (tenant != null)
                        {
                            iProxyUser.Value = tenant.ProxyUsername ?? "";
                        }
                        else
                        {
                            iProxyUser.Value = "";
                        }
                    }
                }
                using (var gProxyPass = new FormGroup(Builder.HTMLContent))
                {
                    using (var lProxyPass = new Label(Builder.HTMLContent, "conf-tenant-proxy-pxpw"))
                    {
                        lProxyPass.Append(Builder.GetLanguageString("label_Password"));
                    }
                    // The password input is written after the username field and before the panel
                    // closes, so the three proxy fields stay together inside the collapse.
                    using (var iProxyPass = new Input(Builder.HTMLContent, Input.InputType.PASSWORD, new ComponentAttributes("conf-tenant-proxy-pxpw", "conf-tenant-proxy-pxpw")))
                    {
                        iProxyPass.Autocomplete = AutoCompleteValues.Username;
                        if (tenant != null)
                        {
                            // The stored proxy password is never written into the page. When one
                            // exists, a fixed marker string stands in its place; otherwise the
                            // field is empty.
                            iProxyPass.Value = string.IsNullOrWhiteSpace(tenant.ProxyPassword) ? "" : "==OVERLAPSEntraWebProxyPasswordPlaceholder==";
                        }
                        else
                        {
                            iProxyPass.Value = "";
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only a positive _tenantId triggers a load, so -1 for a new tenant skips straight to
        /// rendering with a null tenant.
        /// </summary>
        protected override void WriteBody()
        {
            // Do we have a tenant ID?
            EntraTenant tenant = null;
            if (_tenantId > 0)
            {
                // Load the tenant...
                tenant = EntraTenant.GetById(_tenantId);
                // When no record is found, _tenantId becomes 0 and the sections render with
                // new-tenant defaults, without a hidden tid.
                if (tenant == null)
                {
                    // Error - tenant not found!
                    _tenantId = 0;
                }
                else
                {
                    // The hidden field posts the loaded record's TID under the tid key that
                    // ProcessPostAuthInputs reads, so an edit sends the record's key back.
                    using (var tid = new Input(Builder.HTMLContent, Input.InputType.HIDDEN, new ComponentAttributes("conf-tenant-tid", "tid")))
                    {
                        tid.Value = tenant.TID.ToString();
                    }
                }
            }


            // The sections are written in this order, so the markup shows general fields first,
            // then authentication, then settings.
            sectionGeneral(tenant);
            sectionAuthentication(tenant);
            sectionSettings(tenant);
        }
    }
}
