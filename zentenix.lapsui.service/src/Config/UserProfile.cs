/*
 * Serializable user profile, marked obsolete, holding a GUID, a display name and flag options. The
 * flags are serialized as the integer OptionsValue, because Options itself is not a data member.
 */
using System;
using System.Runtime.Serialization;

namespace zentenix.lapsui.service.Config
{
    [DataContract]
    [Obsolete]
    internal class UserProfile
    {
        [Flags]
        public enum ProfileOptions
        {
            None = 0x0000,
            EnableTwoFactorAuthentication = 0x0001
        };

        [DataMember]
        public string GUID { get; set; }

        [DataMember]
        public string DisplayName { get; set; }

        public ProfileOptions Options { get; set; }

        [DataMember]
        public int OptionsValue
        {
            get { return (int)Options; }
            set 
            {
                ProfileOptions option = ProfileOptions.None;
                // The integer is parsed through its text form, so 1 becomes
                // EnableTwoFactorAuthentication. Options stays unchanged only when the parse
                // fails.
                if (Enum.TryParse<ProfileOptions>(value.ToString(), out option))
                {
                    Options = option;
                }
            }
        }
    }
}
