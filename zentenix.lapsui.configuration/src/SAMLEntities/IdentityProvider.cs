/*
 * Holds the settings for one SAML identity provider: display settings, the requested
 * authentication context, and the provider's metadata, kept both as a parsed EntityDescriptor and
 * as raw XML. A metadata endpoint counts as usable only when its endpoint hash (location, binding
 * and a login/logout flag) is in a separate enabled set. The Supports and HasAtLeastOne queries
 * combine that set with the metadata. ToXml and FromXml round-trip the whole object through an
 * IdentityProvider XML element made of attributes and child elements, and Dump renders it as
 * indented text lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

using ITfoxtec.Identity.Saml2.Schemas.Metadata;

using zentenix.system.Security;
using zentenix.log;
using System.Xml.XPath;
using ITfoxtec.Identity.Saml2;
using System.Security.Cryptography.X509Certificates;

namespace zentenix.lapsui.configuration.SAMLEntities
{
    /// <summary>
    /// Three selection methods, with the other names as aliases that share their values 0, 1 and 2.
    /// For example, Auto, DirectLink and DefaultPriority all equal Priority, so parsing any alias
    /// gives one of the three base values.
    /// </summary>
    public enum IdPSelectionMethodValue
    {
        Priority,
        Prompt,
        Email,
        DefaultPriority = Priority, Auto = Priority, DirectLink = Priority, PromptUser = Prompt, Select = Prompt, ListSelection = Prompt, EmailAddress = Email, AppSelects = Email
    }
    /// <summary>
    /// Ordinals 0 to 3; SAMLConstants.GetNameIdFormat maps each one to its NameID format URN.
    /// </summary>
    public enum NameIdFormatValues
    {
        Unspecified,
        EmailAddress,
        Persistent,
        Transient
    }
    public class IdentityProvider
    {
        /// <summary>
        /// A 32-hex-digit GUID without dashes (format "N") set in the constructor; only FromXml can
        /// replace it, with the stored ID attribute.
        /// </summary>
        public string ID { get; private set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string MetaDataUri { get; set; }
        public bool FromMetadata { get; set; }
        /// <summary>
        /// Defaults to 10; FromXml also falls back to 10 when the stored value is not an integer.
        /// </summary>
        public int DisplayOrder { get; set; } = 10;
        /// <summary>
        /// Same URN as SAMLConstants.NAME_ID_FORMAT_UNSPECIFIED; GetXContent and FromXml substitute
        /// it when the value is null or absent.
        /// </summary>
        public string NameIDFormat { get; set; } = "urn:oasis:names:tc:SAML:1.1:nameid-format:unspecified";
        /// <summary>
        /// Starts at construction time in UTC; FromXml sets DateTime.MinValue when the stored text
        /// does not parse.
        /// </summary>
        public DateTime LastUpdated { get; set; } = DateTime.UtcNow;
        /// <summary>
        /// Serialized as seconds, so 24 hours becomes 86400. FromXml reads it with int.TryParse and
        /// falls back to 24 hours if that fails, which includes a value with a fractional part.
        /// </summary>
        public TimeSpan AutoUpdateFrequency { get; set; } = new TimeSpan(24, 0, 0);
        /// <summary>
        /// Starts with the single entry that AuthnContextClassesRef.Classes returns for "Password
        /// Protected Transport". FromXml clears this default, so a loaded provider has only the
        /// classes stored in its XML.
        /// </summary>
        public List<string> AuthnContextClasses { get; set; } = new List<string>()
        {
            AuthnContextClassesRef.Classes[ "Password Protected Transport" ]
        };
        /// <summary>
        /// Stored and serialized as a plain int; an unparseable stored value loads as 0.
        /// </summary>
        public int AuthnContextClassComparisonType { get; set; }

        /// <summary>
        /// Parsed metadata. It stays null until SetEntityDescriptor or the EntityDescriptorXml
        /// setter runs, and every endpoint query checks it first.
        /// </summary>
        EntityDescriptor _entityDescriptor = null;
        /// <summary>
        /// Raw metadata text that EntityDescriptorXml returns in preference to re-serializing
        /// _entityDescriptor; SetEntityDescriptor, AddCertificate and the setter keep it in step.
        /// </summary>
        string _entityDescriptorXml = null;
        /// <summary>
        /// Hashes from GetEndpointHash for the endpoints this configuration turns on. An endpoint
        /// listed in the metadata but absent here counts as disabled, and replacing the metadata
        /// leaves this set unchanged.
        /// </summary>
        private HashSet<string> _enabledEndpoints = new HashSet<string>();


        public IdentityProvider()
        {
            ID = Guid.NewGuid().ToString("N");
            // An empty Name is replaced with a fresh GUID when the object is serialized.
            Name = "";
            Description = "";
            MetaDataUri = "";
        }

        /// <summary>
        /// Lazily yields indented, human-readable lines; each endpoint line ends with True or False
        /// for whether its hash is in the enabled set.
        /// </summary>
        public IEnumerable<string> Dump()
        {
            yield return $"    Identity Provider";
            yield return $"        ID: {ID}";
            yield return $"        Name: {Name}";
            yield return $"        Description: {Description}";
            yield return $"        Metadata URL: {MetaDataUri}";
            yield return $"        Display Order: {DisplayOrder}";
            yield return $"        Last Updated: {LastUpdated.ToString( "yyyy-MM-dd HH:mm:ss" )}";
            yield return $"        Auto-Update Freq.: {AutoUpdateFrequency}";
            yield return $"        Authn Context Class Comparison Type: {AuthnContextClassComparisonType}";

            if ( AuthnContextClasses.Count > 0 )
            {
                yield return $"        Authn Context Classes:";
                foreach ( string authnClassRef in AuthnContextClasses )
                    yield return $"            {authnClassRef}";
            }

            if ( !EntityDescriptorIsDefined() )
            {

                yield return $"        No Entity Descriptor has been defined yet.";

            }
            else
            {

                yield return $"        Entity ID: {_entityDescriptor.EntityId}";

                // The SLO line reads True whenever SAML.SingleLogoutEnabled is false, because
                // HasAtLeastOneEnabledLogOutEndpoint returns early in that case.
                yield return $"        Has at least one SSO endpoint: {HasAtLeastOneEnabledSignOnEndpoint()}";
                yield return $"        Has at least one SLO endpoint: {HasAtLeastOneEnabledLogOutEndpoint()}";

                yield return $"        Assertion Consumer Services:";
                // These null checks let Dump list a descriptor that has no IdP SSO role or no
                // services without throwing.
                if ( _entityDescriptor.IdPSsoDescriptor != null && _entityDescriptor.IdPSsoDescriptor.SingleSignOnServices != null )
                {
                    foreach ( SingleSignOnService endpoint in _entityDescriptor.IdPSsoDescriptor.SingleSignOnServices )
                    {
                        // Login endpoints are looked up with the flag true and logout endpoints
                        // below with false, matching the hash suffix 1 or 0.
                        yield return $"            {endpoint.Location}, {endpoint.Binding}, " +
                            $"{IsEndpointEnabled( GetEndpointHash( endpoint.Location, endpoint.Binding, true ) )}";
                    }
                }

                yield return $"        Single Logout Services:";
                if ( _entityDescriptor.IdPSsoDescriptor != null && _entityDescriptor.IdPSsoDescriptor.SingleLogoutServices != null )
                {
                    foreach ( SingleLogoutService endpoint in _entityDescriptor.IdPSsoDescriptor.SingleLogoutServices )
                    {
                        yield return $"            {endpoint.Location}, {endpoint.Binding}, " +
                            $"{IsEndpointEnabled( GetEndpointHash( endpoint.Location, endpoint.Binding, false ) )}";
                    }
                }
            }
        }


        /// <summary>
        /// Replaces the metadata. Without explicit XML, the text is regenerated from the descriptor
        /// so EntityDescriptorXml and ToXml reflect the new object. Enabled endpoint hashes are
        /// kept.
        /// </summary>
        public void SetEntityDescriptor( EntityDescriptor entityDescriptor, string entityDescriptorXml = null )
        {
            _entityDescriptor = entityDescriptor;

            if ( entityDescriptorXml == null )
                _entityDescriptorXml = entityDescriptor.ToXmlDocument().InnerXml;
            else
                _entityDescriptorXml = entityDescriptorXml;
        }
        public EntityDescriptor GetEntityDescriptor()
        {
            return _entityDescriptor;
        }
        public bool EntityDescriptorIsDefined()
        {
            return ( _entityDescriptor != null );
        }

        /// <summary>
        /// True only when some enabled login endpoint uses the HTTP-Redirect binding, compared
        /// case-insensitively. Unlike the HasAtLeastOne methods, it throws NullReferenceException
        /// when no descriptor is set, and it expects IdPSsoDescriptor to be non-null.
        /// </summary>
        public bool SupportsHttpRedirectForLogin()
        {
            if ( !EntityDescriptorIsDefined() )
                throw new NullReferenceException();

            if ( _entityDescriptor.IdPSsoDescriptor.SingleSignOnServices == null )
                return false;

            foreach ( var endpoint in _entityDescriptor.IdPSsoDescriptor.SingleSignOnServices )
            {
                if ( IsEndpointEnabled( endpoint.Location, endpoint.Binding, true ) &&
                    String.Equals( endpoint.Binding.ToString(), "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Redirect", StringComparison.OrdinalIgnoreCase ) )
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Logout counterpart of SupportsHttpRedirectForLogin: it throws the same way on a missing
        /// descriptor and checks logout endpoints with the hash flag false.
        /// </summary>
        public bool SupportsHttpRedirectForLogout()
        {
            if ( !EntityDescriptorIsDefined() )
                throw new NullReferenceException();

            if ( _entityDescriptor.IdPSsoDescriptor.SingleLogoutServices == null )
                return false;

            foreach ( var endpoint in _entityDescriptor.IdPSsoDescriptor.SingleLogoutServices )
            {
                if ( IsEndpointEnabled( endpoint.Location, endpoint.Binding, false ) &&
                    String.Equals( endpoint.Binding.ToString(), "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Redirect", StringComparison.OrdinalIgnoreCase ) )
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns false rather than throwing when no descriptor is set. Otherwise it is true if
        /// any enabled logout endpoint uses HTTP-Redirect or HTTP-POST, so an enabled endpoint with
        /// any other binding does not count.
        /// </summary>
        public bool SupportsSingleSignOut()
        {
            if ( !EntityDescriptorIsDefined() )
                return false;

            if ( _entityDescriptor.IdPSsoDescriptor.SingleLogoutServices == null )
                return false;
            
            if ( _entityDescriptor.IdPSsoDescriptor.SingleLogoutServices.Count() == 0 )
                return false;

            foreach ( var endpoint in _entityDescriptor.IdPSsoDescriptor.SingleLogoutServices )
            {
                if ( IsEndpointEnabled( endpoint.Location, endpoint.Binding, false ) )
                {
                    if ( String.Equals( endpoint.Binding.ToString(), "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Redirect", StringComparison.OrdinalIgnoreCase ) )
                    {
                        return true;
                    }
                    else if ( String.Equals( endpoint.Binding.ToString(), "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-POST", StringComparison.OrdinalIgnoreCase ) )
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// True when any login endpoint from the metadata has its hash in the enabled set; false
        /// when there is no descriptor or no sign-on services.
        /// </summary>
        public bool HasAtLeastOneEnabledSignOnEndpoint()
        {
            if ( EntityDescriptorIsDefined() )
            {
                if ( _entityDescriptor.IdPSsoDescriptor.SingleSignOnServices != null )
                {
                    foreach ( var endpoint in _entityDescriptor.IdPSsoDescriptor.SingleSignOnServices )
                    {
                        if ( IsEndpointEnabled( endpoint.Location, endpoint.Binding, true ) )
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        public bool HasAtLeastOneEnabledLogOutEndpoint()
        {
            if ( !EntityDescriptorIsDefined() )
                return false;

            // When SAML.SingleLogoutEnabled is false, no logout endpoint is required, so the check
            // passes even with none enabled.
            if ( !SAML.SingleLogoutEnabled )
                return true;

            if ( _entityDescriptor.IdPSsoDescriptor.SingleLogoutServices != null && _entityDescriptor.IdPSsoDescriptor.SingleLogoutServices.Count() > 0 )
            {
                foreach ( var endpoint in _entityDescriptor.IdPSsoDescriptor.SingleLogoutServices )
                {
                    if ( IsEndpointEnabled( endpoint.Location, endpoint.Binding, false ) )
                    {
                        return true;
                    }
                }
            }
            return false;

        }

        /// <summary>
        /// Wraps GetXContent in an IdentityProvider element and returns it as text through an
        /// XmlDocument. It throws if neither a metadata object nor metadata XML is set, because the
        /// EntityDescriptorXml getter throws.
        /// </summary>
        public string ToXml()
        {
            XElement xIdP = new XElement( "IdentityProvider" );
            xIdP.Add( GetXContent() );

            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.XmlResolver = null;
            xmlDoc.PreserveWhitespace = true;
            using ( XmlReader reader = xIdP.CreateReader() )
            {
                reader.Settings.DtdProcessing = DtdProcessing.Prohibit;
                reader.Settings.XmlResolver = null;
                xmlDoc.Load( reader );
            }
            return xmlDoc.OuterXml;
        }
        /// <summary>
        /// Yields the attributes and child elements that ToXml adds. It is lazy, so its checks and
        /// the change to Name run only while it is enumerated.
        /// </summary>
        protected IEnumerable<XObject> GetXContent()
        {
            // A blank ID aborts serialization, whereas a blank Name is replaced by a new GUID,
            // which also changes this object's Name.
            if ( string.IsNullOrWhiteSpace( ID ) )
                throw new NullReferenceException( "ID and Name cannot be null." );

            if ( string.IsNullOrWhiteSpace( Name ) )
                Name = Guid.NewGuid().ToString( "N" );

            yield return new XAttribute( "ID", ID );
            yield return new XAttribute( "Name", Name );
            yield return new XAttribute( "FromMetadata", FromMetadata );

            // A null Description or MetaDataUri is omitted; FromXml then leaves it at the
            // constructor's empty string.
            if ( Description != null )
                yield return new XAttribute( "Description", Description );
            if ( MetaDataUri != null )
                yield return new XAttribute( "MetaDataUri", MetaDataUri );

            yield return new XAttribute( "DisplayOrder", DisplayOrder );

            // Each enabled hash becomes an EnabledEndpoint child with a Hash attribute, and blank
            // hashes are skipped; the set's order carries no meaning.
            foreach ( var endpoint in _enabledEndpoints )
            {
                if ( !string.IsNullOrWhiteSpace( endpoint ) )
                {
                    XElement xEndpoint = new XElement( "EnabledEndpoint" );
                    xEndpoint.Add( new XAttribute( "Hash", endpoint ) );
                    yield return xEndpoint;
                }
            }

            // The metadata is stored as escaped XML text inside a single attribute.
            yield return new XAttribute( "EntityDescriptor", EntityDescriptorXml );

            if ( NameIDFormat != null )
                yield return new XAttribute( "SelectedNameIDFormat", NameIDFormat );
            else
                yield return new XAttribute( "SelectedNameIDFormat", "urn:oasis:names:tc:SAML:1.1:nameid-format:unspecified" );
            yield return new XAttribute( "LastUpdated", LastUpdated );
            // Written in seconds, so 1.5 hours becomes 5400.
            yield return new XAttribute( "AutoUpdateFrequency", AutoUpdateFrequency.TotalSeconds );
            yield return new XAttribute( "AuthnContextClassComparisonType", AuthnContextClassComparisonType );
            
            // Each class becomes its own AuthnContextClass child in list order, and FromXml
            // restores them in that same order.
            if ( AuthnContextClasses != null && AuthnContextClasses.Count > 0 )
            {
                foreach ( var authnClassRef in AuthnContextClasses )
                {
                    XElement xAuthnClass = new XElement( "AuthnContextClass" );
                    xAuthnClass.Add( new XAttribute( "Value", authnClassRef ) );
                    yield return xAuthnClass;
                }
            }
        }

        /// <summary>
        /// Builds a provider from ToXml output. ID and Name are mandatory; other attributes keep
        /// the constructor defaults when absent and fall back to fixed values when unparseable. Any
        /// exception, including malformed XML or unreadable metadata, is logged with the first 50
        /// characters of the input and returns null instead of propagating.
        /// </summary>
        public static IdentityProvider FromXml( string xml )
        {
            try
            {
                IdentityProvider thisIdP = new IdentityProvider();

                // Drops the constructor's default class so the list mirrors the stored children
                // exactly; if none are stored, it stays empty.
                thisIdP.AuthnContextClasses.Clear();
                using ( StringReader sr = new StringReader( xml ) ) 
                {
                    // The reader refuses DTDs and has no resolver for external entities, and the
                    // XmlDocument gets no resolver either.
                    XmlReaderSettings xmlSettings = new XmlReaderSettings();
                    xmlSettings.DtdProcessing = System.Xml.DtdProcessing.Prohibit;
                    xmlSettings.XmlResolver = null;
                    using ( XmlReader xmlReader = XmlReader.Create( sr, xmlSettings ) )
                    {
                        XmlDocument xmlDoc = new XmlDocument();
                        xmlDoc.XmlResolver = null;
                        xmlDoc.PreserveWhitespace = true;
                        xmlDoc.Load( xmlReader );

                        if ( xmlDoc.DocumentElement.Attributes[ "ID" ] == null )
                            throw new InvalidDataException( "XML does not contain a ID element." );
                        if ( xmlDoc.DocumentElement.Attributes[ "Name" ] == null )
                            throw new InvalidDataException( "XML does not contain a Name element." );

                        // Overwrites the GUID the constructor generated, so the loaded provider
                        // keeps its stored identity.
                        thisIdP.ID = xmlDoc.DocumentElement.Attributes[ "ID" ].Value;
                        thisIdP.Name = xmlDoc.DocumentElement.Attributes[ "Name" ].Value;
                        if ( xmlDoc.DocumentElement.Attributes[ "FromMetadata" ] != null )
                        {
                            if ( bool.TryParse( xmlDoc.DocumentElement.Attributes[ "FromMetadata" ].Value, out bool fromMetadata ) )
                            {
                                thisIdP.FromMetadata = fromMetadata;
                            }
                        }
                        if ( xmlDoc.DocumentElement.Attributes[ "Description" ] != null )
                            thisIdP.Description = xmlDoc.DocumentElement.Attributes[ "Description" ].Value;
                        if ( xmlDoc.DocumentElement.Attributes[ "MetaDataUri" ] != null )
                            thisIdP.MetaDataUri = xmlDoc.DocumentElement.Attributes[ "MetaDataUri" ].Value;

                        // When the attribute is absent, the value stays 10 from the property
                        // initializer; a non-numeric value such as "ten" also gives 10.
                        if ( xmlDoc.DocumentElement.Attributes[ "DisplayOrder" ] != null )
                        {
                            if ( int.TryParse( xmlDoc.DocumentElement.Attributes[ "DisplayOrder" ].Value, out int displayOrder ) )
                            {
                                thisIdP.DisplayOrder = displayOrder;
                            }
                            else
                            {
                                thisIdP.DisplayOrder = 10;
                            }
                        }

                        // Only direct child elements named EnabledEndpoint are read, and each Hash
                        // goes through AddEnabledEndpoint, which leaves duplicates out.
                        var enabledEndpointCollection = from e in xmlDoc.DocumentElement.ChildNodes.OfType<XmlElement>()
                                                        where e.Name == "EnabledEndpoint"
                                                        select e.Attributes[ "Hash" ].Value;
                        foreach ( var name in enabledEndpointCollection )
                        {
                            if ( name != null )
                            {
                                thisIdP.AddEnabledEndpoint( name );
                            }
                        }

                        var authnContextClassRefCollection = from e in xmlDoc.DocumentElement.ChildNodes.OfType<XmlElement>()
                                                             where e.Name == "AuthnContextClass"
                                                             select e.Attributes[ "Value" ].Value;
                        foreach ( var value in authnContextClassRefCollection )
                        {
                            if ( value != null )
                            {
                                if ( thisIdP.AuthnContextClasses == null )
                                    thisIdP.AuthnContextClasses = new List<string>();

                                thisIdP.AuthnContextClasses.Add( value );
                            }
                        }

                        if ( xmlDoc.DocumentElement.Attributes[ "AuthnContextClassComparisonType" ] != null )
                        {
                            if ( int.TryParse( xmlDoc.DocumentElement.Attributes[ "AuthnContextClassComparisonType" ].Value, out int authnContextComparisonType ) )
                            {
                                thisIdP.AuthnContextClassComparisonType = authnContextComparisonType;
                            }
                            else
                            {
                                thisIdP.AuthnContextClassComparisonType = 0;
                            }
                        }


                        if ( xmlDoc.DocumentElement.Attributes[ "SelectedNameIDFormat" ] != null )
                            thisIdP.NameIDFormat = xmlDoc.DocumentElement.Attributes[ "SelectedNameIDFormat" ].Value;
                        else
                            thisIdP.NameIDFormat = "urn:oasis:names:tc:SAML:1.1:nameid-format:unspecified";

                        if ( xmlDoc.DocumentElement.Attributes[ "LastUpdated" ] != null )
                        {
                            // Parsed with DateTime.TryParse under the current culture; on failure
                            // it becomes DateTime.MinValue instead of keeping the construction
                            // time.
                            if ( DateTime.TryParse( xmlDoc.DocumentElement.Attributes[ "LastUpdated" ].Value, out DateTime lastUpdated ) )
                            {
                                thisIdP.LastUpdated = lastUpdated;
                            }
                            else
                            {
                                thisIdP.LastUpdated = DateTime.MinValue;
                            }
                        }
                        if ( xmlDoc.DocumentElement.Attributes[ "AutoUpdateFrequency" ] != null )
                        {
                            // Reads the whole-second count that GetXContent wrote, so "86400"
                            // gives 24 hours; a value with a fractional part fails int.TryParse
                            // and falls back to 24 hours.
                            if ( int.TryParse( xmlDoc.DocumentElement.Attributes[ "AutoUpdateFrequency" ].Value, out int autoUpdateFreq ) )
                            {
                                thisIdP.AutoUpdateFrequency = new TimeSpan( 0, 0, autoUpdateFreq );
                            }
                            else
                            {
                                thisIdP.AutoUpdateFrequency = new TimeSpan( 24, 0, 0 );
                            }
                        }


                        // Assigned through the EntityDescriptorXml setter, so the metadata is
                        // parsed here. A parse error reaches the catch and the whole load returns
                        // null; without this attribute the provider has no descriptor.
                        if ( xmlDoc.DocumentElement.Attributes["EntityDescriptor"] != null )
                        {
                            thisIdP.EntityDescriptorXml = xmlDoc.DocumentElement.Attributes[ "EntityDescriptor" ].Value;
                        }

                        if ( thisIdP.AuthnContextClasses == null )
                            thisIdP.AuthnContextClasses = new List<string>();

                        return thisIdP;
                    }
                }
            }
            catch ( Exception ex )
            {
                // With a null input, the whole ?. call, arguments included, is skipped and null is
                // logged; short inputs are logged in full because the length is capped at
                // xml.Length.
                Log.WriteException( "Exception loading IdP from XML starting: {0}", ex, xml?.Substring( 0, Math.Min( 50, xml.Length ) ) );
                return null;
            }
        }


        /// <summary>
        /// Builds the key for the enabled set by joining location, binding and 1 (login) or 0
        /// (logout) with colons, so ("L", "B", true) gives "L:B:1". Keys are compared as exact
        /// strings, so any change in the casing or formatting of the location or binding produces a
        /// different key.
        /// </summary>
        public string GetEndpointHash( string location, string binding, bool isLoginEndpoint )
        {
            return location + ":" + binding + ":" + ( isLoginEndpoint ? "1" : "0" );
        }
        /// <summary>
        /// Uses Uri.ToString, so a key built from a Uri matches one built from strings only if
        /// those strings equal the Uri's ToString text.
        /// </summary>
        public string GetEndpointHash( Uri location, Uri binding, bool isLoginEndpoint )
        {
            return GetEndpointHash( location.ToString(), binding.ToString(), isLoginEndpoint );
        }
        /// <summary>
        /// Recreates the set if it is null; adding a hash that is already present leaves the set
        /// unchanged.
        /// </summary>
        public void AddEnabledEndpoint( string endpointHash )
        {
            if ( _enabledEndpoints == null )
                _enabledEndpoints = new HashSet<string>();

            if ( !_enabledEndpoints.Contains( endpointHash ) )
            {
                _enabledEndpoints.Add( endpointHash );
            }
        }
        public void AddEnabledEndpoint( string location, string binding, bool isLoginEndpoint )
        {
            string endpointHash = GetEndpointHash( location, binding, isLoginEndpoint );
            AddEnabledEndpoint( endpointHash );
        }
        public void AddEnabledEndpoint( Uri location, Uri binding, bool isLoginEndpoint )
        {
            AddEnabledEndpoint( location.ToString(), binding.ToString(), isLoginEndpoint );
        }
        /// <summary>
        /// An exact, case-sensitive membership test on the hash string; the metadata queries above
        /// reach it through the location/binding overloads that build the hash.
        /// </summary>
        public bool IsEndpointEnabled( string endpointHash )
        {
            if ( _enabledEndpoints == null )
                _enabledEndpoints = new HashSet<string>();

            if ( _enabledEndpoints.Contains( endpointHash ) )
            {
                return true;
            }
            return false;
        }
        public bool IsEndpointEnabled( string location, string binding, bool isLoginEndpoint )
        {
            string endpointHash = GetEndpointHash( location, binding, isLoginEndpoint );
            return IsEndpointEnabled( endpointHash );
        }
        public bool IsEndpointEnabled( Uri location, Uri binding, bool isLoginEndpoint )
        {
            return IsEndpointEnabled( location.ToString(), binding.ToString(), isLoginEndpoint );
        }
        /// <summary>
        /// Removing a hash that is not present does nothing.
        /// </summary>
        public void DisableEndpoint( string endpointHash )
        {
            if ( _enabledEndpoints == null )
                _enabledEndpoints = new HashSet<string>();

            if ( _enabledEndpoints.Contains( endpointHash ) )
            {
                _enabledEndpoints.Remove( endpointHash );
            }
        }
        public void DisableEndpoint( string location, string binding, bool isLoginEndpoint )
        {
            string endpointHash = GetEndpointHash( location, binding, isLoginEndpoint );
            DisableEndpoint( endpointHash );
        }
        public void DisableEndpoint( Uri location, Uri binding, bool isLoginEndpoint )
        {
            DisableEndpoint( location.ToString(), binding.ToString(), isLoginEndpoint );
        }
        /// <summary>
        /// Empties the set so every metadata endpoint counts as disabled; the metadata itself is
        /// not touched.
        /// </summary>
        public void DisableAllEndpoints()
        {
            if ( _enabledEndpoints == null )
                _enabledEndpoints = new HashSet<string>();
            else
                _enabledEndpoints.Clear();
        }


        /// <summary>
        /// Parses the PEM text with PublicKeyInfrastructure.PemToX509Certificate and appends the
        /// result as the overload below does.
        /// </summary>
        public void AddCertificate( string pem )
        {
            X509Certificate2 certificate = PublicKeyInfrastructure.PemToX509Certificate( pem );
            AddCertificate( certificate );
        }

        /// <summary>
        /// Appends the certificate to the metadata's encryption certificates, creating the list if
        /// absent, then regenerates _entityDescriptorXml so the stored XML and ToXml include it. It
        /// requires a descriptor that has an IdPSsoDescriptor.
        /// </summary>
        public void AddCertificate( X509Certificate2 certificate )
        {
            List<X509Certificate2> encryptionCertificates = _entityDescriptor.IdPSsoDescriptor.EncryptionCertificates?.ToList();
            if ( encryptionCertificates == null )
                encryptionCertificates = new List<X509Certificate2>();
            encryptionCertificates.Add( certificate );

            _entityDescriptor.IdPSsoDescriptor.EncryptionCertificates = encryptionCertificates;
            _entityDescriptorXml = _entityDescriptor.ToXmlDocument().InnerXml;

        }

        /// <summary>
        /// The getter prefers the stored text, then serializes the descriptor, and throws when
        /// neither exists. The setter stores the text first and then rebuilds the descriptor from
        /// it with ReadIdPSsoDescriptor.
        /// </summary>
        public string EntityDescriptorXml
        {
            get
            {
                if ( !string.IsNullOrWhiteSpace( _entityDescriptorXml ) ) return _entityDescriptorXml;
                if ( _entityDescriptor != null ) return _entityDescriptor.ToXmlDocument().InnerXml;

                throw new NullReferenceException( "Entity Descriptor not defined." );
            }
            set
            {
                _entityDescriptorXml = value;
                _entityDescriptor = new EntityDescriptor();
                _entityDescriptor.ReadIdPSsoDescriptor( value );
            }
        }
    }
}
