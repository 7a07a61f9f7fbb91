using System;
using System.Text;

namespace zentenix.http.Components.Layout
{
    /// <summary>
    /// A ul element. Items are added as raw li markup or through InitialiseItem.
    /// </summary>
    public class ListUnordered: HTMLComponent
    {
        #region Overriden Properties

        /// <summary>
        /// Gets the component tag.
        /// </summary>
        public override string ComponentTag
        {
            get
            {
                return "ul";
            }
        }

        /// <summary>
        /// Gets whether initialisation should be done by the derived class.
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
        #endregion

        #region Public Properties

        /// <summary>
        /// Gets or sets the list bullet type.
        /// </summary>
        public ListBulletType BulletType{ get; set; }

        #endregion

        #region Constructor

        /// <summary>
        /// Initialises a new instance of the <see cref="ListUnordered"/> class.
        /// </summary>
        /// <param name="stringBuilder">The StringBuilder used to add content.</param>
        /// <param name="attributes">Any attributes to apply to the component.</param>
        public ListUnordered(StringBuilder stringBuilder, ComponentAttributes attributes = null) : base(stringBuilder, attributes)
        {
        }
#endregion

        #region Overridden Methods

        /// <summary>
        /// Sets internal properties, to allow attribute modification
        /// </summary>
        protected override void SetProperties()
        {
            base.SetProperties();

            // Each bullet type maps to one CSS class, and the same mapping is used for ordered
            // lists. A value without a case adds no class.
            switch (BulletType)
            {
                case ListBulletType.Circle:
                    Attributes.AddClass("list-style-circle");
                    break;
                case ListBulletType.Decimal:
                    Attributes.AddClass("list-style-decimal");
                    break;
                case ListBulletType.DecimalLeadingZero:
                    Attributes.AddClass("list-style-decimal-lz");
                    break;
                case ListBulletType.LowerAlpha:
                    Attributes.AddClass("list-style-lower-alpha");
                    break;
                case ListBulletType.LowerRoman:
                    Attributes.AddClass("list-style-lower-roman");
                    break;
                case ListBulletType.None:
                    Attributes.AddClass("list-style-none");
                    break;
                case ListBulletType.Square:
                    Attributes.AddClass("list-style-square");
                    break;
                case ListBulletType.UpperAlpha:
                    Attributes.AddClass("list-style-upper-alpha");
                    break;
                case ListBulletType.UpperRoman:
                    Attributes.AddClass("list-style-upper-roman");
                    break;
            }



        }
        #endregion

        /// <summary>
        /// Adds an item to the list.
        /// </summary>
        /// <param name="content">The item to add.</param>
        public void AddItem(string content)
        {
            // The first AddItem initialises the list, so its opening tag is written before any
            // item.
            if (!Initialised)
            {
                Initialise();
            }

            // Content is placed inside the li as given, not through a ListItem component.
            AppendFormat("<li>{0}</li>", content);
        }

        /// <summary>
        /// Initialises an item within the list.
        /// </summary>
        public ListItem InitialiseItem(StringBuilder builder)
        {
            // The list is initialised first so that the item's output follows the list's opening
            // tag.
            if (!Initialised)
            {
                Initialise();
            }

            // The item writes to the builder passed in, not to this list's builder, and it carries
            // no attributes. The caller owns it and must dispose it to close the li.
            return new ListItem(builder);
        }
    }
}
