/*
 * Shared base for the dropdown components. It renders a wrapper div with a closing tag and sets
 * the direction class in SetProperties. After initialisation it opens a deferred menu div,
 * labelled by DropDownID, which subclasses fill with entries. Subclasses write their toggle before
 * calling base.PostInitialise and add entries afterwards. PreClose disposes the menu container
 * after the base close steps.
 */
using System;
using System.Text;

namespace zentenix.http.Components.Bootstrap
{
    public abstract class DropDownBase : HTMLComponent
    {

        public enum DropDirection
        {
            Down,
            Up,
            Left,
            Right
        }

        #region Common Properties

        public override string ComponentTag
        {
            get
            {
                return "div";
            }
        }

        /// <summary>
        /// Returns true, so initialisation is deferred. The subclasses' Add methods call Initialise
        /// themselves while Initialised is still false.
        /// </summary>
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

        /// <summary>
        /// When null, empty or whitespace, PostInitialise fills this with "bdd" plus a GUID in N
        /// format (32 hex digits, no hyphens), 35 characters in all.
        /// </summary>
        public string DropDownID { get; set; }

        public bool SmallWidth { get; set; }

        public DropDirection Direction { get; set; }

        #endregion

        protected DivDeferred dropDownMenu;

        public DropDownBase(StringBuilder stringBuilder, ComponentAttributes attributes = null)
            : base(stringBuilder, attributes)
        {

        }

        protected override void SetProperties()
        {
            base.SetProperties();

            Attributes.AddClass("d-inline-block");

            // Down, and any value without its own case, gives the dropdown class. Down is also the
            // default because it is the first member.
            switch (Direction)
            {
                case DropDirection.Up: Attributes.AddClass("dropup"); break;
                case DropDirection.Left: Attributes.AddClass("dropleft"); break;
                case DropDirection.Right: Attributes.AddClass("dropright"); break;
                case DropDirection.Down:
                default: Attributes.AddClass("dropdown"); break;
            }
        }

        /// <summary>
        /// The menu's aria-labelledby takes DropDownID as it stands after the fill-in below. The
        /// menu is then initialised so it is open before any entry is added.
        /// </summary>
        protected override void PostInitialise()
        {
            base.PostInitialise();

            if (string.IsNullOrWhiteSpace(DropDownID))
            {
                DropDownID = "bdd" + Guid.NewGuid().ToString("N");
            }

            dropDownMenu = new DivDeferred(internalStringBuilder,
               new ComponentAttributes(attributeClasses: new string[] { "dropdown-menu" }));
            dropDownMenu.Attributes.AddCustomAttribute("aria-labelledby", DropDownID);

            dropDownMenu.Initialise();
        }

        protected override void PreClose()
        {
            base.PreClose();

            dropDownMenu.Dispose();
        }
    }
}
