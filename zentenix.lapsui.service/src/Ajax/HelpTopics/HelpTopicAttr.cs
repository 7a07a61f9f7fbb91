/*
 * Attribute that tags an IHelpTopic class with the ID the help modal compares against the
 * requested topic.
 */
using zentenix.http.Components.Icons;
using zentenix.system.Localization;
using System;

namespace zentenix.lapsui.service.Ajax.HelpTopics
{
    internal class HelpTopicAttr : System.Attribute
    {
        public string ID { get; private set; }

        public HelpTopicAttr(string id)
        {
            ID = id;
        }
    }    
}
