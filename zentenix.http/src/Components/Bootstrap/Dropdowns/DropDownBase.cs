/*
 * Builds a dropdown as an HTML component that writes into a shared StringBuilder. Callers add
 * anchors, dividers and headers to Items, and one entry may be marked active. SetProperties fixes
 * the dropdown id and the direction class, and PostInitialise opens the menu div labelled by that
 * id. PreClose then optionally sorts the entries, has each write itself with an active flag, and
 * disposes the menu. Items is set to null once rendered, so entries can only be added before
 * PreClose runs.
 */
namespace zentenix.http.Components.Bootstrap.Dropdowns
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using zentenix.http.Components.Icons;

    public abstract class DropDownBase : HTMLComponent
    {
        /// <summary>
        /// Taken from the ID attribute or generated in SetProperties; the menu's aria-labelledby
        /// points at it.
        /// </summary>
        protected string DropDownID;
        /// <summary>
        /// Kept in add order until PreClose; dividers and headers take index slots too, so they
        /// shift the positions SelectedIndex refers to.
        /// </summary>
        protected List<DropDownItem> Items = new List<DropDownItem>();
        /// <summary>
        /// Created in PostInitialise and disposed at the end of PreClose, with every item written
        /// between those two calls.
        /// </summary>
        protected DivDeferred dropDownMenu;

        public enum DropDirection
        {
            Down,
            Up,
            Left,
            Right
        }

        public override string ComponentTag
        {
            get
            {
                return "div";
            }
        }

        protected override bool DeferredInit
        {
            get
            {
                return true;
            }
        }

        public override bool HasClosingTag
        {
            get
            {
                return true;
            }
        }

        public bool SmallWidth { get; set; }

        public DropDirection Direction { get; set; }

        /// <summary>
        /// When true, PreClose orders the entries by their ToString text before writing them.
        /// </summary>
        public bool Sorted { get; set; }

        /// <summary>
        /// Index into Items of the entry rendered as active; -1 means none. When Sorted, it follows
        /// that entry to its sorted position.
        /// </summary>
        public int SelectedIndex { get; set; } = -1;

        public DropDownBase(StringBuilder stringBuilder, ComponentAttributes attributes = null) : base(stringBuilder, attributes)
        {

        }

        protected override void SetProperties()
        {
            // With no ID set, a new one is made from "bdd" and the GUID's 32 hex digits. A given
            // ID is moved here and cleared before base.SetProperties runs, so it stays on the
            // dropdown id rather than the outer div's attributes.
            if (String.IsNullOrWhiteSpace(this.Attributes.ID))
            {
                this.DropDownID = "bdd" + Guid.NewGuid().ToString("N");
            }
            else
            {
                this.DropDownID = this.Attributes.ID;
                this.Attributes.ID = null;
            }

            base.SetProperties();

            this.Attributes.AddClass("d-inline-block");

            // Down is the enum's first value, so an unset Direction gets "dropdown" through the
            // default branch.
            switch (this.Direction)
            {
                case DropDirection.Up:
                    this.Attributes.AddClass("dropup");
                    break;
                case DropDirection.Left:
                    this.Attributes.AddClass("dropleft");
                    break;
                case DropDirection.Right:
                    this.Attributes.AddClass("dropright");
                    break;
                default:
                    this.Attributes.AddClass("dropdown");
                    break;
            }
        }

        protected override void PostInitialise()
        {
            base.PostInitialise();

            // The menu div gets the "dropdown-menu" class and is labelled by DropDownID, which
            // SetProperties must already have set.
            this.dropDownMenu = new DivDeferred(this.internalStringBuilder, new ComponentAttributes(null, null, "dropdown-menu"));
            this.dropDownMenu.Attributes.AddCustomAttribute("aria-labelledby", this.DropDownID);
            this.dropDownMenu.Initialise();
        }

        public void AddMenuItem(string text, string href, LineAwesomeIcon icon)
        {
            this.AddMenuItem(text, href, String.Empty, String.Empty, icon, false);
        }

        public void AddMenuItem(string text, string href, LineAwesomeIcon icon, bool active)
        {
            this.AddMenuItem(text, href, String.Empty, String.Empty, icon, active);
        }

        public void AddMenuItem(string text, string href, string id, string classes, LineAwesomeIcon icon)
        {
            this.AddMenuItem(text, href, id, classes, icon, false);
        }

        public void AddMenuItem(string text, string href, string id, string classes, LineAwesomeIcon icon, bool active)
        {
            DropDownAnchor menuItem = new DropDownAnchor()
            {
                Label = text,
                HREF = href,
                Icon = icon
            };
            // An empty classes string is passed through as it is. A non-empty id is set on the
            // anchor.
            menuItem.Attributes.AddClass(classes);
            if (!String.IsNullOrEmpty(id))
            {
                menuItem.Attributes.ID = id;
            }

            this.Items.Add(menuItem);

            // Count - 1 is the index of the entry just added; for the third entry it is 2. A later
            // active entry replaces an earlier one.
            if (active)
            {
                this.SelectedIndex = this.Items.Count - 1;
            }
        }

        public void AddMenuItem(string text, string href, LineAwesomeBrand icon)
        {
            this.AddMenuItem(text, href, String.Empty, String.Empty, icon, false);
        }

        public void AddMenuItem(string text, string href, LineAwesomeBrand icon, bool active)
        {
            this.AddMenuItem(text, href, String.Empty, String.Empty, icon, active);
        }

        public void AddMenuItem(string text, string href, string id, string classes, LineAwesomeBrand icon, bool active)
        {
            DropDownAnchor menuItem = new DropDownAnchor()
            {
                Label = text,
                HREF = href,
                Brand = icon
            };
            menuItem.Attributes.AddClass(classes);
            if (!String.IsNullOrEmpty(id))
            {
                menuItem.Attributes.ID = id;
            }

            this.Items.Add(menuItem);

            if (active)
            {
                this.SelectedIndex = this.Items.Count - 1;
            }
        }

        public void AddMenuItem(string text, string href, LineAwesomeIcon icon, ComponentAttributes attributes)
        {
            this.AddMenuItem(text, href, icon, String.Empty, attributes);
        }

        /// <summary>
        /// The overloads that take ComponentAttributes hand them to the anchor and never change
        /// SelectedIndex.
        /// </summary>
        public void AddMenuItem(string text, string href, LineAwesomeIcon icon, string title, ComponentAttributes attributes)
        {
            DropDownAnchor menuAnchor = new DropDownAnchor(attributes)
            {
                Label = text,
                HREF = href,
                Icon = icon,
                Title = title
            };

            this.Items.Add(menuAnchor);
        }

        public void AddMenuItem(string text, string href, LineAwesomeBrand icon, ComponentAttributes attributes)
        {
            this.AddMenuItem(text, href, icon, String.Empty, attributes);
        }

        public void AddMenuItem(string text, string href, LineAwesomeBrand icon, string title, ComponentAttributes attributes)
        {
            DropDownAnchor menuAnchor = new DropDownAnchor(attributes)
            {
                Label = text,
                HREF = href,
                Brand = icon,
                Title = title
            };

            this.Items.Add(menuAnchor);
        }

        public void AddDivider()
        {
            this.Items.Add(new DropDownDivider());
        }

        public void AddHeader(string headerText)
        {
            this.Items.Add(new DropDownHeader() { HeaderText = headerText });
        }

        protected override void PreClose()
        {
            base.PreClose();

            // Sorting uses each item's ToString, and happens after SelectedIndex was set, so the
            // index is moved to where the active item lands.
            if (this.Sorted)
            {
                // With SelectedIndex -1 or out of range, ElementAtOrDefault returns null;
                // IndexOf(null) then gives -1, so nothing is active. Example: entries "B","A" with
                // SelectedIndex 0 keep B, which sorts to index 1.
                DropDownItem selected = this.Items.ElementAtOrDefault(this.SelectedIndex);
                this.Items = this.Items.OrderBy(o => o.ToString()).ToList();
                this.SelectedIndex = this.Items.IndexOf(selected);
            }

            // Each entry writes itself into the shared builder, and only the one at SelectedIndex
            // gets true.
            for (int x = 0; x < this.Items.Count; x++)
            {
                this.Items[x].GetItem(this.internalStringBuilder, (this.SelectedIndex == x));
            }
            // Once cleared and nulled, the list cannot take more entries, so any AddMenuItem call
            // after this point would throw.
            this.Items.Clear();
            this.Items = null;

            this.dropDownMenu.Dispose();
        }
    }
}
