/*
 * Writes one nav-tabs list item whose inner markup depends on a mode fixed at construction. The
 * public fields are only stored until the item closes. PreClose then writes one of three things: a
 * tab-toggle link to an in-page pane, a plain link, or a dropdown toggle followed by a menu of the
 * entries collected by AddDropdownItem. All fields and menu entries must therefore be set before
 * the item is disposed.
 */
using System.Text;
using System.Collections.Generic;
using zentenix.http.Components.Icons;
using zentenix.http.Components.Layout;

namespace zentenix.http.Components.Bootstrap.Tabs
{
    public class TabItem : ListItem
    {
        /// <summary>
        /// A menu entry for Dropdown mode, kept until the item closes.
        /// </summary>
        public struct TabDropdownItem
        {
            public string HREFTarget;
            public string Text;
            public LineAwesomeIcon Icon;
        }

        public enum TabMode
        {
            Preloaded,
            Dynamic,
            Dropdown
        }
        /// <summary>
        /// Set once in the constructor; it decides which classes SetProperties adds and which
        /// content PreClose writes.
        /// </summary>
        public readonly TabMode Mode;
        public string ItemID;
        /// <summary>
        /// Link target used in Dynamic mode; the default "#" does not navigate anywhere.
        /// </summary>
        public string HREFTarget="#";
        public string Title;
        public string Text;
        public LineAwesomeIcon Icon;
        public bool Active;

        public List<TabDropdownItem> DropdownItems = new List<TabDropdownItem>();

        public TabItem(StringBuilder stringBuilder, TabMode mode, ComponentAttributes attributes = null) : base(stringBuilder,attributes)
        {
            Mode = mode;
        }        

        protected override void SetProperties()
        {            
            base.SetProperties();
            Attributes.AddClass("nav-item");
            if (Mode == TabMode.Dropdown)
            {
                Attributes.AddClass("dropdown");
            }
        }

        /// <summary>
        /// Throws InvalidOperationException in any mode other than Dropdown. Entries are written in
        /// the order they were added, when the item closes.
        /// </summary>
        public void AddDropdownItem(string text, string href, LineAwesomeIcon icon = LineAwesomeIcon.none)
        {
            if (Mode != TabMode.Dropdown)
            {
                throw new System.InvalidOperationException("Invalid mode for Tab Dropdown.");
            }
            if (!Initialised)
            {
                Initialise();
            }

            DropdownItems.Add(new TabDropdownItem() {
                HREFTarget = href,
                Text = text,
                Icon = icon
            });
        }

        protected override void PreClose()
        {
            base.PreClose();

            // Content is written here, after the base PreClose and before the closing tag, so
            // fields set at any time before disposal take effect.
            switch (Mode)
            {
                case TabMode.Preloaded:
                    preloadModeContent();
                    break;
                case TabMode.Dynamic:
                    dynamicModeContent();
                    break;
                case TabMode.Dropdown:
                    dropdownModeContent();
                    break;
                default:
                    break;
            }
        }

        private void preloadModeContent()
        {
            // The anchor's ID is ItemID plus "-tab", the same value TabPane uses in
            // aria-labelledby; for example, ItemID "info" gives id "info-tab" and href "#info".
            using (Anchor a = new Anchor(internalStringBuilder, $"#{ItemID}",Icon, new ComponentAttributes(ItemID + "-tab",null,"nav-link")))
            {                
                a.Attributes.AddCustomAttribute("data-toggle", "tab");
                a.Attributes.AddCustomAttribute("role", "tab");
                a.Attributes.AddCustomAttribute("aria-controls", ItemID);
                // Only preloaded tabs set aria-selected, because only they carry the tab role.
                if (Active)
                {
                    a.Attributes.AddClass("active");
                    a.Attributes.AddCustomAttribute("aria-selected", "true");
                }
                else
                {
                    a.Attributes.AddCustomAttribute("aria-selected", "false");
                }
                if (!string.IsNullOrWhiteSpace(Title))
                {
                    a.Attributes.AddCustomAttribute("title", Title);
                }
                a.Initialise();
                if (!string.IsNullOrWhiteSpace(Text))
                {
                    a.Append(Text);
                }
            }
        }

        private void dynamicModeContent()
        {
            // Here ItemID is used directly as the anchor ID, without the -tab suffix.
            using (Anchor a = new Anchor(internalStringBuilder,HREFTarget,Icon, new ComponentAttributes(ItemID, null, "nav-link")))
            {
                if (Active)
                {
                    a.Attributes.AddClass("active");                    
                }                
                if (!string.IsNullOrWhiteSpace(Title))
                {
                    a.Attributes.AddCustomAttribute("title", Title);
                }
                a.Initialise();
                if (!string.IsNullOrWhiteSpace(Text))
                {
                    a.Append(Text);
                }
            }
        }

        private void dropdownModeContent()
        {
            // The toggle's href is "#" because clicking it opens the menu rather than navigating.
            using (Anchor a = new Anchor(internalStringBuilder, "#", Icon, new ComponentAttributes(ItemID, null, "nav-link dropdown-toggle")))
            {                
                a.Attributes.AddCustomAttribute("data-toggle", "dropdown");
                a.Attributes.AddCustomAttribute("role", "button");
                a.Attributes.AddCustomAttribute("aria-haspopup", "true");
                a.Attributes.AddCustomAttribute("aria-expanded", "false");

                if (Active)
                {
                    a.Attributes.AddClass("active");
                }
                if (!string.IsNullOrWhiteSpace(Title))
                {
                    a.Attributes.AddCustomAttribute("title", Title);
                }
                a.Initialise();
                if (!string.IsNullOrWhiteSpace(Text))
                {
                    a.Append(Text);
                }
            }

            // The menu is a div that follows the toggle inside the same list item.
            using (Div dropdownArea = new Div(internalStringBuilder, new ComponentAttributes(null, null, "dropdown-menu")))
            {
                foreach (TabDropdownItem tabDropdownItem in DropdownItems)
                {
                    using (Anchor a = new Anchor(internalStringBuilder, tabDropdownItem.HREFTarget, tabDropdownItem.Icon, new ComponentAttributes(null,null,"dropdown-item")))
                    {
                        a.Append(tabDropdownItem .Text);
                    }
                }
            }
        }
    }
}
