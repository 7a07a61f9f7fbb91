using System;
using System.Linq;
using System.Text;

namespace zentenix.http.Components.Forms
{
    public class AjaxAutoSuggest : HTMLComponent
    {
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

        #region Constructor

        /// <summary>
        /// Initialises a new instance of the <see cref="AjaxAutoSuggest"/> class.
        /// </summary>
        /// <param name="stringBuilder">The StringBuilder instance to set content to.</param>
        /// <param name="label">The label to apply to the control.</param>
        /// <param name="inputId">The identifier of the Input.</param>
        /// <param name="dataSource">The source of the suggestion data.</param>
        /// <param name="attributes">Any attributes to apply to the component (DIV).</param>
        public AjaxAutoSuggest(StringBuilder stringBuilder, string label, string inputId, string dataSource, ComponentAttributes attributes = null) : base(stringBuilder, attributes)
        {
            if (string.IsNullOrWhiteSpace(label))
            {
                throw new System.ArgumentNullException("A Label is required.");
            }

            if (string.IsNullOrWhiteSpace(inputId))
            {
                throw new System.ArgumentNullException("An Input ID is required.");
            }

            if (string.IsNullOrWhiteSpace(dataSource))
            {
                throw new System.ArgumentNullException("A Data Source is required.");
            }

            labelText = label;

            this.inputId = inputId;

            if (attributes == null || string.IsNullOrWhiteSpace(attributes.Name))
            {
                inputName = Guid.NewGuid().ToString("N");
            }
            else
            {
                inputName = attributes.Name;
                // Remove; within autosuggest input name and id match
                attributes.Name = null;
            }
            
            this.dataSource = dataSource;
        }
        #endregion

        #region Overridden Methods

        /// <summary>
        /// Sets internal properties, to allow attribute modification
        /// </summary>
        protected override void SetProperties()
        {
            base.SetProperties();

            Attributes.AddClass("form-group autosuggest autosuggest-ajax");

            Attributes.AddCustomAttribute("data-source", dataSource);

            Attributes.AddCustomAttribute("data-control", inputId);

            Attributes.AddCustomAttribute("data-minchars", MinChars.ToString());

            if(Autocomplete != AutoCompleteValues.Unspecified)
            {
                // Aliases share a value with the member declared first, whose name is the token.
                Attributes.AddCustomAttribute("autocomplete", typeof(AutoCompleteValues).GetFields().First(f => f.IsLiteral && this.Autocomplete.Equals(f.GetValue(null))).Name.ToLower().Replace('_', '-'));
            }
        }

        /// <summary>
        /// Called to add content immediately after initialisation.
        /// </summary>
        protected override void PostInitialise()
        {
            base.PostInitialise();

            using (Label label = new Label(internalStringBuilder, inputId))
            {
                if (required)
                {
                    label.Required();
                }

                label.Append(labelText);
            }

            using (Input input = new Input(internalStringBuilder, Input.InputType.Text, new ComponentAttributes(inputId, inputName)))
            {
                input.Autocomplete = AutoCompleteValues.off;
                input.Value = InputValue;

                if (required)
                {
                    input.Required();
                }
            }

            using (Div autocomplete = new Div(internalStringBuilder, new ComponentAttributes()
            {
                Classes = "autosuggest-list"
            }))
            {
                using (Div searching = new Div(internalStringBuilder, new ComponentAttributes()
                {
                    Classes = "searching"
                }))
                {
                    searching.Append("Searching...");

                }

                using (Div results = new Div(internalStringBuilder, new ComponentAttributes()
                {
                    Classes = "results"
                }))
                {

                }
            }
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Sets the control to required.
        /// </summary>
        /// <exception cref="System.InvalidOperationException">Thrown when the control is initialised.</exception>
        public void Required()
        {
            if (Initialised)
            {
                throw new System.InvalidOperationException("Control is already initialised");
            }

            required = true;
        }
        #endregion

        private readonly string labelText = "";
        private readonly string inputId = "";
        private readonly string inputName = "";
        private readonly string dataSource = "";
        private bool required = false;
        public string InputValue = null;
        public int MinChars = 1;
        public AutoCompleteValues Autocomplete = AutoCompleteValues.Unspecified;

        
    }
}
