/*
 * Renders a toggle switch as a label element holding a checkbox input with role switch, a
 * focusable slider-switch div and an optional slider-label span. PreInitialise moves the name and
 * ID from the wrapper attributes to the checkbox, and PostInitialise writes the children. Disable
 * must be called before initialisation.
 */
using System;
using zentenix.system.ExtensionMethods;

namespace zentenix.http.Components.Forms
{
	public class Slider : HTMLComponent
    {
		public string Label { get; set; }
		public string CheckboxName { get; set; }
		public string CheckboxID { get; set; }
		public string CheckboxValue { get; set; } = "1";
		public bool Checked { get; set; }
		public bool Disabled { get; private set; }

		public override string ComponentTag { get { return "label"; } }

		protected override bool DeferredInit { get { return true; } }

		public override bool HasClosingTag { get { return true; } }

		public Slider(System.Text.StringBuilder stringBuilder, ComponentAttributes attributes = null) : base(stringBuilder, attributes)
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
			
			Attributes.AddClass("slider");

			// A name or ID in the attributes wins over CheckboxName or CheckboxID and is cleared
			// from the label wrapper.
			CheckboxName = Attributes.Name ?? CheckboxName;
			Attributes.Name = null;

			CheckboxID = Attributes.ID ?? CheckboxID;
			Attributes.ID = null;
		}

		protected override void PostInitialise()
		{
			base.PostInitialise();

			using (var input = new Input(internalStringBuilder, Input.InputType.Checkbox, new ComponentAttributes(CheckboxID, CheckboxName, new[] { "slider-input" })))
			{
				input.Value = CheckboxValue;
				input.Attributes.AddCustomAttribute("role", "switch");
				// aria-checked mirrors Checked at render time as "true" or "false".
				input.Attributes.AddCustomAttribute("aria-checked", Checked ? "true" : "false");

				// The same non-blank Label is used both as aria-label and as the visible span
				// text.
				if (!String.IsNullOrWhiteSpace(Label))
					input.Attributes.AddCustomAttribute("aria-label", Label);

				if (Disabled)
					input.Attributes.Disable();

				if (Checked)
					input.Attributes.AddCustomAttribute("checked", "checked");

			}

			// Uses DivDeferred so the tabindex attribute can be added before disposal writes the
			// div.
			using (var switchDiv = new DivDeferred(internalStringBuilder, new ComponentAttributes(null, null, new[] { "slider-switch" })))
			{
				switchDiv.Attributes.AddCustomAttribute("tabindex", "0");
			}
			
			if (!String.IsNullOrWhiteSpace(Label))
			{
				using (var span = new Span(internalStringBuilder, new ComponentAttributes(null, null, new[] { "slider-label" })))
				{
					span.Append(Label);
				}
			}
		}
	}
}
