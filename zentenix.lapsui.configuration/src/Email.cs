using System;

namespace zentenix.lapsui.configuration
{
    /// <summary>
    /// Common e-mail settings. Transport-specific settings are kept in EmailSMTP and EmailPUDF.
    /// </summary>
    public static class Email
    {
        #region EmailServiceType enum
        /// <summary>
        /// Stored in the database as the integer value, so existing members must keep their
        /// numbers.
        /// </summary>
        public enum EmailServiceType
        {
            Disabled = 0,
            SMTP = 1,
            PickupDropFolder = 2,
            DISABLED = Disabled, None = Disabled, none = Disabled, smtp = SMTP, PUDF = PickupDropFolder, pudf = PickupDropFolder
        }
        #endregion

        #region Private fields
        private static EnumConfigProperty<EmailServiceType> _service = new EnumConfigProperty<EmailServiceType>(EmailServiceType.Disabled);
        private static StringConfigProperty _websiteUrl = new StringConfigProperty(null);
        private static StringConfigProperty _fromEmail = new StringConfigProperty(null);
        private static StringConfigProperty _fromName = new StringConfigProperty(null);
        private static StringConfigProperty _authorisedRecipientDomains = new StringConfigProperty(null);
        #endregion

        #region Public properties
        /// <summary>
        /// Indicates what mechanism is used to send email.
        /// </summary>
        public static EmailServiceType Service
        {
            get
            {
                if (!_service.HasValue)
                {
                    // The stored integer is cast without a range check, so an unknown number gives
                    // an undefined enum value.
                    _service.Value = (EmailServiceType)lapsui.db.common.Settings.SystemSettings.GetInt32("Email", "Service", (int)_service.DefaultValue);
                }

                return _service.Value;
            }
            set
            {
                _service.Value = value;
                lapsui.db.common.Settings.SystemSettings.SetValue("Email", "Service", (int)_service.Value);
            }
        }

        /// <summary>
        /// Gets or sets the website URL for use in email HTML links.
        /// </summary>
        public static string WebsiteURL
        {
            get
            {
                if (!_websiteUrl.HasValue)
                {
                    _websiteUrl.Value = lapsui.db.common.Settings.SystemSettings.GetString("Email", "WebsiteURL", _websiteUrl.DefaultValue);
                }

                return _websiteUrl.Value;
            }
            set
            {
                _websiteUrl.Value = value;
                lapsui.db.common.Settings.SystemSettings.SetValue("Email", "WebsiteURL", _websiteUrl.Value);
            }
        }

        /// <summary>
        /// Gets or sets the Email FROM: value.
        /// </summary>
        public static string FromEmail
        {
            get
            {
                if (!_fromEmail.HasValue)
                {
                    _fromEmail.Value = lapsui.db.common.Settings.SystemSettings.GetString("Email", "FromEmail", _fromEmail.DefaultValue);
                }

                return _fromEmail.Value;
            }
            set
            {
                _fromEmail.Value = value;
                lapsui.db.common.Settings.SystemSettings.SetValue("Email", "FromEmail", _fromEmail.Value);
            }
        }

        /// <summary>
        /// Gets or sets the Email FROM: name.
        /// </summary>
        public static string FromName
        {
            get
            {
                if (!_fromName.HasValue)
                {
                    _fromName.Value = lapsui.db.common.Settings.SystemSettings.GetString("Email", "FromName", _fromName.DefaultValue);
                }

                return _fromName.Value;
            }
            set
            {
                _fromName.Value = value;
                lapsui.db.common.Settings.SystemSettings.SetValue("Email", "FromName", _fromName.Value);
            }
        }

        /// <summary>
        /// Gets or sets the list of authorised domains that OVERLAPS is allowed to email.
        /// If null, then there are no expected restrictions. If defined, this list
        /// defines a semicolon separated list of domain suffixes that can be emailed to.
        /// For example, "@yourdomain.com;@anotherdomain.com.au". If an email address is not ending
        /// in a suffix that matches one of these, the email will not be sent.
        /// </summary>
        public static string AuthorisedRecipientDomains
        {
            get
            {
                if (!_authorisedRecipientDomains.HasValue)
                {
                    _authorisedRecipientDomains.Value = lapsui.db.common.Settings.SystemSettings.GetString("Email", "AuthorisedRecipientDomains", _authorisedRecipientDomains.DefaultValue);
                }

                return _authorisedRecipientDomains.Value;
            }
            set
            {
                _authorisedRecipientDomains.Value = value;
                lapsui.db.common.Settings.SystemSettings.SetValue("Email", "AuthorisedRecipientDomains", _authorisedRecipientDomains.Value);
            }
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Applies defaults on DB creation.
        /// </summary>
        public static void SetDefaults()
        {
            lapsui.db.common.Settings.SystemSettings.SetDefault("Email", "Service", (int)_service.DefaultValue);
            lapsui.db.common.Settings.SystemSettings.SetDefault("Email", "WebsiteURL", _websiteUrl.DefaultValue);
            lapsui.db.common.Settings.SystemSettings.SetDefault("Email", "FromEmail", _fromEmail.DefaultValue);
            // AuthorisedRecipientDomains is not set here because its default needs the directory;
            // see SetDefaultsPostInit.
            lapsui.db.common.Settings.SystemSettings.SetDefault("Email", "FromName", _fromName.DefaultValue);
        }

        /// <summary>
        /// Applies any updates in version updates.
        /// </summary>
        /// <param name="newVersion">Version number of new database - update from previous version.</param>
        public static void ApplyUpdates(int newVersion)
        {
            // nothing here
        }

        /// <summary>
        /// Sets defaults that require the global db to be defined.
        /// </summary>
        public static void SetDefaultsPostInit()
        {
            // Must run after the global database exists, because the default is derived from a
            // directory query.
            setAuthorisedRecipientDomainsDefault();
        }

        /// <summary>
        /// Gets whether or not email is enabled.
        /// </summary>
        /// <returns>true if enabled, false otherwise.</returns>
        public static bool EmailIsEnabled()
        {
            // Email counts as enabled only when a service is selected and that service has its
            // required target configured.
            if (Service == EmailServiceType.Disabled)
            {
                return false;
            }

            if (Service == EmailServiceType.SMTP && String.IsNullOrWhiteSpace(EmailSMTP.SMTPServer))
            {
                return false;
            }

            if(Service == EmailServiceType.PickupDropFolder && String.IsNullOrWhiteSpace(EmailPUDF.PickupDirectoryFolder))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Sets the default value for the AuthorisedRecipientDomains as the root domain of this forest.
        /// </summary>
        private static void setAuthorisedRecipientDomainsDefault()
        {
            // The default is the forest root domain with "@" in front, for example "@example.com",
            // to match the suffix form of the recipient list.
            var rootDomainName = zentenix.activedirectory.DomainHelper.DistinguishedNameToDomainName(zentenix.activedirectory.DomainHelper.GetRootDomainDistinguishedName(ActiveDirectory.DomainComputerQueryConfig(true), false));
            lapsui.db.common.Settings.SystemSettings.SetDefault("Email", "AuthorisedRecipientDomains", "@" + rootDomainName);
        }
        #endregion
    }
}
