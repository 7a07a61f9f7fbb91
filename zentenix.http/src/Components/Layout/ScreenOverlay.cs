/*
 * Renders a full-screen overlay message as nested div elements. The constructor, or a factory
 * method, fixes the overlay type and icon. SetProperties turns the type and the two close flags
 * into classes. PostInitialise opens the inner wrapper, writes the icon block and leaves the text
 * wrappers open, and PreClose ends those wrappers before the overlay's own tag closes. Content
 * appended between initialisation and closing therefore lands inside the innermost text div, and
 * the three private Div fields carry the open wrappers from PostInitialise to PreClose.
 */
using System;
using System.Text;
using zentenix.http.Components.DataTables;
using zentenix.http.Components.Icons;

namespace zentenix.http.Components.Layout
{
    /// <summary>
    /// Creates a full page (absolutely positioned) screen overlay message 
    /// display (success/info/warning/error).
    /// </summary>
    public class ScreenOverlay : HTMLComponent
    {
        #region Constructor

        /// <summary>
        /// Initialises a new instance of the <see cref="ScreenOverlay"/> class.
        /// </summary>
        /// <param name="stringBuilder">The StringBuilder for output.</param>
        /// <param name="type">The <see cref="OverlayType"/></param>
        /// <param name="icon">Thecomponent icon.</param>
        /// <param name="attributes">Any attributes.</param>
        public ScreenOverlay(StringBuilder stringBuilder, OverlayType type, Icons.LineAwesomeIcon icon, ComponentAttributes attributes = null) : base(stringBuilder, attributes)
        {
            Type = type;
            Icon = icon;
        }
        #endregion

        #region Factory Methods

        /// <summary>
        /// Creates a success overlay.
        /// </summary>
        public static ScreenOverlay Success(StringBuilder stringBuilder, ComponentAttributes attributes = null)
        {
            // Each factory only pairs a type with its standard icon. Callers can still change
            // Icon, Type or the close flags before the overlay initialises, because SetProperties
            // and PostInitialise read the fields then.
            return new ScreenOverlay(stringBuilder, OverlayType.Success, Icons.LineAwesomeIcon.la_check, attributes);
        }

        /// <summary>
        /// Creates an info overlay.
        /// </summary>
        public static ScreenOverlay Info(StringBuilder stringBuilder, ComponentAttributes attributes = null)
        {
            return new ScreenOverlay(stringBuilder, OverlayType.Info, Icons.LineAwesomeIcon.la_info_circle, attributes);
        }

        /// <summary>
        /// Creates a warning overlay.
        /// </summary>
        public static ScreenOverlay Warning(StringBuilder stringBuilder, ComponentAttributes attributes = null)
        {
            return new ScreenOverlay(stringBuilder, OverlayType.Warning, Icons.LineAwesomeIcon.la_exclamation_circle, attributes);
        }

        /// <summary>
        /// Creates an error overlay.
        /// </summary>
        public static ScreenOverlay Error(StringBuilder stringBuilder, ComponentAttributes attributes = null)
        {
            return new ScreenOverlay(stringBuilder, OverlayType.Error, Icons.LineAwesomeIcon.la_exclamation_triangle, attributes);
        }

        /// <summary>
        /// Creates a danger overlay.
        /// </summary>
        public static ScreenOverlay Danger(StringBuilder stringBuilder, ComponentAttributes attributes = null)
        {
            return new ScreenOverlay(stringBuilder, OverlayType.Danger, Icons.LineAwesomeIcon.la_exclamation_triangle, attributes);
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
                return "div";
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

        #region Overridden Methods

        /// <summary>
        /// Sets internal properties, to allow attribute modification
        /// </summary>
        protected override void SetProperties()
        {
            base.SetProperties();

            Attributes.AddClass("screen-overlay auto-launch");

            // ClickToClose and TimeoutClose both default to true, so both classes are present
            // unless the caller clears the fields first.
            if (ClickToClose)
            {
                Attributes.AddClass("click-to-close");
            }

            if (TimeoutClose)
            {
                Attributes.AddClass("timeout-close");
            }

            switch (Type)
            {
                case OverlayType.Success:
                    Attributes.AddClass("success");
                    break;

                case OverlayType.Info:
                    Attributes.AddClass("info");
                    break;

                case OverlayType.Warning:
                    Attributes.AddClass("warning");
                    break;

                // Error and Danger fall through to the same class, and their factories use the
                // same icon, so the two types render identically.
                case OverlayType.Error:
                case OverlayType.Danger:
                    Attributes.AddClass("danger");
                    break;
            }
        }

        /// <summary>
        /// Called to add content immediately after initialisation.
        /// </summary>
        protected override void PostInitialise()
        {
            base.PostInitialise();

            // innerDiv is not disposed here. It must stay open to enclose both the icon block and
            // the text blocks, and PreClose ends it.
            innerDiv = new Div(internalStringBuilder, new ComponentAttributes() { Classes = "overlay-inner" });

            using (Div iconDiv = new Div(internalStringBuilder, new ComponentAttributes() { Classes = "overlay-icon" }))
            {
                // An icon of 0 makes ToItalic return an empty string, which leaves an empty
                // overlay-icon div.
                iconDiv.Append(Icon.ToItalic());
            }

            contentDiv = new Div(internalStringBuilder, new ComponentAttributes() { Classes = "overlay-text"});

            // textDiv carries no classes. As the last Div opened, it receives whatever is written
            // to the overlay before PreClose.
            textDiv = new Div(internalStringBuilder);
        }

        protected override void PreClose()
        {
            base.PreClose();

            // Ends the wrappers innermost first (text, then content, then inner) so their closing
            // tags nest correctly; any other order yields mismatched markup. All three must have
            // been opened by PostInitialise, because each is dereferenced without a null check.
            // Nulling each afterwards drops the reference to a Div that has already ended.
            textDiv.Dispose();
            textDiv = null;

            contentDiv.Dispose();
            contentDiv = null;

            innerDiv.Dispose();
            innerDiv = null;
        }
        #endregion

        public enum OverlayType
        {
            Success = 0,
            Info = 1,
            Warning = 2,
            Error = 3,
            Danger = 4
        }

        /// <summary>
        /// Every constructor call sets Type, and the constructor argument always replaces Icon's
        /// initial value.
        /// </summary>
        public OverlayType Type;
        public bool ClickToClose = true;
        public bool TimeoutClose = true;
        public Icons.LineAwesomeIcon Icon = Icons.LineAwesomeIcon.la_check;
        
        private Div innerDiv;
        private Div contentDiv;
        private Div textDiv;
    }
}
