/*
 * Writes a Bootstrap nav-tabs list and its tab items. Preloaded and Ajax tabs are created,
 * configured and closed in a single call, and closing is when TabItem writes their links. A
 * dropdown tab is returned still open, so the caller can add menu entries before disposing it.
 */
using System.Text;
using zentenix.http.Components.Icons;

namespace zentenix.http.Components.Bootstrap.Tabs
{
    public class TabControl : HTMLComponent
    {        

        public override string ComponentTag => "ul";

        /// <summary>
        /// Unlike most of these components this one is not deferred, yet each Add method still
        /// calls Initialise when needed.
        /// </summary>
        protected override bool DeferredInit => false;

        public override bool HasClosingTag => true;

        public TabControl(StringBuilder stringBuilder,ComponentAttributes attributes = null):base(stringBuilder,attributes)
        {}

        protected override void SetProperties()
        {
            base.SetProperties();
            Attributes.AddCustomAttribute("role", "navigation");
            Attributes.AddClass("nav nav-tabs");
        }

        /// <summary>
        /// tabId should match a TabPane ID; the tab's link points at "#tabId".
        /// </summary>
        public void AddPreLoadedTab(string text,string tabId,LineAwesomeIcon icon = LineAwesomeIcon.none, bool active=false,string title=null)
        {
            if (!Initialised)
            { Initialise(); }

            using (TabItem tab = new TabItem(internalStringBuilder, TabItem.TabMode.Preloaded))
            {
                tab.ItemID = tabId;
                tab.Icon = icon;
                tab.Active = active;
                tab.Title = title;
                tab.Text = text;
            }
        }

        /// <summary>
        /// linkId becomes the anchor's ID and href becomes the link target; no tab toggle attribute
        /// is set.
        /// </summary>
        public void AddAjaxTab(string text, string linkId, LineAwesomeIcon icon = LineAwesomeIcon.none, string href = "#", bool active = false, string title = null)
        {
            if (!Initialised)
            { Initialise(); }

            using (TabItem tab = new TabItem(internalStringBuilder, TabItem.TabMode.Dynamic))
            {
                tab.ItemID = linkId;
                tab.HREFTarget = href;
                tab.Icon = icon;
                tab.Active = active;
                tab.Title = title;
                tab.Text = text;
            }
        }

        /// <summary>
        /// The caller owns the returned tab and must dispose it after the AddDropdownItem calls,
        /// because its menu is written when it closes.
        /// </summary>
        public TabItem AddDropdownTab(string text,LineAwesomeIcon icon = LineAwesomeIcon.none, bool active = false)
        {
            if (!Initialised)
            { Initialise(); }

            TabItem tab = new TabItem(internalStringBuilder, TabItem.TabMode.Dropdown);
            tab.Icon = icon;
            tab.Active = active;
            tab.Text = text;

            tab.Initialise();

            return tab;
        }
        
    }
}
