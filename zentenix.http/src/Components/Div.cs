/*
 * A div whose opening tag, with the attributes passed in, is written inside the base constructor,
 * so the attributes must be complete at construction. Disposing it writes </div>. AppendHeader and
 * AppendSmallNote each write a complete child element into the same builder.
 */
using System.Text;

namespace zentenix.http.Components
{
    public class Div : HTMLComponent
    {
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
                return false;
            }
        }

        public override bool HasClosingTag
        {
            get
            {
                return true;
            }
        }

        public Div(StringBuilder stringBuilder, ComponentAttributes attributes = null)
            : base(stringBuilder, attributes)
        {
        }

        public void AppendHeader(string content, int headerSize)
        {
            if (!Initialised)
                Initialise();

            // The using block closes the header at once, so ("Hi", 3) writes <h3 >Hi</h3>.
            using (HeaderText text = new HeaderText(internalStringBuilder, headerSize))
            {
                text.Append(content);
            }
        }

        public void AppendSmallNote(string content)
        {
            if (!Initialised)
                Initialise();

            using (SmallNote note = new SmallNote(internalStringBuilder))
            {
                note.Append(content);
            }
        }
    }
}
