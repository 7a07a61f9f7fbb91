using System;
using System.Collections.Generic;
using System.Text;
using zentenix.system.ExtensionMethods;

namespace zentenix.http.Components.Forms
{
    

    /// <summary>
    /// Provides an auto-suggest control.
    /// </summary>
    public class AutoSuggest: HTMLComponent
    {
        #region Constructor

        /// <summary>
        /// Initialises a new instance of the <see cref="AutoSuggest"/> class.
        /// </summary>
        /// <param name="stringBuilder">The StringBuilder instance to set content to.</param>
        /// <param name="label">The label to apply to the control.</param>
        /// <param name="attributes">Any attributes to apply to the component; the ID and Name are applied to the Input.</param>
        public AutoSuggest(StringBuilder stringBuilder, string label, ComponentAttributes attributes = null) : base(stringBuilder, attributes)
        {
            // The label text is kept for PostInitialise, where it is rendered only if it is not
            // blank.
            labelText = label;

            // The ID and Name belong to the inner input, not the wrapper div. They are copied out
            // and cleared here so the outer element does not carry them as well.
            inputId = Attributes.ID;
            Attributes.ID = null;

            inputName = Attributes.Name;
            Attributes.Name = null;
        }
        #endregion

        #region Overriden Properties

        /// <summary>
        /// Gets the component tag.
        /// </summary>
        public override string ComponentTag
        {
            get
            {
                return "div";
            }
        }

        /// <summary>
        /// Gets whether initialisation should be done by the derived class.
        /// </summary>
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
        #endregion

        public string Placeholder { get;  set; }

        #region Overridden Methods

        /// <summary>
        /// Sets internal properties, to allow attribute modification
        /// </summary>
        protected override void SetProperties()
        {
            base.SetProperties();

            // These classes are added after the base properties, on the wrapper div.
            Attributes.AddClass("form-group autosuggest autosuggest-static");
        }

        /// <summary>
        /// Sets the control to required.
        /// </summary>
        public void Required()
        {
            // The flag is only read in PostInitialise, so this must be called before that runs.
            inputRequired = true;
        }

        /// <summary>
        /// Add a search item.
        /// </summary>
        /// <param name="item">The item to add.</param>
        public void AddItem(string item)
        {
            suggestListItems.Add(item);
        }

        /// <summary>
        /// Add a search items.
        /// </summary>
        /// <param name="items">The items to add.</param>
        public void AddItems(params string[] items)
        {
            // A null array makes AddRange throw ArgumentNullException.
            suggestListItems.AddRange(items);
        }

        /// <summary>
        /// Called to add content immediately after initialisation.
        /// </summary>
        protected override void PostInitialise()
        {
            base.PostInitialise();

            // A null, empty or whitespace label writes no label at all. Otherwise the label is
            // built with the same ID as the input.
            if (!String.IsNullOrWhiteSpace(labelText))
            {
                using (Label label = new Label(internalStringBuilder, inputId))
                {
                    label.Append(labelText);
                }
            }

            // The input gets fresh attributes holding only the saved ID and Name. Other attributes
            // passed to the constructor stay on the wrapper div.
            using (Input input = new Input(internalStringBuilder, Input.InputType.Text, new ComponentAttributes(inputId, inputName)))
            {
                if (!String.IsNullOrWhiteSpace(Placeholder))
                {
                    input.Placeholder = Placeholder;
                }

                if (inputRequired)
                {
                    input.Required();
                }
            }

            using (Div autocomplete = new Div(internalStringBuilder, new ComponentAttributes()
            {
                Classes = "autosuggest-list"
            }))
            {
                using (Div results = new Div(internalStringBuilder, new ComponentAttributes()
                {
                    Classes = "results"
                }))
                {
                    // Items are rendered in the order added, and duplicates are kept.
                    foreach (string item in suggestListItems)
                    {
                        // Blank or whitespace items are skipped, so they never produce empty
                        // entries. The other items are HTML-encoded before being written.
                        if (!string.IsNullOrWhiteSpace(item))
                        {
                            using (Div suggestResult = new Div(internalStringBuilder, new ComponentAttributes()
                            {
                                Classes = "autosuggest-item"
                            }))
                            {
                                suggestResult.Append(item.HTMLEncode(false));

                            }
                        }
                    }
                }
            }
        }
        #endregion

        private string labelText = "";
        private string inputId;
        private string inputName;
        private bool inputRequired;
        private List<string> suggestListItems = new List<string>();
    }
}
