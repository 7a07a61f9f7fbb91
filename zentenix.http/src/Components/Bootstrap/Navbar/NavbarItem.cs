/*
 * Renders one navbar entry as an li containing a nav-link anchor with an icon and text; Current
 * adds the active class and a screen-reader "(current)" marker. It is built without a builder and
 * gets one when Navbar writes it.
 */
using System.Linq;
using zentenix.http.Components.Icons;

namespace zentenix.http.Components.Bootstrap.Navbar
{
    public class NavbarItem : HTMLComponent
    {
        public override string ComponentTag => "li";

        protected override bool DeferredInit => true;

        public override bool HasClosingTag => true;

        public string ID { get; set; }
        public string Text { get; set; } = "Unnamed";
        public string Title { get; set; }
        public string LinkTarget { get; set; } = "#";
        /// <summary>
        /// This question-mark default applies only when the item is constructed directly;
        /// Navbar.AddNavbarItem passes its own default of none.
        /// </summary>
        public LineAwesomeIcon Icon { get; set; } = LineAwesomeIcon.la_question;
        public bool Current { get; set; }

        public NavbarItem(ComponentAttributes attributes = null) : base(null, attributes) { }

        protected override void PreInitialise()
        {
            base.PreInitialise();

            Attributes.AddClass("nav-item");

            if (Current)
                Attributes.AddClass("active");
        }

        protected override void PostInitialise()
        {
            base.PostInitialise();

            using (var navLink = new Anchor(internalStringBuilder, new ComponentAttributes(ID, null, "nav-link")))
            {
                navLink.HREF = LinkTarget;
                navLink.Title = Title;

                navLink.Icon = Icon;

                // Text is formatted into the span unencoded, so it may carry markup such as the
                // badge added by AddNavbarItemWithBadge.
                navLink.AppendFormat("<span class=\"nav-link-text\">{0}</span>", Text);

                if (Current)
                    navLink.Append(" <span class=\"sr-only\">(current)</span>");
            }
        }
    }
}
