using zentenix.lapsui.configuration;
using zentenix.lapsui.email;
using zentenix.resourcemanager;
using zentenix.system.Localization;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace zentenix.lapsui.service.Email
{
    /// <summary>
    /// This class provides an abstraction interface from the legacy BaseEmailTemplate and 
    /// the new email handlers that should interface with any SMTP provider.
    /// </summary>
    internal abstract class EmailTemplate
    {
        protected StringBuilder Template;
        /// <summary>
        /// Specifies the resource which is used to provide the email body.
        /// </summary>
        protected abstract string TemplateFilename { get; }
        /// <summary>
        /// Provides the subject of the email sent.
        /// </summary>
        protected abstract string Subject { get; set; }

        /// <summary>
        /// Email addresses to send to - not notified der CC!
        /// </summary>
        protected List<string> Recipients = new List<string>();
        /// <summary>
        /// CC addresses to send to.
        /// </summary>
        protected List<string> CCAddresses = new List<string>();

        /// <summary>
        /// Current language for the email.
        /// </summary>
        protected Language CurrentLanguage;

        /// <summary>
        /// For legacy purposes, support the ability to send multiple emails
        /// </summary>
        public bool SendToEachRecipientIndividually { get; set; } = true;
        /// <summary>
        /// A null language falls back to the machine's installed UI culture, matched by its
        /// two-letter name.
        /// </summary>
        public EmailTemplate(Language language)
        {
            CurrentLanguage = language;
            if(CurrentLanguage==null)
            {
                var twoLetter = Language.GetFirstLanguageFromTwoLetterName(CultureInfo.InstalledUICulture.TwoLetterISOLanguageName);
                CurrentLanguage = new Language(twoLetter);
            }
        }

        /// <summary>
        /// Sends the email.
        /// </summary>
        /// <returns>True if Send is a success.</returns>
        /// <exception cref="NullReferenceException">
        /// Thrown if Send is called while Settings is not yet defined.
        /// </exception>
        public bool Send()
        {
            // Configuration problems are reported as NullReferenceException carrying the missing
            // setting's name, not as a false return.
            if (!configuration.Email.EmailIsEnabled())
            {
                throw new NullReferenceException("Email Settings");
            }
            if (string.IsNullOrWhiteSpace(TemplateFilename))
            {
                throw new NullReferenceException("TemplateFilename");
            }
            // The template is reloaded on every Send, so each call starts from the raw file before
            // substitutions.
            LoadTemplate();
            if (Template==null || Template.Length == 0)
            {
                throw new NullReferenceException("Template");
            }
            // Needs at least one To address; CC addresses alone are not enough.
            if (Recipients == null || Recipients.Count == 0)
            {
                throw new NullReferenceException("Recipients");
            }
            // Runs after the template loads, because subclasses edit Template and set Subject
            // here.
            DoSubstitutions();
            // Prepare the sender
            IEmailHandler handler = null;
            if (configuration.Email.Service == configuration.Email.EmailServiceType.none)
            {
                throw new NullReferenceException("Email service is not configured.");
            }
            if(configuration.Email.Service == configuration.Email.EmailServiceType.smtp)
            {
                if(string.IsNullOrWhiteSpace(EmailSMTP.SMTPServer))
                {
                    throw new NullReferenceException("SMTP Server is not configured.");
                }
                string username = null, password = null;
#pragma warning disable CS0618 // Type or member is obsolete
                // Username and password may stay null; the handler is then built without
                // credentials for servers that accept unauthenticated relay.
                EmailSMTP.GetSMTPCredentials(out username, out password);
                //LAPSUI-1320 - support outbound emails to DNS with no credentials specified.
                handler = new MailkitEmailHandler(EmailSMTP.SMTPServer, EmailSMTP.SMTPPort, username, password);
                // An encryption value not listed keeps the handler's default socket setting.
                switch (EmailSMTP.ConnectionEncryption)
                {
                    case EmailSMTP.EncryptionMethod.none:
                        (handler as MailkitEmailHandler).SocketConfig = MailkitEmailHandler.SecureSocketConfig.none;
                        break;
                    case EmailSMTP.EncryptionMethod.auto:
                        (handler as MailkitEmailHandler).SocketConfig = MailkitEmailHandler.SecureSocketConfig.auto;
                        break;
                    case EmailSMTP.EncryptionMethod.ssl:
                        (handler as MailkitEmailHandler).SocketConfig = MailkitEmailHandler.SecureSocketConfig.ssl;
                        break;
                    case EmailSMTP.EncryptionMethod.tls:
                        (handler as MailkitEmailHandler).SocketConfig = MailkitEmailHandler.SecureSocketConfig.tls;
                        break;
                }
#pragma warning restore CS0618 // Type or member is obsolete

            }
            if (configuration.Email.Service == configuration.Email.EmailServiceType.pudf)
            {
                if (string.IsNullOrWhiteSpace(EmailPUDF.PickupDirectoryFolder))
                {
                    throw new NullReferenceException("Pickup Directory is not configured.");
                }
                handler = new PickupDirectoryEmailHandler(EmailPUDF.PickupDirectoryFolder,false);
            }

            // Only the none, smtp and pudf services set a handler; any other value leaves it null
            // here.
            handler.Dump();
            // Prepare the message
            var from = new EmailAddress(configuration.Email.FromEmail, configuration.Email.FromName);            
            // Need to do an email per recipient
            if (SendToEachRecipientIndividually)
            {
                bool rv = true;
                foreach (var s in Recipients)
                {
                    if (!handler.Send(
                        from: from,
                        recipients: new EmailAddress(s, null),
                        subject: Subject,
                        messageBody: Template.ToString(),
                        htmlMessage: true,
                        ccs: CCAddresses.ToArray()
                        ))
                    {
                        rv = false;
                    }
                }
                // False if any single send failed; the remaining addresses are still tried.
                return rv;
            }

            List<EmailAddress> emailAddresses = new List<EmailAddress>();
            foreach (var s in Recipients)
            {
                emailAddresses.Add(new EmailAddress(s, null));
            }
            // All recipients share one message and can see each other.
            return handler.Send(
                        from: from,
                        recipients:emailAddresses.ToArray(),
                        subject: Subject,
                        messageBody: Template.ToString(),
                        htmlMessage: true,
                        ccs: CCAddresses.ToArray()
                        );
        }


        /// <summary>
        /// Add a recipient email address for the email in the To Field
        /// </summary>
        /// <param name="emailAddress">Any potentially legal IETF mail address.</param>
        public void AddRecipient(string emailAddress)
        {
            // Blank addresses are skipped without error; duplicates are kept.
            if (string.IsNullOrWhiteSpace(emailAddress))
            {
                return;
            }
            Recipients.Add(emailAddress);
        }
        /// <summary>
        /// Add a recipient email address for the email in the CC Field
        /// </summary>
        /// <param name="emailAddress">Any potentially legal IETF mail address.</param>
        public void AddCC(string emailAddress)
        {
            if (string.IsNullOrWhiteSpace(emailAddress))
            {
                return;
            }
            CCAddresses.Add(emailAddress);
        }
        private void LoadTemplate()
        {
            if (string.IsNullOrWhiteSpace(TemplateFilename))
            {
                throw new NullReferenceException("TemplateFilename");
            }
            // Replaces any earlier template content, so substitutions from a previous Send are not
            // carried over.
            Template = new StringBuilder(ResourceManager.LoadTextResource(TemplateFilename));
        }
        protected virtual void DoSubstitutions()
        {
        }
    }
}
