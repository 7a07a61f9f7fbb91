/*
 * Saves an identity provider's settings from a URL-encoded form: name, description, display order,
 * auto-update interval, authentication context classes, endpoints and certificates. Only users
 * with the Admin bit are authorized. ProcessPostAuthInputs reads the form into fields and builds
 * the sign-on and logout endpoint lists. Their shape depends on whether a metadata URL is posted:
 * without one, a single manual endpoint of each kind is read from index 0; with one, every indexed
 * row that has an enabled key is read. LoadData finds the provider by ID or creates one. It then
 * either rebuilds the provider's entity descriptor from the form or only resets which metadata
 * endpoints are enabled. Finally it registers a new provider and saves the register, reporting any
 * exception with Result false.
 */
using zentenix.resourcemanager;
using zentenix.lapsui.configuration;
using zentenix.lapsui.configuration.SAMLEntities;
using zentenix.log;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using ITfoxtec.Identity.Saml2.Schemas.Metadata;
using System.Security.Cryptography.X509Certificates;
using zentenix.system;
using zentenix.system.Security;
using zentenix.system.ExtensionMethods;
using zentenix.http;

namespace zentenix.lapsui.service.JSON.Config.SAML
{
    [DResourceAttr("save-saml-idp-changes.json", 2, 1)]
    [DataContract]
    class SaveIdPChanges : DynamicJSONResourceEx
    {
        /// <summary>
        /// One endpoint row from the form. Binding holds a full URN in manual mode and the raw
        /// posted value in metadata mode.
        /// </summary>
        private class SsoData
        {
            public bool Enabled;
            public string Location;
            public string Binding;

            /// <summary>
            /// Checks only that Location and Binding are not blank; a row whose Enabled is false
            /// still passes.
            /// </summary>
            public bool IsValid()
            {
                if(string.IsNullOrWhiteSpace(this.Location) || string.IsNullOrWhiteSpace(this.Binding))
                {
                    return false;
                }
                return true;
            }

            public void Dump()
            {
            }
        }

        private string IdPID;
        private string Name;
        private string Description;
        /// <summary>
        /// Used only when a descriptor is built from scratch, as the configuration's Issuer.
        /// </summary>
        private string IdPEntityID;
        private int DisplayOrder;
        private int AutoUpdateFrequency;
        /// <summary>
        /// Not fetched here; its presence alone chooses how endpoints are read below and which
        /// branch of LoadData runs.
        /// </summary>
        private string MetaDataURL;
        private bool AutoUpdate;
        /// <summary>
        /// Base64-filtered strings that LoadData turns into certificates with PemToX509Certificate.
        /// </summary>
        private string[] Certificates;
        private int AuthnContxCompType;
        private List<string> AuthnContx;
        private List<SsoData> SsoDataList;
        private List<SsoData> SloDataList;

        public override bool Authorized()
        {
            if (!base.Authorized())
            {
                return false;
            }
            if ((((int)this.UserObject.Settings) & (int)LAPSDB.ActiveDirectory.User.UserSetting.Admin) != (int)LAPSDB.ActiveDirectory.User.UserSetting.Admin)
            {
                return false;
            }

            return true;
        }

        public override void ProcessPostAuthInputs()
        {
            base.ProcessPostAuthInputs();

            // Filtered as a GUID; a blank value makes LoadData create a new provider.
            this.IdPID = Builder.RequestData.GetString("idp-id", null, Request.PostDataType.URL, ExtensionMethods.FilterType.Guid, ExtensionMethods.FilterFlags.None);
            this.Name = Builder.RequestData.GetString("idp-name", null, Request.PostDataType.URL, ExtensionMethods.FilterType.Alphanumeric, ExtensionMethods.FilterFlags.AllowWhitespaces);
            this.Description = Builder.RequestData.GetString("idp-desc", null, Request.PostDataType.URL, ExtensionMethods.FilterType.Alphanumeric, ExtensionMethods.FilterFlags.AllowWhitespaces);

            this.AuthnContxCompType = Builder.RequestData.GetInt32("idp-context-type", 0, Request.PostDataType.URL, true);
            this.AuthnContx = Builder.RequestData.GetStringList("idp-context", Request.PostDataType.URL, ExtensionMethods.FilterType.Regex, ExtensionMethods.FilterFlags.AllowPeriods);

            this.IdPEntityID = Builder.RequestData.GetString("idp-entityid", null);
            // Defaults when absent: display order 10, refresh frequency 24 hours.
            this.DisplayOrder = Builder.RequestData.GetInt32("idp-order", 10, Request.PostDataType.URL, true);
            this.MetaDataURL = Builder.RequestData.GetString("idp-metadata");
            this.AutoUpdate = Builder.RequestData.GetBoolean("idp-autoupdate", false, Request.PostDataType.URL);
            this.AutoUpdateFrequency = Builder.RequestData.GetInt32("idp-aufreq", 24, Request.PostDataType.URL, true);

            this.SsoDataList = new List<SsoData>();
            this.SloDataList = new List<SsoData>();

            // Manual mode reads only index 0 of each kind. A binding of 0 becomes the Redirect URN
            // and any other number the POST URN, for example 1 gives POST. The endpoint is always
            // enabled.
            if(string.IsNullOrWhiteSpace(this.MetaDataURL))
            {
                string sso_loc = this.Builder.RequestData.GetString("idp-sso-location-0", null);
                int sso_bind = this.Builder.RequestData.GetInt32("idp-sso-binding-0", 0, Request.PostDataType.URL, true);

                if (!string.IsNullOrWhiteSpace(sso_loc))
                {
                    this.SsoDataList.Add(new SsoData() 
                    { 
                        Location = sso_loc, 
                        Binding = sso_bind == 0 ? "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Redirect" : "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-POST",
                        Enabled = true
                    });
                }

                string slo_loc = this.Builder.RequestData.GetString("idp-slo-location-0", null);
                int slo_bind = this.Builder.RequestData.GetInt32("idp-slo-binding-0", 0, Request.PostDataType.URL, true);

                if (!string.IsNullOrWhiteSpace(slo_loc))
                {
                    this.SloDataList.Add(new SsoData()
                    {
                        Location = slo_loc,
                        Binding = slo_bind == 0 ? "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Redirect" : "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-POST",
                        Enabled = true
                    });
                }
            }
            else
            {
                int ssomaxidx = this.Builder.RequestData.GetMaximumIndexedValue("idp-sso-location-");
                int slomaxidx = this.Builder.RequestData.GetMaximumIndexedValue("idp-slo-location-");
                // Both loops run from 0 through the larger of the two values. For example, if
                // ssomaxidx is 3 and slomaxidx is 1, each loop checks i = 0 to 3.
                int maxidx = ssomaxidx > slomaxidx ? ssomaxidx : slomaxidx;

                for(int i = 0; i < maxidx + 1; i++)
                {
                    // A row is taken whenever its enabled key is present, whatever its value. A
                    // posted false therefore adds the row as a disabled endpoint rather than
                    // dropping it.
                    if(this.Builder.RequestData.ContainsKey(string.Format("idp-sso-enabled-{0}", i)))
                    {
                        SsoData sdata = new SsoData()
                        {
                            Enabled = this.Builder.RequestData.GetBoolean(string.Format("idp-sso-enabled-{0}", i), false, Request.PostDataType.URL),
                            Location = this.Builder.RequestData.GetString(string.Format("idp-sso-location-{0}", i), string.Empty),
                            Binding = this.Builder.RequestData.GetString(string.Format("idp-sso-binding-{0}", i), string.Empty)
                        };
                        // Rows with a blank location or binding are skipped and do not reach the
                        // list.
                        if(!sdata.IsValid())
                        {
                            sdata.Dump();
                            continue;
                        }
                        this.SsoDataList.Add(sdata);
                    }
                }

                for(int i = 0; i < maxidx + 1; i++)
                {
                    if(this.Builder.RequestData.ContainsKey(string.Format("idp-slo-enabled-{0}", i)))
                    {
                        SsoData sdata = new SsoData()
                        {
                            Enabled = this.Builder.RequestData.GetBoolean(string.Format("idp-slo-enabled-{0}", i), false, Request.PostDataType.URL),
                            Location = this.Builder.RequestData.GetString(string.Format("idp-slo-location-{0}", i), string.Empty),
                            Binding = this.Builder.RequestData.GetString(string.Format("idp-slo-binding-{0}", i), string.Empty)
                        };
                        if(!sdata.IsValid())
                        {
                            sdata.Dump();
                            continue;
                        }
                        this.SloDataList.Add(sdata);
                    }
                }
            }

            // Read in both modes, but LoadData uses the certificates only in manual mode.
            this.Certificates = Builder.RequestData.GetArray("idp-cert", Request.PostDataType.URL, ExtensionMethods.FilterType.Base64, ExtensionMethods.FilterFlags.None);
        }

        protected override void LoadData()
        {
            this.Result = false;
            base.Title = this.Builder.GetLanguageString("samlConfig_SaveIdPResult");
            try
            {
                IdentityProvider idp = null;
                if(!string.IsNullOrWhiteSpace(this.IdPID))
                {
                    // Looked up by ID alone, as ReadSAMLMetadata does; the result is checked
                    // against the ID just below.
                    idp = configuration.SAML.GetIdentityProvider(this.IdPID, null, false, true, false);
                    if(idp == null)
                    {
                        Log.Write("IdP with ID " + this.IdPID + " not found. A new configuration will be created.", LogCat.Info);
                    }
                    // The comparison ignores case, so an ID differing only in letter case still
                    // counts as the same provider.
                    if(idp != null && !string.Equals(idp.ID, this.IdPID, StringComparison.InvariantCultureIgnoreCase))
                    {
                        Log.Write("Requested IdP with ID " + this.IdPID + " for modification, but received " + idp.ID + ". Creating a new IdP to avoid modifying the wrong one.", LogCat.Info);
                        idp = null;
                    }
                }

                if(idp == null)
                {
                    idp = new IdentityProvider();
                    // Clearing IdPID marks the provider as new; the register add near the end of
                    // LoadData runs only when IdPID is blank.
                    this.IdPID = null;
                }

                idp.Name = this.Name;
                idp.Description = this.Description;
                idp.DisplayOrder = this.DisplayOrder;
                // The frequency is in hours, as the list control shows it, so the default 24 gives
                // one day. Auto-update off stores a zero span.
                idp.AutoUpdateFrequency = this.AutoUpdate ? new TimeSpan(this.AutoUpdateFrequency, 0, 0) : new TimeSpan(0);

                idp.AuthnContextClassComparisonType = this.AuthnContxCompType;
                idp.AuthnContextClasses = this.AuthnContx;

                // Manual mode: the descriptor's endpoint and certificate data are rebuilt entirely
                // from the form.
                if(string.IsNullOrWhiteSpace(this.MetaDataURL))
                {
                    EntityDescriptor eDescriptor;
                    // An existing descriptor is reused so that its other fields are kept. A new
                    // descriptor takes the posted entity ID as its Issuer.
                    if (idp.EntityDescriptorIsDefined())
                    {
                        eDescriptor = idp.GetEntityDescriptor();
                    }
                    else
                    {
                        eDescriptor = new EntityDescriptor(new ITfoxtec.Identity.Saml2.Saml2Configuration() { Issuer = this.IdPEntityID }, true);
                    }

                    // Replacing IdPSsoDescriptor drops every previously stored endpoint and
                    // certificate, so only what this form carries remains.
                    eDescriptor.IdPSsoDescriptor = new IdPSsoDescriptor();

                    List<SingleSignOnService> ssoServices = new List<SingleSignOnService>();
                    List<SingleLogoutService> sloServices = new List<SingleLogoutService>();

                    // Clearing the enabled set before re-adding makes it match exactly the enabled
                    // rows in this form.
                    idp.DisableAllEndpoints();

                    if(this.SsoDataList.Count > 0)
                    {
                        foreach(SsoData sso in this.SsoDataList)
                        {
                            // "1" or the POST URN, compared ignoring case, selects POST; anything
                            // else, such as "0" or the Redirect URN, selects Redirect. Every row
                            // goes into the metadata, but only enabled rows join the enabled set.
                            string binding = (string.Equals(sso.Binding, "1", StringComparison.InvariantCultureIgnoreCase) || string.Equals(sso.Binding, "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-POST", StringComparison.InvariantCultureIgnoreCase)) ? "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-POST" : "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Redirect";
                            // new Uri throws for a location that is not a valid absolute URI. The
                            // outer catch then reports the error, and nothing is added to or saved
                            // in the register.
                            ssoServices.Add(new SingleSignOnService()
                            {
                                Location = new Uri(sso.Location),
                                Binding = new Uri(binding)
                            });
                            if(sso.Enabled)
                            {
                                idp.AddEnabledEndpoint(sso.Location, binding, true);
                            }
                        }
                    }

                    if(this.SloDataList.Count > 0)
                    {
                        foreach(SsoData slo in this.SloDataList)
                        {
                            string binding = (string.Equals(slo.Binding, "1", StringComparison.InvariantCultureIgnoreCase) || string.Equals(slo.Binding, "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-POST", StringComparison.InvariantCultureIgnoreCase)) ? "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-POST" : "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Redirect";
                            sloServices.Add(new SingleLogoutService()
                            {
                                Location = new Uri(slo.Location),
                                Binding = new Uri(binding)
                            });
                            if(slo.Enabled)
                            {
                                idp.AddEnabledEndpoint(slo.Location, binding, false);
                            }
                        }
                    }

                    eDescriptor.IdPSsoDescriptor.SingleSignOnServices = ssoServices;
                    eDescriptor.IdPSsoDescriptor.SingleLogoutServices = sloServices;
                    // A certificate that fails to parse is logged and skipped, and the others are
                    // still kept. Every posted certificate becomes a signing certificate and is
                    // added to the TrustedPeople store.
                    List<X509Certificate2> certs = new List<X509Certificate2>();
                    if (this.Certificates != null && this.Certificates.Length > 0)
                    {
                        for(int i = 0; i < this.Certificates.Length; i++)
                        {
                            try
                            {
                                X509Certificate2 cert = PublicKeyInfrastructure.PemToX509Certificate(this.Certificates[i]);

                                certs.Add(cert);
                                PublicKeyInfrastructure.AddCertificateToStore(cert, StoreName.TrustedPeople);
                            }
                            catch (Exception ex)
                            {
                                // At most the first 30 characters are logged; Math.Min keeps
                                // Substring in range for shorter strings.
                                log.Log.WriteException("Exception attempting to read public key starting " + this.Certificates[i].Substring(0, Math.Min(30, this.Certificates[i].Length)) + ".", ex);
                            }
                        }
                    }
                    eDescriptor.IdPSsoDescriptor.SigningCertificates = certs;
                    // The descriptor is stored together with its serialized XML.
                    idp.SetEntityDescriptor(eDescriptor, eDescriptor.ToXmlDocument().InnerXml);
                    // A history entry is written only in manual mode, under the posted name.
                    zentenix.lapsui.db.LAPSDB.History.HistoryLog.ModifyConfig(this.Builder.Session.UserID, this.Builder.GetLanguageString("historyLog_Event_Config_SAMLSavedIdP", true), this.Name);
                }
                else
                {
                    // Metadata mode: the endpoints themselves come from the stored metadata, and
                    // only their enabled set is rebuilt. Disabled rows are simply not re-added.
                    idp.DisableAllEndpoints();
                    foreach (SsoData sso in this.SsoDataList)
                    {
                        if(sso.Enabled)
                        {
                            // Here only the exact string "1" selects POST; any other posted value,
                            // including a full URN, selects Redirect.
                            string binding = string.Equals(sso.Binding, "1", StringComparison.Ordinal) ? "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-POST" : "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Redirect";
                            idp.AddEnabledEndpoint(sso.Location, binding, true);
                        }
                    }

                    if (this.SloDataList.Count > 0)
                    {
                        foreach (SsoData slo in this.SloDataList)
                        {
                            if(slo.Enabled)
                            {
                                string binding = string.Equals(slo.Binding, "1", StringComparison.Ordinal) ? "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-POST" : "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Redirect";
                                idp.AddEnabledEndpoint(slo.Location, binding, false);
                            }
                        }
                    }
                }

                // Only new providers are added to the register; a failed add is logged and the
                // save is not run.
                if(string.IsNullOrWhiteSpace(this.IdPID) && !configuration.SAML.AddIdentityProvider(idp, false))
                {
                    Log.Write("Failed to add the IdP to the register.", LogCat.Info);
                    throw new Exception("Failed to add the IdP to the register.");
                }
                // Saved for both new and existing providers; an existing one was changed in place
                // above.
                configuration.SAML.SaveIdentityProviders();


                this.Result = true;
                base.Message = this.Builder.GetLanguageString("samlConfig_SaveIdP_Success", false);
            }
            catch (Exception ex)
            {
                log.Log.WriteException("Exception saving Identity Provider.", ex);
                this.Result = false;
                // The client sees a localized prefix followed by the raw exception message.
                base.Message = this.Builder.GetLanguageString("samlConfig_SaveIdP_Exception", false) + ex.Message;
            }
        }
    }
}
