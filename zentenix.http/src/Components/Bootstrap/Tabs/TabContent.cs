/*
 * A div with the tab-content class that is opened at construction. AddPane writes TabPane elements
 * into the same builder and leaves each one open for the caller to fill and dispose.
 */
using System.Text;

namespace zentenix.http.Components.Bootstrap.Tabs
{
    public class TabContent : DivDeferred
    {
        public TabContent(StringBuilder stringBuilder, ComponentAttributes attributes = null) : base(stringBuilder, attributes)
        {
            Attributes.AddClass("tab-content");
            Initialise();
        }

        /// <summary>
        /// tabId becomes the pane's ID, which TabPane requires.
        /// </summary>
        public TabPane AddPane(string tabId, bool active=false)
        {
            return new TabPane(internalStringBuilder, active, new ComponentAttributes(tabId));
        }

        public TabPane AddPane(bool active, ComponentAttributes attributes)
        {
            return new TabPane(internalStringBuilder, active, attributes);
        }
    }
}
