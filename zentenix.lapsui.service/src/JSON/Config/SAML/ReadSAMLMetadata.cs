/*
 * Fetches an identity provider's SAML metadata from a posted URL, applies it to an existing or
 * newly registered provider, and returns the provider's entity ID, endpoints, certificates and
 * last-update time as JSON. Authorized admits only users whose settings carry the Admin bit.
 * ProcessPostAuthInputs fills the private input fields that LoadData depends on. LoadData has
 * SAMLHandler load the metadata into the provider, then walks the resulting entity descriptor to
 * build the endpoint and certificate arrays. It also adds each certificate to the TrustedPeople
 * store and saves the provider register. Any exception is logged and its message returned with
 * Result left false.
 */
using zentenix.resourcemanager;
using zentenix.lapsui.configuration;
using zentenix.lapsui.configuration.SAMLEntities;
using zentenix.lapsui.service.WebRequestHandler.Login;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using ITfoxtec.Identity.Saml2.Schemas.Metadata;
using System.Security.Cryptography.X509Certificates;
using zentenix.system;
using zentenix.system.Security;
using zentenix.http;

namespace zentenix.lapsui.service.JSON.Config.SAML
{
    /// <summary>
    /// Serialized as the JSON reply, and only members marked DataMember appear in it, so the
    /// private input fields below are never sent back.
    /// </summary>
    [DResourceAttr("read-saml-metadata.json", 2, 1)]
    [DataContract]
    class ReadSAMLMetadata : DynamicJSONResourceEx
    {
        /// <summary>
        /// One sign-on or logout endpoint as shown to the client; Enabled comes from the provider's
        /// stored enabled set, not from the metadata.
        /// </summary>
        [DataContract]
        public class EndpointInfo
        {
            /// <summary>
            /// Taken from one counter shared by the sign-on and logout lists, so logout indexes
            /// continue after the sign-on ones: two sign-on endpoints give the first logout
            /// endpoint Index 2.
            /// </summary>
            [DataMember]
            public int Index { get; set; }

            [DataMember]
            public string Location { get; set; }

            [DataMember]
            public string Binding { get; set; }

            [DataMember]
            public bool Enabled { get; set; }
        }

        /// <summary>
        /// One certificate, identified by its PEM public key; a key listed for both signing and
        /// encryption appears once with both Use flags set.
        /// </summary>
        [DataContract]
        public class CertificateInfo
        {
            [DataMember]
            public string Thumbprint { get; set; }

            [DataMember]
            public string PublicKey { get; set; }

            /// <summary>
            /// The certificate's NotAfter, formatted as text by ConfigHelpers.ToFormattedDateTime.
            /// </summary>
            [DataMember]
            public string Expiry { get; set; }

            [DataMember]
            public CertificateUse Use { get; set; }
        }

        /// <summary>
        /// Bit flags that are ORed together, so a certificate used for both purposes has Use 3
        /// (Encryption 1 | Signing 2).
        /// </summary>
        [Flags]
        public enum CertificateUse
        {
            None = 0,
            Encryption = 1,
            Signing = 2
        }

        /// <summary>
        /// Request inputs set by ProcessPostAuthInputs and read by LoadData; an absent key leaves
        /// the field null.
        /// </summary>
        private string MetaDataURL;
        private string IdPID;
        private string Name;
        private string Description;
       

        [DataMember]
        public string ID
        {
            get; set;
        }
        [DataMember]
        public string EntityID
        {
            get; set;
        }
        [DataMember]
        public EndpointInfo[] SignOnURLs
        {
            get; set;
        }
        [DataMember]
        public EndpointInfo[] LogOutURLs
        {
            get; set;
        }
        [DataMember]
        public CertificateInfo[] Certificates
        {
            get; set;
        }
        [DataMember]
        public string LastUpdated
        {
            get; set;
        }

        public override bool Authorized()
        {
            if (!base.Authorized())
            {
                return false;
            }
            // The AND isolates the Admin bit, so any other settings bits neither grant nor block
            // access.
            if ((((int)this.UserObject.Settings) & (int)LAPSDB.ActiveDirectory.User.UserSetting.Admin) != (int)LAPSDB.ActiveDirectory.User.UserSetting.Admin)
            {
                return false;
            }

            return true;
        }

        public override void ProcessPostAuthInputs()
        {
            base.ProcessPostAuthInputs();

            // All four values come from the JSON body through the Alphanumeric filter, with null
            // as the default.
            this.MetaDataURL = this.Builder.RequestData.GetString("metadataurl", null, Request.PostDataType.JSON, ExtensionMethods.FilterType.Alphanumeric, ExtensionMethods.FilterFlags.None);
            this.IdPID = this.Builder.RequestData.GetString("id", null, Request.PostDataType.JSON, ExtensionMethods.FilterType.Alphanumeric, ExtensionMethods.FilterFlags.None);
            this.Name = this.Builder.RequestData.GetString("name", null, Request.PostDataType.JSON, ExtensionMethods.FilterType.Alphanumeric, ExtensionMethods.FilterFlags.None);
            this.Description = this.Builder.RequestData.GetString("desc", null, Request.PostDataType.JSON, ExtensionMethods.FilterType.Alphanumeric, ExtensionMethods.FilterFlags.None);
        }

        /// <summary>
        /// Merges a certificate into Certificates by comparing PEM text without regard to case. A
        /// match gets the new use ORed in and keeps its first thumbprint and expiry; otherwise a
        /// new entry is appended. The array is rebuilt on every call. For example, a key seen first
        /// as Signing and then as Encryption ends as one entry with Use 3.
        /// </summary>
        private void AddOrUpdateCertificate(string publicKey, string thumbprint, string expiry, CertificateUse use)
        {
            List<CertificateInfo> list = null;
            if(this.Certificates == null)
            {
                list = new List<CertificateInfo>();
            }
            else
            {
                list = this.Certificates.ToList();
            }
            bool updated = false;
            foreach(CertificateInfo inf in list)
            {
                // The loop does not stop at a match, so every entry with that key gets the flag.
                if(string.Equals(publicKey, inf.PublicKey, StringComparison.OrdinalIgnoreCase))
                {
                    inf.Use |= use;
                    updated = true;
                }
            }

            if(!updated)
            {
                list.Add(new CertificateInfo()
                {
                    Thumbprint = thumbprint,
                    PublicKey = publicKey,
                    Expiry = expiry,
                    Use = use
                });
            }

            this.Certificates = list.ToArray();
        }

        protected override void LoadData()
        {
            // Result stays false unless every step through the register save succeeds.
            base.Result = false;
            base.Title = this.Builder.GetLanguageString("samlConfig_MetaDataRetrievalResult");
            // A blank URL ends the request here, before any provider is looked up or created.
            if(string.IsNullOrWhiteSpace(this.MetaDataURL))
            {
                base.Message = this.Builder.GetLanguageString("samlConfig_InvalidMetaDataURL");
                return;
            }

            try
            {
                IdentityProvider idp = null;
                bool newIdP = false;
                if(!string.IsNullOrWhiteSpace(this.IdPID))
                {
                    // Lookup is by ID only; no ID, or an ID that is not found, falls through to
                    // creating a provider.
                    idp = configuration.SAML.GetIdentityProvider(this.IdPID, null, false, true, false);
                }

                if(idp == null)
                {
                    idp = new IdentityProvider();
                    // The add's return value is discarded, so a failed add does not stop the
                    // metadata fetch.
                    _ = configuration.SAML.AddIdentityProvider(idp, false);
                    newIdP = true;
                }

                // Name and description are overwritten only when supplied, so a plain refresh
                // keeps the stored values.
                if(!string.IsNullOrWhiteSpace(this.Name))
                {
                    idp.Name = this.Name;
                }

                if (!string.IsNullOrWhiteSpace(this.Description))
                {
                    idp.Description = this.Description;
                }

                // The descriptor read on the next line is taken from idp after this call has
                // loaded the metadata into it.
                SAMLHandler.RetrieveIdPSAMLMetaData(this.MetaDataURL, idp);

                EntityDescriptor eDescriptor = idp.GetEntityDescriptor();

                this.ID = idp.ID;
                this.EntityID = eDescriptor.EntityId;
                int index = 0;

                List<EndpointInfo> endpoints = new List<EndpointInfo>();

                if(eDescriptor.IdPSsoDescriptor.SingleSignOnServices != null && eDescriptor.IdPSsoDescriptor.SingleSignOnServices.Count() > 0)
                {
                    foreach(SingleSignOnService s in eDescriptor.IdPSsoDescriptor.SingleSignOnServices)
                    {
                        // Only a new provider has every advertised endpoint enabled automatically;
                        // an existing provider keeps its stored choices.
                        if(newIdP)
                        {
                            idp.AddEnabledEndpoint(s.Location, s.Binding, true);
                        }
                        // Any binding other than the Redirect URN is reported as HTTP-POST.
                        endpoints.Add(new EndpointInfo() { Index = index,  Location = s.Location.ToString(), Binding = string.Equals(s.Binding.ToString(), "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Redirect", StringComparison.OrdinalIgnoreCase)?"HTTP-Redirect":"HTTP-POST", Enabled = idp.IsEndpointEnabled(s.Location, s.Binding, true)});
                        index++;
                    }
                }
                // The array is empty, never null, when the metadata lists no sign-on services; the
                // same holds for LogOutURLs.
                this.SignOnURLs = endpoints.ToArray();

                endpoints = new List<EndpointInfo>();
                if (eDescriptor.IdPSsoDescriptor.SingleLogoutServices != null && eDescriptor.IdPSsoDescriptor.SingleLogoutServices.Count() > 0)
                {
                    foreach (SingleLogoutService s in eDescriptor.IdPSsoDescriptor.SingleLogoutServices)
                    {
                        if (newIdP)
                        {
                            idp.AddEnabledEndpoint(s.Location, s.Binding, false);
                        }
                        endpoints.Add(new EndpointInfo() { Index = index, Location = s.Location.ToString(), Binding = string.Equals(s.Binding.ToString(), "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Redirect", StringComparison.OrdinalIgnoreCase) ? "HTTP-Redirect" : "HTTP-POST", Enabled = idp.IsEndpointEnabled(s.Location, s.Binding, false)});
                        index++;
                    }
                }
                this.LogOutURLs = endpoints.ToArray();

                if(eDescriptor.IdPSsoDescriptor.SigningCertificates != null && eDescriptor.IdPSsoDescriptor.SigningCertificates.Count() > 0)
                {
                    foreach(X509Certificate2 cert in eDescriptor.IdPSsoDescriptor.SigningCertificates)
                    {
                        // Each signing certificate is merged into the reply as PEM and also added
                        // to the TrustedPeople store.
                        this.AddOrUpdateCertificate(PublicKeyInfrastructure.X509Certificate2ToPem(cert, false), cert.Thumbprint, ConfigHelpers.ToFormattedDateTime(cert.NotAfter, true), CertificateUse.Signing);
                        PublicKeyInfrastructure.AddCertificateToStore(cert, StoreName.TrustedPeople);
                    }
                }
                if (eDescriptor.IdPSsoDescriptor.EncryptionCertificates != null && eDescriptor.IdPSsoDescriptor.EncryptionCertificates.Count() > 0)
                {
                    foreach (X509Certificate2 cert in eDescriptor.IdPSsoDescriptor.EncryptionCertificates)
                    {
                        this.AddOrUpdateCertificate(PublicKeyInfrastructure.X509Certificate2ToPem(cert, false), cert.Thumbprint, ConfigHelpers.ToFormattedDateTime(cert.NotAfter, true), CertificateUse.Encryption);
                        PublicKeyInfrastructure.AddCertificateToStore(cert, StoreName.TrustedPeople);
                    }
                }
                // Read from idp after the fetch, so it reflects this retrieval.
                this.LastUpdated = ConfigHelpers.ToFormattedDateTime(idp.LastUpdated, true);
                // Persists the register, including a provider created above.
                configuration.SAML.SaveIdentityProviders();

                base.Result = true;
                base.Message = "OK";
            }
            catch(Exception ex)
            {
                log.Log.WriteException("Exception retrieving IdP SAML Metadata.", ex);
                // The raw exception message is returned to the client, while Result stays false.
                base.Message = ex.Message;
            }
        }
    }
}
