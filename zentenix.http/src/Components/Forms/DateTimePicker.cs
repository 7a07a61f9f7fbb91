using System;
using System.Text;
using zentenix.system.ExtensionMethods;

namespace zentenix.http.Components.Forms
{
    /// <summary>
    /// A HTML5 date and time picker.
    /// </summary>
    /// <seealso cref="zentenix.http.Components.Forms.InputControl" />
    public class DateTimePicker : InputControl
    {
        /// <summary>
        /// The default is the local time at construction, so a picker always writes a value.
        /// </summary>
        public DateTime Value { get; set; } = DateTime.Now;

        public DateTime Minimum { get; set; } = DateTime.MinValue;

        public DateTime Maximum { get; set; } = DateTime.MaxValue;

        #region Overriden Properties

        /// <summary>
        /// Gets the type of component.
        /// </summary>
        public override string ComponentTag
        {
            get
            {
                return "input";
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
                return false;
            }
        }
        #endregion

        #region Constructor

        /// <summary>
        /// Initialises a new instance of the <see cref="DateTimePicker"/> class.
        /// </summary>
        /// <param name="stringBuilder">The StringBuilder used to add content.</param>
        /// <param name="attributes">Any attributes to apply to the component (Input).</param>
        public DateTimePicker(StringBuilder stringBuilder, ComponentAttributes attributes = null) : base(stringBuilder, attributes)
        {
        }
        #endregion

        #region Overriden Methods

        /// <summary>
        /// Set's component properties.
        /// </summary>
        protected override void SetProperties()
        {
            // The input is typed as text, yet min, max and value still use the yyyy-MM-ddTHH:mm
            // form.
            Attributes.AddClass("form-control");
            Attributes.AddCustomAttribute("type", "text");
            Attributes.AddClass("dtpdatetime");

            // MinValue and MaxValue mean "no bound", so min or max is only written once it has
            // been changed. The format has minute precision, so seconds are dropped.
            if (Minimum != DateTime.MinValue)
            {
                Attributes.AddCustomAttribute("min", Minimum.ToString("yyyy-MM-ddTHH:mm"));
            }
            if (Maximum != DateTime.MaxValue)
            {
                Attributes.AddCustomAttribute("max", Maximum.ToString("yyyy-MM-ddTHH:mm"));
            }

            Attributes.AddCustomAttribute("value", Value.ToString("yyyy-MM-ddTHH:mm"));
        }

        #endregion
    }
}
