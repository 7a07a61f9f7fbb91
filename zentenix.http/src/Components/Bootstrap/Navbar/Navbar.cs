/*
 * Renders a Bootstrap navbar as a nav element. Enums choose the expand breakpoint, fixed or sticky
 * placement and colour theme, and SetProperties turns them into classes. PostInitialise writes an
 * optional brand block and then, only when items exist, a collapse toggler button and a
 * collapsible div holding an unordered list. Items are built up front through the AddNavbar
 * helpers without a builder. Each is attached to the navbar's internalStringBuilder and disposed
 * in list order inside that list, so the order of Add calls is the order on the page.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using zentenix.http.Components.Forms;
using zentenix.http.Components.Icons;
using zentenix.http.Components.Layout;

namespace zentenix.http.Components.Bootstrap.Navbar
{
    public class Navbar : HTMLComponent
    {
        /// <summary>
        /// Custom shares the value 0 with NotApplicable, so neither adds a theme class.
        /// </summary>
        public enum NavbarTheme
        {
            NotApplicable = 0,
            Transparent,
            Light,
            Dark,
            Custom = NotApplicable
        }

        /// <summary>
        /// Top has the same value as FixedTop, while Default and StaticToViewport equal
        /// NotApplicable and add no placement class.
        /// </summary>
        public enum NavbarPlacement
        {
            NotApplicable = 0,
            FixedTop,
            FixedBottom,
            StickyTop,
            Top = FixedTop, Default = NotApplicable, StaticToViewport = NotApplicable
        }

        /// <summary>
        /// The aliases share values: AlwaysShown gives navbar-expand-sm, while Yes and
        /// HideMenuOverMediumBreak both give navbar-expand-md. None adds no expand class, so the
        /// menu stays behind the toggler at every width.
        /// </summary>
        public enum ResponsiveBehaviourType
        {
            None = 0,
            Small,
            Medium,
            Large,
            ExtraLarge,
            AlwaysShown = Small, Yes = Medium, HideMenuOverMediumBreak = Medium
        }

        public override string ComponentTag => "nav";

        protected override bool DeferredInit => true;

        public override bool HasClosingTag => true;

        public string CollapseClasses;
        /// <summary>
        /// The default "navbar" is used as the collapse div's ID and as the toggler's data-target
        /// and aria-controls, so two navbars on one page need distinct values.
        /// </summary>
        public string CollapseID = "navbar";
        public string Icon;
        public string IconTitle;
        /// <summary>
        /// When true, Icon is treated as an image URL; when false, its text is written directly
        /// before the title.
        /// </summary>
        public bool IconIsImage = true;
        public string ToggleCollapseHint = "Toggle Navigation";
        public string Title;
        public string TitleLinkTarget;

        public ResponsiveBehaviourType ResponsiveBehaviour;
        public NavbarTheme Theme;
        public NavbarPlacement Placement;

        /// <summary>
        /// The list is public and mutable, and anything in it when PostInitialise runs is rendered,
        /// including items added directly.
        /// </summary>
        public List<HTMLComponent> Items = new List<HTMLComponent>();

        public Navbar(StringBuilder stringBuilder, ComponentAttributes attributes = null) : base(stringBuilder, attributes) { }

        public void AddNavbarItem(HTMLComponent item)
        {
            Items.Add(item);
        }

        /// <summary>
        /// returns a NavbarItem
        /// </summary>
        public NavbarItem AddNavbarItem(string ID = null, string classes = null, string text = null, string title = null, string linkTarget = null, LineAwesomeIcon icon = LineAwesomeIcon.none, bool current = false)
        {
            // Icon defaults to none through this method's parameter, which overrides NavbarItem's
            // own question-mark default.
            var item = new NavbarItem { Text = text, Title = title, LinkTarget = linkTarget, Icon = icon, Current = current };
            item.ID = ID;

            // Blank or null class strings are skipped rather than added as an empty class.
            if (!string.IsNullOrWhiteSpace(classes))
                item.Attributes.AddClass(classes);

            Items.Add(item);

            return item;
        }

        /// <summary>
        /// returns a dropdown item
        /// </summary>
        public NavbarDropdown AddNavbarDropdownItem(string ID, string text, string title, string linkTarget, LineAwesomeIcon icon = LineAwesomeIcon.none, bool current = false, ComponentAttributes attributes = null)
        {
            var item = new NavbarDropdown(attributes) { ID = ID, Text = text, Title = title, LinkTarget = linkTarget, Icon = icon, Current = current };
            Items.Add(item);

            return item;
        }

        /// <summary>
        /// returns a navbar item with badge
        /// </summary>
        public NavbarItem AddNavbarItemWithBadge(string ID, string name, string title, long count, BootstrapColour badgeColour, string linkTarget, LineAwesomeIcon icon = LineAwesomeIcon.none, bool current = false)
        {
            var item = AddNavbarItem(ID, null, name, title, linkTarget, icon, current);
            // Overwrites the text set by AddNavbarItem; for example, name "Inbox" and count 3 give
            // "Inbox <span class="badge …">3</span>", with the badge class taken from
            // BootstrapColourHelper.ColourToBadge.
            item.Text = $"{name} <span class=\"badge {BootstrapColourHelper.ColourToBadge(badgeColour)}\">{count}</span>";

            return item;
        }

        protected override void PreInitialise()
        {
            base.PreInitialise();

            // Runs after base.PreInitialise, so these are added to whatever the base set up.
            Attributes.AddClass("navbar");
            Attributes.AddCustomAttribute("role", "navigation");
        }

        /// <summary>
        /// sets the visual properties of the navbar
        /// </summary>
        protected override void SetProperties()
        {
            base.SetProperties();

            #region responsive behaviour

            // Only one case can match, so at most one navbar-expand-* class is added.
            switch (ResponsiveBehaviour)
            {
                case ResponsiveBehaviourType.Small:
                    {
                        Attributes.AddClass("navbar-expand-sm");

                        break;
                    }
                case ResponsiveBehaviourType.Medium:
                    {
                        Attributes.AddClass("navbar-expand-md");

                        break;
                    }
                case ResponsiveBehaviourType.Large:
                    {
                        Attributes.AddClass("navbar-expand-lg");

                        break;
                    }
                case ResponsiveBehaviourType.ExtraLarge:
                    {
                        Attributes.AddClass("navbar-expand-xl");

                        break;
                    }
            }

            #endregion

            #region placement

            switch (Placement)
            {
                case NavbarPlacement.FixedTop:
                    {
                        Attributes.AddClass("fixed-top");

                        break;
                    }
                case NavbarPlacement.FixedBottom:
                    {
                        Attributes.AddClass("fixed-bottom");

                        break;
                    }
                case NavbarPlacement.StickyTop:
                    {
                        Attributes.AddClass("sticky-top");

                        break;
                    }
            }

            #endregion

            #region theme

            switch (Theme)
            {
                case NavbarTheme.Transparent:
                    {
                        Attributes.AddClass("navbar-transparent");

                        break;
                    }
                case NavbarTheme.Light:
                    {
                        Attributes.AddClass("navbar-light");

                        break;
                    }
                case NavbarTheme.Dark:
                    {
                        Attributes.AddClass("navbar-dark");

                        break;
                    }
            }

            #endregion
        }

        protected override void PostInitialise()
        {
            base.PostInitialise();

            // The whole brand block is skipped when Title is blank, even if Icon is set.
            if (!string.IsNullOrWhiteSpace(Title))
            {
                // Without a link target the brand is a div with heading spacing classes; with one
                // it becomes an anchor pointing at TitleLinkTarget.
                if (string.IsNullOrWhiteSpace(TitleLinkTarget))
                {
                    using (var titleDiv = new Div(internalStringBuilder, new ComponentAttributes(classes: "navbar-brand mb-0 h1")))
                    {
                        if (!string.IsNullOrWhiteSpace(this.Icon))
                        {
                            // IconTitle fills both alt and title through the repeated {1}, and a
                            // null IconTitle becomes an empty string.
                            if (IconIsImage)
                                titleDiv.AppendFormat("<img src=\"{0}\" class=\"logo\" height=\"40px\" alt=\"{1}\" title=\"{1}\">", this.Icon, IconTitle ?? "");
                            else
                                titleDiv.Append(this.Icon.ToString() + " ");
                        }

                        titleDiv.Append(Title);
                    }
                }
                else
                {
                    using (var titleDiv = new Anchor(internalStringBuilder, new ComponentAttributes(classes: "navbar-brand")))
                    {
                        titleDiv.HREF = TitleLinkTarget;
                        if (!string.IsNullOrWhiteSpace(this.Icon))
                        {
                            // Unlike the div branch, a text icon here is appended without a
                            // trailing space.
                            if (IconIsImage)
                                titleDiv.AppendFormat("<img src=\"{0}\" class=\"logo\" height=\"40px\" alt=\"{1}\" title=\"{1}\">", this.Icon, IconTitle ?? "");
                            else
                                titleDiv.Append(this.Icon);
                        }

                        titleDiv.Append(Title);
                    }
                }
            }

            // With no items there is no toggler and no collapse wrapper, so a title-only navbar
            // renders just the brand.
            if (Items != null && Items.Count > 0)
            {
                using (var btn = new Forms.Button(internalStringBuilder, new ComponentAttributes(classes: "navbar-toggler")))
                {
                    btn.Attributes.AddCustomAttribute("data-toggle", "collapse");
                    btn.Attributes.AddCustomAttribute("data-target", $"#{CollapseID}");
                    btn.Attributes.AddCustomAttribute("aria-controls", CollapseID);
                    btn.Attributes.AddCustomAttribute("aria-expanded", "false");
                    btn.Attributes.AddCustomAttribute("aria-label", ToggleCollapseHint);

                    btn.Append("<span class=\"la la-bars\"></span>");
                }

                // CollapseClasses are added before navDiv.Initialise is called. The list is
                // created and initialised only after that call, inside the div's using block.
                using (var navDiv = new DivDeferred(internalStringBuilder, new ComponentAttributes(CollapseID, null, "collapse navbar-collapse")))
                {
                    if (!string.IsNullOrWhiteSpace(CollapseClasses))
                        navDiv.Attributes.AddClass(CollapseClasses);
                    
                    navDiv.Initialise();

                    using (var ul = new ListUnordered(internalStringBuilder, new ComponentAttributes(classes: "navbar-nav w-100")))
                    {
                        ul.Initialise();

                        foreach (var item in Items)
                        {
                            // Items are created without a builder, so each is pointed at the
                            // navbar's internalStringBuilder before it is disposed inside the
                            // list's using block, in list order.
                            item.SetStringBuilder(internalStringBuilder, true);
                            item.Dispose();
                        }
                    }
                }
            }
        }
    }
}
