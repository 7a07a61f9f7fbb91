/*
 * Renders the card form for refining an earlier computer search. PostInitialise reads SearchTerm,
 * SearchDescription and LimitToContainer, so they must be set before it runs, and writes in order
 * a required text field posted as "s", a LimitToSearchDropdown for the scope, a "search by" row
 * with a fixed computer-name checkbox and a description checkbox posted as "sdesc", and a submit
 * button.
 */
using zentenix.http.Components;
using zentenix.http.Components.Forms;
using zentenix.http.Components.Layout;
using zentenix.http.DResource;
using zentenix.lapsui.db.LAPSDB.ActiveDirectory;
using zentenix.system.ExtensionMethods;

namespace zentenix.lapsui.service.SpecComponents
{
	class SearchRefineForm : Form
	{
		/// <summary>
		/// Supplies the output buffer for the base form and the language strings for every label.
		/// </summary>
		ResourceBuilder Builder = null;

		public string SearchTerm;
		public bool SearchDescription;
		/// <summary>
		/// A container ID; PostInitialise resets it to 0 when that container does not load.
		/// </summary>
		public long LimitToContainer;

		public SearchRefineForm(ResourceBuilder builder, FormAttributes attributes = null) : base(builder.HTMLContent, attributes) {
			Builder = builder;
		}

		protected override void PreInitialise() {
			base.PreInitialise();
			Attributes.AddClass("card card-body search-refine-form");
		}

		protected override void PostInitialise() {
			base.PostInitialise();

			using(FormGroup fgSearch = new FormGroup(this.internalStringBuilder, new ComponentAttributes() { Class = { "mx-1 my-0" } })) {
				using(Label idLbl = new Label(this.internalStringBuilder, "srf-search")) {
					idLbl.Required();
					idLbl.Append(Builder.GetLanguageString("label_Search"));
				}

				using(Input idSearch = new Input(this.internalStringBuilder, Input.InputType.Text, new ComponentAttributes() { ID = "srf-search", NAME = "s" })) {
					// A blank term leaves the field empty; any other term is HTML-encoded before
					// being placed in the value.
					if(!string.IsNullOrWhiteSpace(SearchTerm)) {
						idSearch.Value = SearchTerm.HTMLEncode();
					}
					idSearch.Required();
				}
			}

			ADContainer limitToContainer = new ADContainer();
			// An unknown ID becomes 0, so the dropdown gets no preselected container and no
			// default limit; example: an ID of 42 that loads is passed as container 42 with the
			// default limit set to true.
			if(!limitToContainer.LoadByID(LimitToContainer)) {
				LimitToContainer = 0;
			}

			//limit to container
			using(Flex limitToFlex = new Flex(this.internalStringBuilder, Flex.FlexContentJustification.Start, Flex.FlexItemAlignment.Center, new ComponentAttributes() { Class = { "py-2" } })) {
				//search dropdown
				using(LimitToSearchDropdown limitToSearchDropdown = new LimitToSearchDropdown(Builder, "ref-search-ou-select", LimitToContainer, (LimitToContainer > 0))) {
				}
			}

			using(Flex searchByFlex = new Flex(this.internalStringBuilder, Flex.FlexContentJustification.Start, Flex.FlexItemAlignment.Center, new ComponentAttributes() { Class = { "py-2" } })) {
				using(Label srByLblLabel = new Label(this.internalStringBuilder, null, new ComponentAttributes() { Class = { "mr-2 mb-0" } })) {
					srByLblLabel.Append(Builder.GetLanguageString("label_SearchBy") + ":");
				}
				// This box is rendered checked, read-only and disabled regardless of any field;
				// only the description box below reflects input.
				using(Checkbox cbSearchHostname = new Checkbox(this.internalStringBuilder, new ComponentAttributes() { ID = "cb-hostname", NAME = "s-hostname", Class = { "my-0 mr-2" } })) {
					cbSearchHostname.Label = Builder.GetLanguageString("label_ComputerName");
					cbSearchHostname.Inline = true;
					cbSearchHostname.Checked = true;
					cbSearchHostname.Attributes.ReadOnly();
					cbSearchHostname.Disabled = true;
					cbSearchHostname.NoMargin = true;
				}
				//search by description checkbox
				using(Checkbox cbSearchDescription = new Checkbox(this.internalStringBuilder, new ComponentAttributes() { ID = "srf-search-inc-desc", NAME = "sdesc", Class = { "my-0 ml-2 mr-0" } })) {
					cbSearchDescription.Label = Builder.GetLanguageString("label_Description");
					cbSearchDescription.Inline = true;
					// Starts checked exactly when SearchDescription is true.
					cbSearchDescription.Checked = SearchDescription;
					cbSearchDescription.NoMargin = true;
				}
			}

			//search button
			using(Div searchSubmit = new Div(this.internalStringBuilder, new ComponentAttributes() { ID = "search-refine-sub", Class = { "text-right" } })) {
				using(Button submit = new Button(this.internalStringBuilder, new ComponentAttributes() { Class = { "btn btn-primary" } })) {
					submit.Type = Button.ButtonType.Submit;
					submit.Text = Builder.GetLanguageString("label_SearchAgain");
					submit.Icon = zentenix.http.Components.Icons.LineAwesomeIcon.SEARCH_SOLID;
				}
			}
		}
	}
}
