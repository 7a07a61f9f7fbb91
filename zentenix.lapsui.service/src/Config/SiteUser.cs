/*
 * Describes one user or group entry of the old configuration, read by DataContractSerializer under
 * the element name User.
 */
using System.Runtime.Serialization;

namespace zentenix.lapsui.service.Config
{
    /// <summary>
    /// A user or group of the legacy configuration file, moved into the database on upgrade.
    /// </summary>
    [DataContract(Name = "User")]
    internal class SiteUser
    {
        [DataMember]
        public string Username { get; set; }

        /// <summary>
        /// Members marked IsRequired false may be absent from the file, and they then take their
        /// default of null or false.
        /// </summary>
        [DataMember(IsRequired = false)]
        public string Domain { get; set; }

        [DataMember(IsRequired = false)]
        public string DistinguishedName { get; set; }

        [DataMember(IsRequired = false)]
        public string GUID { get; set; }

        [DataMember(IsRequired = false)]
        public string EmailAddress { get; set; }

        [DataMember(IsRequired = false)]
        public bool IsGroup { get; set; }

        [DataMember(IsRequired = false)]
        public bool Administrator { get; set; }

        [DataMember(IsRequired = false)]
        public bool ViewHistory { get; set; }

        /// <summary>
        /// EmitDefaultValue false leaves these members out of written data when they are null, so
        /// only users with limits, allowed GUIDs or self-service computers carry them.
        /// </summary>
        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string[] AllowedGuids { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public RateLimit RequestRateLimit { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public RateLimit ResetRateLimit { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public SelfServiceComputer[] SelfServiceComputers { get; set; }
    }
}
