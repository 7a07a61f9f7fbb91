/*
 * A div whose opening tag waits for the first Append, AppendHeader, Initialise or Dispose, so its
 * Attributes can still change after construction. Otherwise it behaves like Div.
 */
using System.Text;

namespace zentenix.http.Components
{
    public class DivDeferred : Div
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

        public DivDeferred(StringBuilder stringBuilder, ComponentAttributes attributes = null)
            : base(stringBuilder, attributes)
        {
        }
    }
}
