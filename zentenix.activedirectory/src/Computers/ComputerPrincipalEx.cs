/*
 * Extends the account-management computer principal with typed properties for extra directory
 * attributes: legacy and Windows LAPS passwords and expiry times, manager, location, operating
 * system and creation and change times. Lookups go through the FindByIdentity overloads, which ask
 * the base search for this subclass so the extra properties can be read from the result. Every
 * getter reads its attribute with ExtensionGet and returns null unless exactly one value is
 * present. Setters write through ExtensionSet, and the two expiry setters first turn the date into
 * a decimal file-time string.
 */
using System;
using System.DirectoryServices.AccountManagement;
using System.Globalization;

namespace zentenix.activedirectory.Computers
{
    /// <summary>
    /// These attributes tie the class to the computer object class with a CN naming prefix, which
    /// FindByIdentityWithType needs to build this subclass instead of a plain ComputerPrincipal.
    /// </summary>
    [DirectoryRdnPrefix("CN")]
    [DirectoryObjectClass("computer")]
    class ComputerPrincipalEx : ComputerPrincipal
    {
        public ComputerPrincipalEx(PrincipalContext context) : base(context)
        {
        }

        /// <summary>
        /// The new keyword hides the base static method so callers get the subclass type. The cast
        /// works because this type is passed to the search, and a lookup that finds nothing gives
        /// null.
        /// </summary>
        public static new ComputerPrincipalEx FindByIdentity(PrincipalContext context, string identityValue)
        {
            return (ComputerPrincipalEx)FindByIdentityWithType(context, typeof(ComputerPrincipalEx), identityValue);
        }

        /// <summary>
        /// Same lookup with an explicit identity type, so the value is matched only as that kind of
        /// identifier, such as a name or a GUID.
        /// </summary>
        public static new ComputerPrincipalEx FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue)
        {
            return (ComputerPrincipalEx)FindByIdentityWithType(context, typeof(ComputerPrincipalEx), identityType, identityValue);
        }

        [DirectoryProperty("ms-Mcs-AdmPwd")]
        public string msMcsAdmPwd
        {
            get
            {
                object[] objArray = this.ExtensionGet("ms-Mcs-AdmPwd");
                // Zero values (attribute unset) and several values both give null, so only a
                // single-valued attribute produces a result.
                if (objArray.Length != 1)
                {
                    return null;
                }

                return DomainPropertyReader.ParseStringFromObject(objArray[0]);
            }
            set
            {
                this.ExtensionSet("ms-Mcs-AdmPwd", value);
            }
        }

        [DirectoryProperty("ms-Mcs-AdmPwdExpirationTime")]
        public System.Nullable<DateTime> msMcsAdmPwdExpirationTime
        {
            get
            {
                object[] objArray = this.ExtensionGet("ms-Mcs-AdmPwdExpirationTime");
                if (objArray.Length != 1)
                {
                    return null;
                }

                return DomainPropertyReader.ParseDateTimeFromObject(objArray[0]);
            }
            set
            {
                // The date is stored as a Windows file time in plain invariant digits. For
                // example, 1601-01-02 00:00 UTC becomes 864000000000, one day of 100-nanosecond
                // ticks.
                if (value != null)
                {
                    this.ExtensionSet("ms-Mcs-AdmPwdExpirationTime", (value.Value.ToFileTime().ToString("D", NumberFormatInfo.InvariantInfo)));
                }
                else
                {
                    // A null value clears the attribute instead of writing an empty string.
                    this.ExtensionSet("ms-Mcs-AdmPwdExpirationTime", null);
                }
            }
        }

        [DirectoryProperty("msLAPS-Password")]
        public string msLAPSPassword
        {
            get
            {
                object[] objArray = this.ExtensionGet("msLAPS-Password");
                if (objArray.Length != 1)
                {
                    return null;
                }

                return DomainPropertyReader.ParseStringFromObject(objArray[0]);
            }
            set
            {
                this.ExtensionSet("msLAPS-Password", value);
            }
        }

        [DirectoryProperty("msLAPS-EncryptedPassword")]
        public byte[] msLAPSEncryptedPassword
        {
            get
            {
                object[] objArray = this.ExtensionGet("msLAPS-EncryptedPassword");
                if (objArray.Length != 1)
                {
                    return null;
                }

                // Only a raw byte array is returned. A value of any other runtime type gives null,
                // and no decoding is done here.
                if (objArray[0].GetType() == typeof(byte[]))
                {
                    return (byte[])objArray[0];
                }
                return null;
            }
            set
            {
                this.ExtensionSet("msLAPS-EncryptedPassword", value);
            }
        }

        [DirectoryProperty("msLAPS-PasswordExpirationTime")]
        public System.Nullable<DateTime> msLAPSPasswordExpirationTime
        {
            get
            {
                object[] objArray = this.ExtensionGet("msLAPS-PasswordExpirationTime");
                if (objArray.Length != 1)
                {
                    return null;
                }

                return DomainPropertyReader.ParseDateTimeFromObject(objArray[0]);
            }
            set
            {
                if (value != null)
                {
                    // Same file-time encoding as the legacy expiry setter, written to the Windows
                    // LAPS attribute.
                    this.ExtensionSet("msLAPS-PasswordExpirationTime", (value.Value.ToFileTime().ToString("D", NumberFormatInfo.InvariantInfo)));
                }
                else
                {
                    this.ExtensionSet("msLAPS-PasswordExpirationTime", null);
                }
            }
        }

        [DirectoryProperty("managedBy")]
        public string ManagedBy
        {
            get
            {
                object[] objArray = this.ExtensionGet("managedBy");
                if (objArray.Length != 1)
                {
                    return null;
                }

                return DomainPropertyReader.ParseStringFromObject(objArray[0]);
            }
            set
            {
                this.ExtensionSet("managedBy", value);
            }
        }

        [DirectoryProperty("location")]
        public string Location
        {
            get
            {
                object[] objArray = this.ExtensionGet("location");
                if (objArray.Length != 1)
                {
                    return null;
                }

                return DomainPropertyReader.ParseStringFromObject(objArray[0]);
            }
            set
            {
                this.ExtensionSet("location", value);
            }
        }

        [DirectoryProperty("operatingSystem")]
        public string OperatingSystem
        {
            get
            {
                object[] objArray = this.ExtensionGet("operatingSystem");
                if (objArray.Length != 1)
                {
                    return null;
                }

                return DomainPropertyReader.ParseStringFromObject(objArray[0]);
            }
            set
            {
                this.ExtensionSet("operatingSystem", value);
            }
        }

        [DirectoryProperty("operatingSystemVersion")]
        public string OperatingSystemVersion
        {
            get
            {
                object[] objArray = this.ExtensionGet("operatingSystemVersion");
                if (objArray.Length != 1)
                {
                    return null;
                }

                return DomainPropertyReader.ParseStringFromObject(objArray[0]);
            }
            set
            {
                this.ExtensionSet("operatingSystemVersion", value);
            }
        }

        [DirectoryProperty("whenCreated")]
        public DateTime? WhenCreated
        {
            get
            {
                object[] objArray = this.ExtensionGet("whenCreated");
                if (objArray.Length != 1)
                {
                    return null;
                }

                return DomainPropertyReader.ParseDateTimeFromObject(objArray[0]);
            }
            set
            {
                // Unlike the two expiry setters, this passes the nullable DateTime to ExtensionSet
                // as it is, with no file-time conversion.
                this.ExtensionSet("whenCreated", value);
            }
        }

        [DirectoryProperty("whenChanged")]
        public DateTime? WhenChanged
        {
            get
            {
                object[] objArray = this.ExtensionGet("whenChanged");
                if (objArray.Length != 1)
                {
                    return null;
                }

                return DomainPropertyReader.ParseDateTimeFromObject(objArray[0]);
            }
            set
            {
                this.ExtensionSet("whenChanged", value);
            }
        }
    }
}
