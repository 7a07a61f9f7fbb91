/*
 * Data-contract settings for outgoing email: the delivery mode, the website address, the sender
 * address and name, and optional SMTP or pickup-folder sub-settings. The sub-settings are left out
 * of serialized output when null, and every data member is optional when read.
 */
using System.Runtime.Serialization;

namespace zentenix.lapsui.service.Config
{
    [DataContract(Name = "Email")]
    internal class EmailSettings
    {
        /// <summary>
        /// Disabled has the value zero, so it is the default for Service.
        /// </summary>
        public enum EmailServiceType
        {
            Disabled,
            SMTP,
            PickupDropFolder
        }

        [DataMember(IsRequired = false)]
        public EmailServiceType Service { get; set; }

        [DataMember(IsRequired = false)]
        public string WebsiteURL { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public Email.SMTPService SMTP { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public Email.PickupDirectoryService PickupDirectory { get; set; }

        [DataMember(IsRequired = false)]
        public string FromEmail { get; set; }

        [DataMember(IsRequired = false)]
        public string FromName { get; set; }

        public bool ChangedAfterLoad { get; private set; }


        public EmailSettings()
        {

        }
    }
}
