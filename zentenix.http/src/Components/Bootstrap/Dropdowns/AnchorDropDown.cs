/*
 * Renders a dropdown whose toggle is a plain link rather than a button, built on DropDownBase. It
 * offers helpers that append checkbox, radio and hidden-value items to the shared Items list, and
 * any of them can mark itself selected through SelectedIndex. When InitialiseHiddenValue has set
 * an ID or a name, PreClose also writes a hidden input whose value mirrors the selected
 * hidden-value item, so the chosen value can travel with a form.
 */
using System.Linq;
using System.Text;
using zentenix.http.Components.Forms;
using zentenix.http.Components.Icons;

namespace zentenix.http.Components.Bootstrap.Dropdowns
{
    public class AnchorDropDown : DropDownBase
    {
        public string AnchorText { get; set; }
        public bool Small { get; set; }

        private string HiddenSelectorName;
        private string HiddenSelectorID;

        public AnchorDropDown(StringBuilder stringBuilder, ComponentAttributes attributes = null) : base(stringBuilder, attributes) { }
        public AnchorDropDown(StringBuilder stringBuilder, string anchorText, ComponentAttributes attributes = null) : this(stringBuilder, attributes)
        {
            AnchorText = anchorText;
        }


        /// <summary>
        /// The classes are added after base.SetProperties, and "small" is added only if Small is
        /// already true when this hook runs.
        /// </summary>
        protected override void SetProperties()
        {
            base.SetProperties();

            Attributes.AddClass("dropdown-link");
            if (Small)
                Attributes.AddClass("small");
        }

        protected override void PostInitialise()
        {
            // The toggle link reuses DropDownID as its element ID, and the data-toggle and aria
            // attributes are what Bootstrap's dropdown script reads. The using block disposes the
            // anchor before base.PostInitialise runs, so the link is written to
            // internalStringBuilder first.
            using (var anchor = new Anchor(internalStringBuilder, "#", new ComponentAttributes(DropDownID, classes: "dropdown-toggle")))
            {
                anchor.Attributes.AddCustomAttribute("data-toggle", "dropdown");
                anchor.Attributes.AddCustomAttribute("aria-haspopup", "true");
                anchor.Attributes.AddCustomAttribute("aria-expanded", "false");
                anchor.Append(AnchorText);
            }


            base.PostInitialise();
        }

        public void AddCheckboxItem(string name, string value, string label, bool active = false)
        {
            var item = new DropDownCheckBox() { Name = name, Value = value, Label = label };

            Items.Add(item);

            // Selection is stored as an index, so the last item added with active=true wins; for
            // example, adding three items with the second and third active leaves SelectedIndex at
            // 2.
            if (active)
                SelectedIndex = Items.Count - 1;
        }

        public void AddRadioItem(string name, string value, string label, bool active = false)
        {
            var item = new AnchorDropDownRadio() { Name = name, Value = value, Label = label };

            Items.Add(item);

            if (active)
                SelectedIndex = Items.Count - 1;
        }

        /// <summary>
        /// prepares a hidden input control for the items to change
        /// </summary>
        public void InitialiseHiddenValue(string name, string id)
        {
            HiddenSelectorName = name;
            HiddenSelectorID = id;
        }

        /// <summary>
        /// dropdown item that will set the value of the above hidden field
        /// </summary>
        public void AddHiddenItemSelector(string label, string value, LineAwesomeIcon icon = LineAwesomeIcon.none, bool active = false)
        {
            var item = new AnchorDropDownHiddenValue() { Label = label, Value = value, Icon = icon };

            Items.Add(item);

            if (active)
                SelectedIndex = Items.Count - 1;
        }

        protected override void PreClose()
        {
            // The input is written unless both the ID and the name are blank, so setting either
            // one is enough.
            if (!(string.IsNullOrWhiteSpace(HiddenSelectorID) && string.IsNullOrWhiteSpace(HiddenSelectorName)))
            using (var input = new Input(internalStringBuilder, Input.InputType.Hidden, new ComponentAttributes(HiddenSelectorID, HiddenSelectorName, "dropdown-hsel-val")))
            {
                // The value falls back to "0" when nothing is selected or when the selected item
                // is a checkbox or radio rather than a hidden-value item.
                input.Value = SelectedIndex >= 0 && Items[SelectedIndex] is AnchorDropDownHiddenValue item ? item.Value : "0";
            }

            base.PreClose();
        }
    }
}
