using System.Text;

namespace zentenix.http.Components.Layout
{
    /// <summary>
    /// An li element with a closing tag, whose initialisation is deferred to the caller or a
    /// containing list.
    /// </summary>
    public class ListItem: HTMLComponent
    {
        #region Overriden Properties

        /// <summary>
        /// Gets the component tag.
        /// </summary>
        public override string ComponentTag
        {
            get
            {
                return "li";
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

        #region Constructor

        /// <summary>
        /// Initialises a new instance of the <see cref="ListItem"/> class.
        /// </summary>
        /// <param name="stringBuilder">The StringBuilder used to add content.</param>
        /// <param name="attributes">Any attributes to apply to the component.</param>
        public ListItem(StringBuilder stringBuilder, ComponentAttributes attributes = null) : base(stringBuilder, attributes)
        {
            
        }
        #endregion
    }
}
