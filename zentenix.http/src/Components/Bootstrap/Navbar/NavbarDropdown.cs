/*
 * Renders a navbar list item that holds a Bootstrap dropdown: a toggle link followed by a menu
 * div. Menu entries are collected as Anchor components through AddDropdownItem. Like the navbar's
 * own items, they are attached to this component's internalStringBuilder and disposed one by one
 * inside the menu div when PostInitialise runs.
 */
using System.Collections.Generic;
using System.Linq;
using zentenix.http.Components.Icons;

namespace zentenix.http.Components.Bootstrap.Navbar
{
    public class NavbarDropdown : HTMLComponent
    {
        public override string ComponentTag => "li";

        protected override bool DeferredInit => true;

        public override bool HasClosingTag => true;

        public string ID { get; set; }
        public string Title { get; set; }
        public string Text { get; set; } = "Unnamed";
        public string LinkTarget { get; set; } = "#";
        public LineAwesomeIcon Icon { get; set; } = LineAwesomeIcon.la_question;
        public bool Current { get; set; }
        public bool DropUp { get; set; }
        public bool DropdownAlignRight { get; set; }

        /// <summary>
        /// Anchors stay here, not yet written, until PostInitialise.
        /// </summary>
        private readonly List<Anchor> dropdownItems = new List<Anchor>();

        public NavbarDropdown(ComponentAttributes attributes = null) : base(null, attributes) { }

        public void AddDropdownItem(Anchor item)
        {
            item.Attributes.AddClass("dropdown-item");
            dropdownItems.Add(item);
        }

        public void AddDropdownItem(string text, string href, LineAwesomeIcon icon = LineAwesomeIcon.none, string title = null, ComponentAttributes attributes = null)
        {
            // The anchor is created with no builder and gets one only when the dropdown writes it.
            // It then goes through the Anchor overload, so both paths share the same handling.
            var item = new Anchor(null, href, icon, attributes) { Text = text, Title = title };
            item.Attributes.AddClass("dropdown-item");
            AddDropdownItem(item);
        }

        protected override void PreInitialise()
        {
            base.PreInitialise();

            Attributes.AddClass("nav-item");
            if (Current)
                Attributes.AddClass("active");

            // The dropup and dropdown classes are exclusive, and DropUp chooses which way
            // Bootstrap opens the menu.
            if (DropUp)
                Attributes.AddClass("dropup");
            else
                Attributes.AddClass("dropdown");

        }

        protected override void PostInitialise()
        {
            base.PostInitialise();

            // ID goes on the toggle link, and the menu below refers back to it through
            // aria-labelledby.
            using (var ddBtn = new Anchor(internalStringBuilder, new ComponentAttributes(ID, null, "nav-link dropdown-toggle")))
            {
                ddBtn.HREF = LinkTarget;
                ddBtn.Title = Title;
                ddBtn.Attributes.AddCustomAttribute("role", "button");
                ddBtn.Attributes.AddCustomAttribute("data-toggle", "dropdown");
                ddBtn.Attributes.AddCustomAttribute("aria-haspopup", "true");
                ddBtn.Attributes.AddCustomAttribute("aria-expanded", "false");


                ddBtn.Icon = Icon;

                // Text is inserted unencoded and followed by a non-breaking space.
                ddBtn.AppendFormat("<span class=\"nav-link-text\">{0}</span>&nbsp;", Text);
                // The sr-only span gives screen readers a "(current)" marker that is not shown on
                // screen.
                if (Current)
                    ddBtn.Append(" <span class=\"sr-only\">(current)</span>");
            }

            using (var ddDiv = new DivDeferred(internalStringBuilder, new ComponentAttributes(classes: "dropdown-menu")))
            {
                ddDiv.Attributes.AddCustomAttribute("aria-labelledby", ID);

                // Right alignment is applied only when DropdownAlignRight is set.
                if (DropdownAlignRight)
                    ddDiv.Attributes.AddClass("dropdown-menu-right");
                
                ddDiv.Initialise();

                // The order of AddDropdownItem calls is the order of entries in the menu.
                foreach (var item in dropdownItems)
                {
                    item.SetStringBuilder(internalStringBuilder, true);
                    item.Dispose();
                }
            }

        }
    }
}
