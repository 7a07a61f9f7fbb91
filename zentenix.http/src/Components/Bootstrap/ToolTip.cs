/*
 * Renders an anchor that triggers a Bootstrap tooltip and shows an optional icon and label as its
 * content. SetProperties writes the role, tabindex, tooltip text and placement attributes, so the
 * properties must be set before initialisation. PreClose appends the icon and the label just
 * before the closing tag.
 */
using zentenix.http.Components.Icons;
using System.Text;

namespace zentenix.http.Components.Bootstrap
{
    public class ToolTip : HTMLComponent
    {
        public enum TipAlignment
        {
            Top,
            Right,
            Bottom,
            Left
        }

        public override string ComponentTag => "a";

        protected override bool DeferredInit => true;

        public override bool HasClosingTag => true;

        /// <summary>
        /// Defaults to Bottom and is mapped to the data-placement attribute.
        /// </summary>
        public TipAlignment Alignment { get; set; } = TipAlignment.Bottom;
        public LineAwesomeIcon Icon { get; set; }
        public string Label { get; set; }
        public string ToolTipText { get; set; }

        public ToolTip(StringBuilder stringBuilder, ComponentAttributes attributes = null) : base(stringBuilder, attributes)
        {}

        protected override void SetProperties()
        {            
            Attributes.AddCustomAttribute("role", "button");
            // tabindex 0 makes the anchor reachable by keyboard, since no href is set here.
            Attributes.AddCustomAttribute("tabindex", "0");
            Attributes.AddCustomAttribute("data-toggle", "tooltip");
            // Label is used as the fallback text only when ToolTipText is blank; otherwise
            // ToolTipText is used, even when both are blank.
            if (string.IsNullOrWhiteSpace(ToolTipText) && !string.IsNullOrWhiteSpace(Label))
            {
                Attributes.AddCustomAttribute("data-title", Label);
            }
            else
            {
                Attributes.AddCustomAttribute("data-title", ToolTipText);
            }
            switch (Alignment)
            {
                case TipAlignment.Bottom:
                    Attributes.AddCustomAttribute("data-placement", "bottom");
                    break;
                case TipAlignment.Left:
                    Attributes.AddCustomAttribute("data-placement", "left");
                    break;
                case TipAlignment.Top:
                    Attributes.AddCustomAttribute("data-placement", "top");                    
                    break;
                case TipAlignment.Right:
                    Attributes.AddCustomAttribute("data-placement", "right");                    
                    break;
            }

            // This component's own attributes are added before the base call.
            base.SetProperties();
        }

        protected override void PostInitialise()
        {
            base.PostInitialise();

        }

        protected override void PreClose()
        {
            base.PreClose();
            // The icon is written before the label; for example, an icon with the label "Help"
            // gives the italic icon markup followed directly by "Help".
            if (Icon != LineAwesomeIcon.none)
            {
                internalStringBuilder.Append(LineAwesome.ToItalic(Icon));
            }
            if (!string.IsNullOrWhiteSpace(Label))
            {
                internalStringBuilder.Append(Label);
            }
        }
    }
}
