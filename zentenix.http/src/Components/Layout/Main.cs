using System.Text;
using zentenix.http.Components.Forms;

namespace zentenix.http.Components.Layout
{
    /// <summary>
    /// A main element that initialises itself when constructed, even though DeferredInit is true.
    /// </summary>
    public class Main : HTMLComponent
    {
        #region Constructor

        /// <summary>
        /// Initialises a new instance of the <see cref="Main"/> class.
        /// </summary>
        /// <param name="stringBuilder">Hte StringBuilder instance.</param>
        public Main(StringBuilder stringBuilder, ComponentAttributes attributes = null) : base(stringBuilder, attributes)
        {
            // The role attribute is added before Initialise, so it is in place before
            // initialisation runs.
            Attributes.AddCustomAttribute("role", "main");
            Initialise();
        }
        #endregion

        #region Overriden Properties

        /// <summary>
        /// Gets the component tag.
        /// </summary>
        public override string ComponentTag
        {
            get
            {
                return "main";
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
    }
}
