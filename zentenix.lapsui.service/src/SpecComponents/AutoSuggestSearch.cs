/*
 * Renders an auto-suggest input as a single input group followed by two icon buttons: a submit
 * button for the search and a cancel button marked to dismiss a modal. It reuses AutoSuggest's
 * setup, only swapping the wrapper's class, and appends the buttons after the base initialisation
 * has finished.
 */
using zentenix.http.Components;
using zentenix.http.Components.Forms;
using zentenix.http.Components.Icons;
using System;
using System.Text;

namespace zentenix.lapsui.service.SpecComponents
{
    class AutoSuggestSearch : AutoSuggest
    {
        /// <summary>
        /// Set these texts before PostInitialise runs; each is placed in a screen-reader-only span,
        /// so the buttons show only their icons.
        /// </summary>
        public string SearchButtonText = "Search";
        public string CancelButtonText = "Cancel";

        public AutoSuggestSearch(StringBuilder stringBuilder, string label, ComponentAttributes attributes = null) : base(stringBuilder, label, attributes)
        {
        }

        protected override void SetProperties()
        {
            base.SetProperties();

            // Replacing form-group with input-group lets the appended buttons sit on the same row
            // as the text field.
            base.Attributes.RemoveClass(@"form-group");
            base.Attributes.AddClass(@"input-group");
        }

        protected override void PostInitialise()
        {
            base.PostInitialise();

            using (new Div(this.internalStringBuilder, new ComponentAttributes(attributesClass: "input-group-append")))
            {
                using (Button searchButton = new Button(this.internalStringBuilder, new ComponentAttributes(attributesClass: "small-width")))
                {
                    searchButton.Type = Button.ButtonType.Submit;
                    searchButton.Style = Button.ButtonStyle.Primary;
                    searchButton.Icon = LineAwesomeIcon.Search;
                    searchButton.Text = "<span class=\"sr-only\">" + SearchButtonText + "</span>";
                }
                using (Button cancelButton = new Button(this.internalStringBuilder, new ComponentAttributes(attributesClass: "small-width")))
                {
                    cancelButton.Type = Button.ButtonType.Button;
                    cancelButton.Icon = LineAwesomeIcon.Times;
                    cancelButton.Text = "<span class=\"sr-only\">" + CancelButtonText + "</span>";
                    cancelButton.Style = Button.ButtonStyle.SecondaryOutline;
                    cancelButton.Attributes.AddCustomAttribute("data-dismiss", "modal");
                }
            }
        }
    }
}
