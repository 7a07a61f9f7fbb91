/*
 * Modal window that picks a help topic from the GET value "topic" and renders that topic's icon,
 * title and body. ProcessPostAuthInputs reads the value and stores the matching topic in
 * HelpTopic, which WriteBody reads later, so the input step has to run first or the field stays
 * null. Topics are found by scanning every loaded assembly for concrete IHelpTopic types whose
 * HelpTopicAttr ID matches the value, ignoring case. A blank value or no match yields
 * UnknownTopic.
 */
using zentenix.http.Components.Bootstrap;
using zentenix.http.Components.Icons;
using zentenix.http.DResource;
using zentenix.http.Request;
using zentenix.lapsui.db;
using zentenix.resourcemanager;
using zentenix.system;
using zentenix.system.ExtensionMethods;
using zentenix.system.Localization;
using System;
using System.Linq;
using System.Reflection;
using System.Security.Policy;
using System.Text;

namespace zentenix.lapsui.service.Ajax.HelpTopics
{
    [DResourceAttr("help-modal.html", 1, 1)]
    internal class HelpModal : DynamicBootstrapWindowEx
    {
        /// <summary>
        /// Set by ProcessPostAuthInputs and read by WriteBody. Once the input step has run it is
        /// not null, because GetTopic falls back to UnknownTopic.
        /// </summary>
        private IHelpTopic HelpTopic;

        public HelpModal() : base("modal-comp-help", false)
        {
            
        }

        public override void Initialize()
        {
            base.Initialize();

            Title = Builder.GetLanguageString("help_Title");
        }

        private IHelpTopic GetTopic(string topicId)
        {
            if(string.IsNullOrWhiteSpace(topicId)) { return new UnknownTopic(); }
            
            // The scan runs again on every call. A new instance is created from the first matching
            // type in enumeration order, so if two types share an ID, whichever is listed first
            // wins.
            var types = from p in AppDomain.CurrentDomain.GetAssemblies().SelectMany(s => s.GetTypes())
                        where typeof(IHelpTopic).IsAssignableFrom(p) && !p.IsInterface && !p.IsAbstract
                        select p;

            foreach(Type type in types)
            {
                HelpTopicAttr attr = Attribute.GetCustomAttribute(type, typeof(HelpTopicAttr)) as HelpTopicAttr;
                if(attr== null)  { continue; }

                // Case-insensitive comparison, so a request for "Expired" matches the attribute
                // "expired".
                if (string.Compare(attr.ID, topicId, true) != 0) { continue; }

                return (IHelpTopic)Activator.CreateInstance(type);
            }
            return new UnknownTopic();
        }

        public override void ProcessPostAuthInputs()
        {
            string topicId = Builder.RequestData.GetString("topic", null, PostDataType.GET, FilterType.OnlyAlphaNumeric, FilterFlags.AllowWhiteSpace | FilterFlags.SingleSpaces);
            HelpTopic = GetTopic(topicId);
        }

        protected override void WriteBody()
        {
            Language language = null;
            // Without a session language, the language is chosen from the two-letter name of the
            // machine's installed UI culture, for example "en".
            if (Builder.Session == null || Builder.Session.Language == null) { language = new Language(Language.GetFirstLanguageFromTwoLetterName(System.Globalization.CultureInfo.InstalledUICulture.TwoLetterISOLanguageName)); }
            else { language = Builder.Session.Language; }

            using (http.Components.HeaderText header = new http.Components.HeaderText(Builder.HTMLContent, 3, null))
            {
                header.Initialise();
                header.AppendFormat("{0}", HelpTopic.Icon.ToItalic(BootstrapColour.Secondary));
                HelpTopic.Title(Builder.HTMLContent, language);
            }

            using(new http.Components.Div(Builder.HTMLContent, null))
            {
                HelpTopic.Body(Builder.HTMLContent, language);
            }
        }
    }
    
}
