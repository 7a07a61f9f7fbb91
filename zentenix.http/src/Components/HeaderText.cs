/*
 * A heading element whose level is appended to the tag name "h", so level 2 gives <h2 >…</h2>. The
 * constructor stores the level before calling Initialise. PreClose writes the matching close tag
 * and sets Closed, so the base class doesn't add "</h>".
 */
using System.Text;
using zentenix.http.Components;

namespace zentenix.http.Components
{
    public class HeaderText : HTMLComponent
    {
        public override string ComponentTag
        {
            get
            {
                return "h";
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

        public int Level = 1;

        public HeaderText (StringBuilder stringBuilder, int level = 1, ComponentAttributes attributes = null)
                    : base(stringBuilder, attributes)
        {
            Level = level;
            Initialise();
        }

        protected override void SetProperties()
        {
            // Written right after "<h", before the separating space and the attributes.
            internalStringBuilder.Append(Level);
            base.SetProperties();

        }

        protected override void PreClose()
        {
            base.PreClose();
            internalStringBuilder.AppendFormat("</h{0}>", Level);
            Closed = true;
        }
    }
}
