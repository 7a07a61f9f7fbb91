/*
 * A span whose opening tag waits for the first Append, Initialise or Dispose, so Attributes may
 * change until then. E.g. a span with class "x" given "y" writes <span class="x" >y</span>.
 */
using System.Text;

namespace zentenix.http.Components
{
    public class Span : HTMLComponent
    {
        public override string ComponentTag
        {
            get
            {
                return "span";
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

        public Span(StringBuilder stringBuilder, ComponentAttributes attributes = null)
            : base(stringBuilder, attributes)
        {
        }
    }
}
