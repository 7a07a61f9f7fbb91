/*
 * Writes a Bootstrap breadcrumb trail as a nav element that holds an ordered list, appending all
 * markup directly into the shared StringBuilder. The constructor sets the container class and
 * aria-label and initialises at once, and PostInitialise opens the inner list, so each Add method
 * writes its list item inside that list in call order. An item can be a link, plain text, or a
 * dropdown whose menu is built from DropDownItem values, and each item is opened and closed within
 * its own using block. Dispose closes the inner list before handing off to the base component.
 */
using zentenix.http.Components.Icons;
using zentenix.http.Components.Layout;
using System.Text;

namespace zentenix.http.Components.Bootstrap
{
    public class BreadCrumbs : HTMLComponent
    {
        /// <summary>
        /// Inner ordered list created in PostInitialise; it stays open while items are added and is
        /// closed and cleared in Dispose.
        /// </summary>
        private ListOrdered breadcrumbList;

        public override string ComponentTag => "nav";

        protected override bool DeferredInit => true;

        public override bool HasClosingTag => true;

        /// <summary>
        /// One entry of a breadcrumb dropdown menu. When IsHeader is set, only Name is used and is
        /// rendered as a heading; otherwise HREF, Disabled and Icon shape a dropdown-item link.
        /// </summary>
        public struct DropDownItem
        {
            public string Name;
            public string HREF;
            public bool Disabled;
            public bool IsHeader;
            public LineAwesomeIcon Icon;
        }

        /// <summary>
        /// The class and aria-label are added before Initialise so they are already set when the
        /// component initialises; items can be added right after construction.
        /// </summary>
        public BreadCrumbs(StringBuilder stringBuilder, ComponentAttributes attributes = null) : base(stringBuilder, attributes)
        {
            Attributes.AddClass("breadcrumb-container");
            Attributes.AddCustomAttribute("aria-label", "breadcrumb");
            Initialise();
        }

        protected override void PostInitialise()
        {
            base.PostInitialise();
            // Passing the shared builder makes the list write into the same output as the nav,
            // directly after the nav's opening markup.
            breadcrumbList = new ListOrdered(internalStringBuilder, new ComponentAttributes(null,null,"breadcrumb"));
            breadcrumbList.Initialise();
        }


        protected override void Dispose(bool disposing)
        {
            // The null check and reset make a second Dispose call skip the list, which is already
            // closed. The list is disposed before the base so its closing markup comes before the
            // nav's.
            if(breadcrumbList != null)
            {
                breadcrumbList.Dispose();
                breadcrumbList = null;
            }

            base.Dispose(disposing);
        }


        /// <summary>
        /// Writes a linked breadcrumb. head takes precedence over tail, so with both true the item
        /// gets only the root class. A tail item is marked active with aria-current="page" to flag
        /// the current location.
        /// </summary>
        public void AddItem(string href, string name, bool head = false, bool tail=false)
        {
            // This guard appears in every Add method so that items are never written before the
            // inner list exists.
            if (!Initialised)
            {
                Initialise();
            }

            using (ListItem l = new ListItem(internalStringBuilder, new ComponentAttributes(null,null,"breadcrumb-item")))
            {
                if (head)
                {
                    l.Attributes.AddClass("root");
                }
                else if (tail)
                {
                    l.Attributes.AddClass("active");
                    l.Attributes.AddCustomAttribute("aria-current", "page");
                }

                l.Initialise();
                // The anchor is opened after the list item has been initialised, so the link is
                // nested inside the li.
                using (Anchor a = new Anchor(internalStringBuilder,null))
                {
                    a.HREF = href;
                    a.Append(name);
                }
            }
        }

        /// <summary>
        /// Follows the same head and tail rules as AddItem, but appends the name to the list item
        /// as text, with no link.
        /// </summary>
        public void AddInactiveItem(string name, bool head = false, bool tail = false)
        {
            if (!Initialised)
            {
                Initialise();
            }

            using (ListItem l = new ListItem(internalStringBuilder, new ComponentAttributes(null, null, "breadcrumb-item")))
            {
                if (head)
                {
                    l.Attributes.AddClass("root");
                }
                else if (tail)
                {
                    l.Attributes.AddClass("active");
                    l.Attributes.AddCustomAttribute("aria-current", "page");
                }

                l.Append(name);
            }
        }

        /// <summary>
        /// Writes a breadcrumb whose label is itself the dropdown toggle, followed by a menu that
        /// lists linkList in order; an empty linkList gives an empty menu.
        /// </summary>
        public void AddDropdownItem(string name, params DropDownItem[] linkList)
        {
            if (!Initialised)
            {
                Initialise();
            }

            using (ListItem l = new ListItem(internalStringBuilder, new ComponentAttributes(null, null, "breadcrumb-item dropdown")))
            {
                l.Initialise();
                using (Anchor a = new Anchor(internalStringBuilder, "#", new ComponentAttributes(null, null, "dropdown-toggle")))
                {
                    // data-toggle="dropdown" is the attribute Bootstrap's dropdown script uses to
                    // bind this toggle to the dropdown-menu that follows it.
                    a.Attributes.AddCustomAttribute("data-toggle","dropdown");
                    a.Append(name);                    
                }
                using (ListUnordered ul = new ListUnordered(internalStringBuilder, new ComponentAttributes(null, null, "dropdown-menu")))
                {
                    ul.Initialise();
                    foreach(DropDownItem d in linkList)
                    {
                        using (ListItem li = new ListItem(internalStringBuilder))
                        {
                            li.Initialise();
                            // A header entry is rendered as an h6 with the dropdown-header class,
                            // and continue skips the link; leaving the using block still closes
                            // the list item.
                            if (d.IsHeader)
                            {
                                using (HeaderText h = new HeaderText(internalStringBuilder, 6, new ComponentAttributes(null, null, "dropdown-header")))
                                {
                                    h.Append(d.Name);                                    
                                }
                                continue;
                            }
                            using (Anchor a = new Anchor(internalStringBuilder, d.HREF,new ComponentAttributes(null,null,"dropdown-item")))
                            {
                                if (d.Disabled)
                                {
                                    a.Attributes.AddClass("disabled");
                                }
                                // LineAwesomeIcon.none means no icon, so the anchor's icon is set
                                // only for real icons.
                                if(d.Icon != LineAwesomeIcon.none)
                                {
                                    a.Icon = d.Icon;
                                }
                                a.Append(d.Name);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Works like AddDropdownItem, but the label and the toggle are separate. The label links
        /// to target, or is plain text when target is null or whitespace, and a toggle anchor
        /// follows it.
        /// </summary>
        public void AddAnchoredDropdownItem(string name,string target,params DropDownItem[] linkList)
        {
            if (!Initialised)
            {
                Initialise();
            }

            using (ListItem l = new ListItem(internalStringBuilder, new ComponentAttributes(null, null, "breadcrumb-item dropdown")))
            {
                l.Initialise();
                if (string.IsNullOrWhiteSpace(target))
                {
                    l.Append(name);
                }
                else
                {
                    using (Anchor t = new Anchor(internalStringBuilder, target))
                    {
                        t.Append(name);
                    }
                }
                using (Anchor a = new Anchor(internalStringBuilder, "#", new ComponentAttributes(null, null, "dropdown-toggle")))
                {
                    a.Attributes.AddCustomAttribute("data-toggle", "dropdown");                    
                    // Appended as raw markup: the only visible part is a non-breaking space, and
                    // "(children)" is read only by screen readers through the sr-only class.
                    a.Append("&nbsp;<span class=\"sr-only\">(children)</span>");
                }
                using (ListUnordered ul = new ListUnordered(internalStringBuilder, new ComponentAttributes(null, null, "dropdown-menu")))
                {
                    ul.Initialise();
                    foreach (DropDownItem d in linkList)
                    {
                        using (ListItem li = new ListItem(internalStringBuilder))
                        {
                            li.Initialise();
                            if (d.IsHeader)
                            {
                                using (HeaderText h = new HeaderText(internalStringBuilder, 6, new ComponentAttributes(null, null, "dropdown-header")))
                                {
                                    h.Append(d.Name);
                                }
                                continue;
                            }
                            using (Anchor a = new Anchor(internalStringBuilder, d.HREF, new ComponentAttributes(null, null, "dropdown-item")))
                            {
                                if (d.Disabled)
                                {
                                    a.Attributes.AddClass("disabled");
                                }
                                if (d.Icon != LineAwesomeIcon.none)
                                {
                                    a.Icon = d.Icon;
                                }
                                a.Append(d.Name);
                            }
                        }
                    }
                }
            }
        }

    }
}
