/*
 * Holds the SAML NameID format and binding URNs as constants, plus an extension method that maps
 * NameIdFormatValues to the matching format URN. For example,
 * NameIdFormatValues.Persistent.GetNameIdFormat() returns the persistent-format URN.
 */
using ITfoxtec.Identity.Saml2.Schemas;

using System;

namespace zentenix.lapsui.configuration.SAMLEntities
{
    public static class SAMLConstants
    {
        public const string NAME_ID_FORMAT_UNSPECIFIED = "urn:oasis:names:tc:SAML:1.1:nameid-format:unspecified";
        public const string NAME_ID_FORMAT_EMAIL = "urn:oasis:names:tc:SAML:1.1:nameid-format:emailAddress";
        public const string NAME_ID_FORMAT_PERSISTENT = "urn:oasis:names:tc:SAML:2.0:nameid-format:persistent";
        public const string NAME_ID_FORMAT_TRANSIENT = "urn:oasis:names:tc:SAML:2.0:nameid-format:transient";

        public const string BINDING_TYPE_HTTP_REDIRECT = "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Redirect";
        public const string BINDING_TYPE_HTTP_POST = "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-POST";

        /// <summary>
        /// Any value outside the four named members, such as a cast (NameIdFormatValues)7, throws
        /// IndexOutOfRangeException.
        /// </summary>
        public static string GetNameIdFormat( this NameIdFormatValues value )
        {
            switch ( value )
            {
                case NameIdFormatValues.EmailAddress:
                    return NAME_ID_FORMAT_EMAIL;
                case NameIdFormatValues.Persistent:
                    return NAME_ID_FORMAT_PERSISTENT;
                case NameIdFormatValues.Transient:
                    return NAME_ID_FORMAT_TRANSIENT;
                case NameIdFormatValues.Unspecified:
                    return NAME_ID_FORMAT_UNSPECIFIED;
                default:
                    throw new IndexOutOfRangeException( "NameIdFormatValue Not Found." );
            }
        }
    }
}
