/*
 * Attribute set for a form element. The action, autocomplete, role, inline and target settings are
 * kept as properties and turned into custom attributes and a class only when GetAttributes runs,
 * just before the base class writes and locks everything. These properties aren't guarded by the
 * lock themselves, but changes made after the form is written don't reach the output.
 */
using System.Text;
using zentenix.http.Components.Forms;

namespace zentenix.http.Components
{
    public class FormAttributes : ComponentAttributes
    {
        public enum FormTarget
        {
            Self,
            Blank,
            Parent,
            Top
        }

        public string Action { get; set; }
        public bool DisableAutoComplete { get; set; }
        public string Role { get; set; }
        public bool Inline { get; set; }
        public FormTarget Target { get; set; }
        public Form.PostMethod? Method { get; set; }

        public FormAttributes()
            : base()
        {
            Action = null;
            DisableAutoComplete = false;
            Role = null;
            Target = FormTarget.Self;
        }

        /// <summary>
        /// Target keeps the enum default, Self, which writes no target attribute.
        /// </summary>
        public FormAttributes(string id = null, string name = null, string action = null, params string[] classes)
            : base(id, name, classes)
        {
            Action = action;
        }

        /// <summary>
        /// The first non-null of the three arrays becomes the class list; if all three are null,
        /// the list stays empty.
        /// </summary>
        public FormAttributes(string id = null, string name = null, string action = null, string[] classList = null, string[] classNames = null, string[] htmlClass = null)
            : this(id, name, action, classList ?? classNames ?? htmlClass ?? new string[0])
        {
        }

        public FormAttributes(Form.PostMethod method, string id = null, string name = null, string action = null, params string[] classes)
            : base(id, name, classes)
        {
            Action = action;
            Method = method;
        }

        /// <summary>
        /// These additions must come before the base call, because base.GetAttributes locks the set
        /// and any later AddCustomAttribute or AddClass call would throw.
        /// </summary>
        public override void GetAttributes(StringBuilder stringBuilder)
        {
            if (!string.IsNullOrWhiteSpace(Action))
                base.AddCustomAttribute("action", Action);

            if (DisableAutoComplete == true)
                base.AddCustomAttribute("autocomplete", "off");

            if (!string.IsNullOrWhiteSpace(Role))
                base.AddCustomAttribute("role", Role);

            if (Inline)
                this.AddClass("form-inline");

            switch (Target)
            {
                case FormTarget.Blank:
                    base.AddCustomAttribute("target", "_blank");
                    break;

                case FormTarget.Parent:
                    base.AddCustomAttribute("target", "_parent");
                    break;

                case FormTarget.Top:
                    base.AddCustomAttribute("target", "_top");
                    break;
            }

            base.GetAttributes(stringBuilder);
        }
    }
}
