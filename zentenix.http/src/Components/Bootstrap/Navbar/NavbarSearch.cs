/*
 * Renders an inline search group for a navbar: a search input plus optional icon-only submit and
 * clear buttons. The Add methods only create the buttons. PostInitialise writes the input and then
 * whichever buttons exist, reattaching each one to this component's internalStringBuilder before
 * disposing it, so the Add methods must be called before rendering.
 */
using System;
using zentenix.http.Components.Forms;
using zentenix.http.Components.Icons;

namespace zentenix.http.Components.Bootstrap.Navbar
{
    public class NavbarSearch : HTMLComponent
    {
        public string SearchFieldID;
        public string SearchFieldText;

        public Forms.Button SubmitButton;
        public Forms.Button ClearButton;

        public override string ComponentTag => "div";

        protected override bool DeferredInit => true;

        public override bool HasClosingTag => true;

        public NavbarSearch(ComponentAttributes attributes = null) : base(null, attributes) { }

        protected override void PreInitialise()
        {
            base.PreInitialise();

            Attributes.AddClass("form-inline");
        }

        public void AddSubmitButton(string id = null, string name = null, string label = null)
        {
            // The button is built against whatever internalStringBuilder holds at call time, and
            // that builder is replaced in PostInitialise. The label falls back to "Submit" and is
            // shown to screen readers only.
            SubmitButton = new Forms.Button(internalStringBuilder, new ComponentAttributes(id, name, "my-2 my-sm-0"))
            {
                Type = Forms.Button.ButtonType.Button,
                Icon = LineAwesomeIcon.la_search,
                Text = label ?? "Submit",
                Style = Forms.Button.ButtonStyle.Outline_Primary,
                TextForScreenReadersOnly = true,
                IconOnly = true
            };
        }

        public void AddClearButton(string id = null, string name = null, string label = null)
        {
            // Matches the submit button but uses a times icon, a default label of "Clear" and mr-4
            // for spacing before the next element.
            ClearButton = new Forms.Button(internalStringBuilder, new ComponentAttributes(id, name, "my-2 my-sm-0 mr-4"))
            {
                Type = Forms.Button.ButtonType.Button,
                Icon = LineAwesomeIcon.la_times,
                Text = label ?? "Clear",
                Style = Forms.Button.ButtonStyle.Outline_Secondary,
                TextForScreenReadersOnly = true,
                IconOnly = true
            };
        }

        protected override void PostInitialise()
        {
            base.PostInitialise();

            // SearchFieldID becomes the input's ID, and a null SearchFieldText renders as an empty
            // value.
            using (var input = new Input(internalStringBuilder, Input.InputType.Search, new ComponentAttributes(SearchFieldID)))
            {
                input.Value = SearchFieldText ?? "";
                input.Attributes.AddCustomAttribute("aria-label", "Search");
            }

            // The submit button is written before the clear button, so it comes first whichever
            // Add method was called first.
            if (SubmitButton != null)
            {
                SubmitButton.SetStringBuilder(internalStringBuilder, true);
                SubmitButton.Dispose();
            }

            if(ClearButton != null)
            {
                ClearButton.SetStringBuilder(internalStringBuilder, true);
                ClearButton.Dispose();
            }
        }
    }
}
