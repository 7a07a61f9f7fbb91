using System;
using System.Collections.Generic;
using System.Text;
using zentenix.http.Components.Forms;
using zentenix.http.Components.Icons;

namespace zentenix.http.Components.Helpers
{
    /// <summary>
    /// Automatically schedules a page refresh every specified number of seconds. Displays
    /// a countdown until the refresh occurs.
    /// </summary>
    public class AutoPageRefreshButton : HTMLComponent
    {
        #region Private Vars

        /// <summary>
        /// AddInput recreates the dictionary if this is ever null.
        /// </summary>
        private  Dictionary<string, string> _inputData = new Dictionary<string, string>();

        #endregion

        #region Public Properties

        /// <summary>
        /// The source URI to prvide the refresh data (excluding this domain).
        /// </summary>
        public string AjaxSource { get; set; }

        /// <summary>
        /// The target DOM identifier to display the refreshed HTML in.
        /// </summary>
        public string AjaxTarget { get; set; }

        /// <summary>
        /// The number of seconds until a refresh - defaults to 30 seconds.
        /// </summary>
        public int RefreshTimeSecs { get; set; } = 30;

        /// <summary>
        /// Gets or sets the Refresh Button Label.
        /// </summary>
        private string RefreshButtonLabel { get; set; }
        #endregion

        #region Constructor

        /// <summary>
        /// Initialises a new instance of the <see cref="AutoPageRefreshButton"/> class.
        /// </summary>
        /// <param name="stringBuilder">The StringBuilder instance to output content to.</param>
        public AutoPageRefreshButton(StringBuilder stringBuilder, string refreshButtonLabel, ComponentAttributes attributes = null) : base(stringBuilder, attributes)
        {
            RefreshButtonLabel = refreshButtonLabel;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Add a hidden input into the form.
        /// </summary>
        /// <param name="name">The name if the input.</param>
        /// <param name="value">The value of the input.</param>
        public void AddInput(string name, string value)
        {
            if (_inputData == null)
            {
                _inputData = new Dictionary<string, string>();
            }

            // Dictionary.Add throws ArgumentException on a duplicate name and
            // ArgumentNullException on a null name.
            _inputData.Add(name, value);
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
                return "form";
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

        #region Overridden Methods

        /// <summary>
        /// Set's component properties.
        /// </summary>
        protected override void SetProperties()
        {
            // This fixed ID replaces any ID passed in the constructor attributes.
            Attributes.ID = "auto-page-refresh";
            Attributes.AddClass("auto-page-refresh");
            Attributes.AddCustomAttribute("method", "get");
            // The refresh period is written as whole seconds, e.g. the default 30 gives
            // data-start="30".
            Attributes.AddCustomAttribute("data-start", RefreshTimeSecs.ToString());

            // Both values must be non-blank; if only one is set, neither data attribute is
            // written.
            if (!string.IsNullOrWhiteSpace(AjaxSource) && !string.IsNullOrWhiteSpace(AjaxTarget))
            {
                // The target must begin with '#' or '.'. Anything else throws while the properties
                // are being set.
                if (AjaxTarget.StartsWith("#", StringComparison.OrdinalIgnoreCase) == false && AjaxTarget.StartsWith(".", StringComparison.OrdinalIgnoreCase) == false)
                {
                    throw new ArgumentException("AjaxTarget must be a DOM identifier: " + AjaxTarget);
                }

                Attributes.AddCustomAttribute("data-source", AjaxSource);
                Attributes.AddCustomAttribute("data-target", AjaxTarget);
            }
        }

        /// <summary>
        /// Adds content to the pager before its closing element is added.
        /// </summary>
        protected override void PreClose()
        {
            // The hidden inputs and the button are written inside the form, before its closing
            // tag.
            base.PreClose();

            // Inputs
            if (_inputData != null && _inputData.Count > 0)
            {
                // Each hidden input has a name but no ID, and they appear before the submit
                // button.
                foreach (var item in _inputData)
                {
                    using (Forms.Input input = new Forms.Input(internalStringBuilder, Input.InputType.Hidden, new ComponentAttributes(null, item.Key)))
                    {
                        input.Value = item.Value;
                    }
                }
            }

            // Add default buttons
            using (Button button = new Button(internalStringBuilder))
            {
                button.Icon = LineAwesomeIcon.la_refresh;
                button.Style = Button.ButtonStyle.Link;
                button.Type = Button.ButtonType.Submit;
                button.Size = Button.ButtonSize.Small;
                // The label is a composite format string whose {0} receives the seconds. For
                // example, "Refresh in {0}s" with 30 gives "Refresh in 30s". A null label throws
                // ArgumentNullException.
                button.Text = string.Format(RefreshButtonLabel, RefreshTimeSecs);
            }
        }
        #endregion
    }


}
