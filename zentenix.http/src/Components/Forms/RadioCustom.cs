/*
 * Renders a styled radio button as a label element containing the radio input, an empty
 * radio-status div and an optional radio-label span. PreInitialise takes the name and ID from the
 * wrapper's attributes and applies the style classes; PostInitialise writes the children. Disable
 * must be called before initialisation.
 */
using System;
using zentenix.system.ExtensionMethods;

namespace zentenix.http.Components.Forms
{
	public class RadioCustom : HTMLComponent
    {
		public enum RadioStyle
        {
			Normal,
			Success,
			Danger,
			/// <summary>
			/// Default, On and Off are aliases; Normal adds no style class.
			/// </summary>
			Default = Normal, On = Success, Off = Danger
        }

		public string Label { get; set; }
		public string RadioName { get; set; }
		public string RadioID { get; set; }
		public string RadioValue { get; set; } = "1";
		public bool Checked { get; set; }
		public bool Disabled { get; private set; }
		public RadioStyle Style { get; set; }

		public override string ComponentTag { get { return "label"; } }

		protected override bool DeferredInit { get { return true; } }

		public override bool HasClosingTag { get { return true; } }

		public RadioCustom(System.Text.StringBuilder stringBuilder, ComponentAttributes attributes = null) : base(stringBuilder, attributes)
		{
		}

		public void Disable()
		{
			if (Initialised)
				throw new InvalidOperationException("Control already initialised.");

			Attributes.AddClass("disabled");
			Disabled = true;
		}

		protected override void PreInitialise()
		{
			base.PreInitialise();

			Attributes.AddClass("radio");

			// A name or ID in the attributes wins over RadioName or RadioID; either way, it is
			// cleared from the label wrapper and placed on the input.
			RadioName = Attributes.Name ?? RadioName;
			Attributes.Name = null;

			RadioID = Attributes.ID ?? RadioID;
			Attributes.ID = null;

			switch (Style)
			{
				case RadioStyle.Success:
					Attributes.AddClass("radio-success");
					break;
				case RadioStyle.Danger:
					Attributes.AddClass("radio-danger");
					break;
			}
		}

		protected override void PostInitialise()
		{
			base.PostInitialise();

			using (var input = new Input(internalStringBuilder, Input.InputType.Radio, new ComponentAttributes(RadioID, RadioName)))
			{
				input.Value = RadioValue;

				// Disable marks both the wrapper, through the disabled class, and the input
				// itself.
				if (Disabled)
					input.Attributes.Disable();

				if (Checked)
					input.Attributes.AddCustomAttribute("checked", "checked");

			}
			
			// The status div has no content and is disposed at once.
			using (new Div(internalStringBuilder, new ComponentAttributes(null, null, new[] { "radio-status" }))) { }

			if (!String.IsNullOrWhiteSpace(Label))
			{
				using (var span = new Span(internalStringBuilder, new ComponentAttributes(null, null, new[] { "radio-label" })))
				{
					span.Append(Label);
				}
			}

		}
	}
}
