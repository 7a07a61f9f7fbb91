/*
 * Renders a time range control: an optional label, a visible range input, a hidden input carrying
 * the form name and ID, an empty time-value div and an optional SmallNote. Both inputs start from
 * InputValue. The range input's ID is InputID plus "_range", and the label targets it.
 * PreInitialise moves the name and ID off the wrapper div, and PostInitialise writes the children.
 */
using System;
using System.Linq;
using System.Text;
using zentenix.http.Components;
using zentenix.http.Components.Forms;

namespace zentenix.http.Components.Forms
{
	public class TimeRange : HTMLComponent
    {
		public string InputName { get; set; }
		public string InputID { get; set; }
		public string InputValue { get; set; } = "0";
		public bool Disabled { get; private set; }

		public string Label { get; set; }

		public int Minimum { get; set; }
		public int Maximum { get; set; } = 100;
		public int Steps { get; set; } = 200;
		public string Description { get; set; }

		public string Language { get; set; } = "en";

		public override string ComponentTag { get { return "div"; } }

		protected override bool DeferredInit { get { return true; } }

		public override bool HasClosingTag { get { return true; } }

		/// <summary>
		/// min and max replace the Minimum and Maximum property defaults of 0 and 100.
		/// </summary>
		public TimeRange(System.Text.StringBuilder stringBuilder, int min, int max, ComponentAttributes attributes = null)
			: base(stringBuilder, attributes)
		{
			Minimum = min;
			Maximum = max;
		}

		public void Disable()
		{
			if (Initialised)
				throw new InvalidOperationException("Control already initialised.");

			Disabled = true;
		}

		protected override void PreInitialise()
		{
			base.PreInitialise();

			Attributes.AddClass("range-container");

			InputName = Attributes.Name ?? InputName;
			Attributes.Name = null;

			// With no ID, the range input's ID becomes just "_range", because concatenating null
			// yields an empty string.
			InputID = Attributes.ID ?? InputID;
			Attributes.ID = null;
		}

		protected override void PostInitialise()
		{
			base.PostInitialise();
			
			if (!String.IsNullOrWhiteSpace(Label))
			{
				using (var label = new Label(internalStringBuilder, InputID + "_range", new ComponentAttributes(null, null, new[] { "range-label" }))) 
				{
					label.Append(Label);
				}
			}

			// Lowercased and limited to five codes: "FR" becomes "fr", while any other code, such
			// as "pt", becomes "en".
			Language = Language.ToLower();
			if (!(new string[] { "en", "fr", "de", "es", "it" }.Contains(Language)))
				Language = "en";

			using (var range = new Input(internalStringBuilder, Input.InputType.Range, new ComponentAttributes(InputID + "_range", null, new[] { "time-range" })))
			{
				range.Attributes.AddCustomAttribute("min", Minimum.ToString());
				range.Attributes.AddCustomAttribute("max", Maximum.ToString());
				range.Attributes.AddCustomAttribute("steps", Steps.ToString());
				range.Attributes.AddCustomAttribute("lang", Language);
				// Disable applies to both the range input and the hidden input.
				if (Disabled)
					range.Attributes.AddCustomAttribute("disabled", "disabled");
				range.Value = InputValue;
			}

			// Only this hidden input carries InputName; the range input has no name.
			using (var hidden = new Input(internalStringBuilder, Input.InputType.Hidden, new ComponentAttributes(InputID, InputName, new[] { "time-minutes" })))
			{
				if (Disabled)
					hidden.Attributes.AddCustomAttribute("disabled", "disabled");
				hidden.Value = InputValue;
			}
			using (new Div(internalStringBuilder, new ComponentAttributes("time-value", null, new[] { "time-value" }))) { }

			if (!String.IsNullOrWhiteSpace(Description))
			{
				using (var note = new SmallNote(internalStringBuilder))
					note.Append(Description);
			}

		}

	}
}
