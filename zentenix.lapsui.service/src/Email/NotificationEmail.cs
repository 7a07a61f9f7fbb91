/*
 * Builds a notification email that groups actions under the container they belong to. Callers
 * first add each action with AddAction, which creates a container entry for each new ID and
 * appends the action to that container's list. DoSubstitutions then writes one block per
 * container: a heading, which links to the configured website when one is set and is plain text
 * otherwise, followed by a table of user, host and action. The dictionary only exists after the
 * first AddAction, so DoSubstitutions needs at least one AddAction call made before it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;

namespace zentenix.lapsui.service.Email
{
    internal class NotificationEmail : EmailTemplate
    {
        /// <summary>
        /// Keyed by container ID so that all actions for one container share one heading. It stays
        /// null until AddAction first runs.
        /// </summary>
        private Dictionary<long, NotificationContainer> _containers;

        protected override string TemplateFilename
        {
            get
            {
                return @"email/overlaps_app_notification_l.html";
            }
        }

        private string _subject = "OVERLAPS Notification";
        protected override string Subject
        {
            get
            {
                return _subject;
            }
            set
            {
                _subject = value;
            }
        }

        public NotificationEmail(system.Localization.Language language) : 
            base(language)
        {

        }

        protected override void DoSubstitutions()
        {
            base.DoSubstitutions();

            // The localized title replaces the default subject and also fills {TITLE}.
            Subject = CurrentLanguage.GetString("email_notification_title");
            Template = Template.Replace("{TITLE}", Subject);
            Template = Template.Replace("{CONTENT}", CurrentLanguage.GetString("email_notification_content"));

            // The website address is read from the configuration's email settings. A blank or
            // whitespace value switches every heading to the plain path.
            string overlapsUrl = configuration.Email.WebsiteURL;

            StringBuilder actionSB = new StringBuilder();
            foreach (NotificationContainer container in _containers.Values)
            {
                // Without a website, the heading is the encoded container path, and neither the
                // name nor the ID is shown.
                if (string.IsNullOrWhiteSpace(overlapsUrl))
                {
                    actionSB.AppendFormat(
                        "<div style=\"font-family:Ubuntu, Helvetica, Arial, sans-serif;" +
                        "font-size:13px;line-height:1;text-align:left;color:#000000;\">{0}</div>", 
                        WebUtility.HtmlEncode(container.Path));
                }
                else
                {
                    // With a base URL U and container 42, the link target is U?c=42, the encoded
                    // path becomes the tooltip and the encoded name becomes the link text.
                    actionSB.AppendFormat(
                        "<div style=\"font-family:Ubuntu, Helvetica, Arial, sans-serif;" +
                        "font-size:13px;line-height:1;text-align:left;color:#000000;\">" +
                            "<a href=\"{0}?c={1}\" target=\"_blank\" title=\"{2}\">{3}</a></div>",
                        overlapsUrl, container.ID, WebUtility.HtmlEncode(container.Path), WebUtility.HtmlEncode(container.Name));
                }   // End if (string.IsNullOrWhiteSpace(overlapsUrl))

                actionSB.Append(
                    "<table cellpadding=\"0\" cellspacing=\"0\" width=\"100%\" border=\"0\" " +
                    "style=\"color:#000000;font-family:Ubuntu, Helvetica, Arial, sans-serif;" +
                    "font-size:13px;line-height:22px;table-layout:auto;width:100%;border:none;\">");
                // Each action becomes one row of user, host and right-aligned action text, all
                // HTML-encoded.
                foreach (NotificationData data in container.Actions)
                {
                    actionSB.AppendFormat(
                        "<tr><td>{0}</td><td>{1}</td><td style=\"text-align: right;\">{2}</td></tr>",
                        WebUtility.HtmlEncode(data.Username), WebUtility.HtmlEncode(data.Hostname), WebUtility.HtmlEncode(data.Action));
                }
                actionSB.Append("</table>");
            }

            Template = Template.Replace("{ACTION_LIST}", actionSB.ToString());
        }

        /// <summary>
        /// Collects one action for later rendering. The name and path passed with the first call
        /// for a container ID are kept, and later calls with the same ID only add actions.
        /// </summary>
        public void AddAction(long containerId, string containerName, string path, string username, string hostname, string action, string dateTime)
        {
            if (_containers == null) 
            { 
                _containers = new Dictionary<long, NotificationContainer>();
            }

            if (!_containers.ContainsKey(containerId))
            {
                _containers.Add(containerId, new NotificationContainer
                {
                    ID = containerId,
                    Name = containerName,
                    Path = path,
                    Actions = new List<NotificationData>()
                });
            }

            // The indexer returns a copy of the struct, but Actions holds a reference to the list
            // that is stored in the dictionary. Adding to it therefore changes the stored
            // container.
            _containers[containerId].Actions.Add(new NotificationData
            {
                Username = username, 
                Hostname = hostname,
                Action = action,
                DateTime = dateTime
            });
        }

        /// <summary>
        /// This is a value type, so its fields cannot be changed through the dictionary. Only the
        /// contents of the Actions list change after the container is added.
        /// </summary>
        private struct NotificationContainer
        {
            public long ID;
            public string Name;
            public string Path;
            public List<NotificationData> Actions;
        }

        private struct NotificationData
        {
            public string Username;
            public string Hostname;
            public string Action;
            public string DateTime;
        }
    }
}
