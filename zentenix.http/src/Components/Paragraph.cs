/*
 * A p element whose opening tag and attributes are written by the base constructor, so the
 * attributes must be passed in complete. Disposing it writes </p>.
 */
using System.Text;
using zentenix.http.Components;

namespace zentenix.http.Components
{
    public class Paragraph : HTMLComponent
    {
        public override string ComponentTag
        {
            get
            {
                return "p";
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

        public Paragraph(StringBuilder stringBuilder, ComponentAttributes attributes = null)
            : base(stringBuilder, attributes)
        {
        }
    }
}
