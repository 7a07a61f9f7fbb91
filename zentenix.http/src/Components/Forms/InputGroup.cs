/*
 * Renders an input-group wrapper and lets callers add inputs, text addons and buttons in sequence.
 * Each Add method initialises the group on first use, then writes its child straight into the
 * group's builder and disposes it, so children appear in call order. Prepend and append items are
 * wrapped in divs with the input-group-prepend or input-group-append class.
 */
using System;
using System.Linq;
using System.Text;
using zentenix.http.Components.Icons;

namespace zentenix.http.Components.Forms
{
	public class InputGroup : DivDeferred
	{
		/// <summary>
		/// When true, password inputs added through AddInput get autocomplete one-time-code.
		/// </summary>
		public bool SetAutoCompleteToOTCOnPasswordFields { get; set; } = true;

		public InputGroup(StringBuilder stringBuilder, ComponentAttributes attributes = null)
			: base(stringBuilder, attributes)
		{
		}

		protected override void SetProperties()
		{
			base.SetProperties();
			// The input-group class is added after the base properties are set.
			Attributes.AddClass("input-group");
		}


		public void AddInput(string value, Input.InputType type, ComponentAttributes attributes = null)
		{
			if(!Initialised)
				Initialise();

			using(var input = new Input(internalStringBuilder, type, attributes))
            {
				// Only the Password type triggers this; the autocomplete value is set before
				// disposal writes the input.
				if (type == Input.InputType.Password && SetAutoCompleteToOTCOnPasswordFields)
					input.Autocomplete = AutoCompleteValues.one_time_code;

				input.Value = value;
            }

		}

		/// <summary>
		/// Works like the three-argument overload, with a placeholder that Input omits when it is
		/// blank.
		/// </summary>
		public void AddInput(string value, string placeholder, Input.InputType type, ComponentAttributes attributes = null)
		{
			if (!Initialised)
				Initialise();

			using (var input = new Input(internalStringBuilder, type, attributes))
			{
				if (type == Input.InputType.Password && SetAutoCompleteToOTCOnPasswordFields)
					input.Autocomplete = AutoCompleteValues.one_time_code;

				input.Placeholder = placeholder;
				input.Value = value;
			}

		}

		public void AddPrepend(string text)
		{
			if (!Initialised)
				Initialise();

			using (var div = new Div(internalStringBuilder, new ComponentAttributes(null, null, new[] { "input-group-prepend" })))
            {
				div.Append("<span class=\"input-group-text\">" + text + "</span>");
            }
		}

		public void AddAppend(string text)
		{
			if (!Initialised)
				Initialise();

			using (var div = new Div(internalStringBuilder, new ComponentAttributes(null, null, new[] { "input-group-append" })))
			{
				div.Append("<span class=\"input-group-text\">" + text + "</span>");
			}
		}


		/// <summary>
		/// Builds a button inside a prepend div. Type, style, icon and text are all set before the
		/// using block disposes and writes the button.
		/// </summary>
		public void AddPrependButton(string text, Button.ButtonType buttonType = Button.ButtonType.Button, Button.ButtonStyle buttonStyle = Button.ButtonStyle.Primary, LineAwesomeIcon icon = LineAwesomeIcon.none, ComponentAttributes buttonAttributes = null)
		{
			if (!Initialised)
				Initialise();

			using (var div = new Div(internalStringBuilder, new ComponentAttributes(null, null, new[] { "input-group-prepend" })))
			{
				using(var button = new Button(internalStringBuilder, buttonAttributes))
                {
					button.Type = buttonType;
					button.Style = buttonStyle;
					button.Icon = icon;
					button.Text = text;
				}
			}
		}

		public void AddAppendButton(string text, Button.ButtonType buttonType = Button.ButtonType.Button, Button.ButtonStyle buttonStyle = Button.ButtonStyle.Primary, LineAwesomeIcon icon = LineAwesomeIcon.none, bool iconOnly = false, ComponentAttributes buttonAttributes = null)
		{
			if (!Initialised)
				Initialise();

			using (var div = new Div(internalStringBuilder, new ComponentAttributes(null, null, new[] { "input-group-append" })))
			{
				using (var button = new Button(internalStringBuilder, buttonAttributes))
				{
					button.Type = buttonType;
					button.Style = buttonStyle;
					button.Icon = icon;
					button.Text = text;
					// iconOnly is passed on as TextForScreenReadersOnly.
					button.TextForScreenReadersOnly = iconOnly;
				}
			}
		}


		/// <summary>
		/// Takes a button built elsewhere, rebinds it to the group's builder and disposes it here,
		/// so it is written inside the append div; the caller should not reuse it afterwards.
		/// </summary>
		public void AddAppendButton(Button button)
		{
			if (!Initialised)
				Initialise();

			using (var div = new Div(internalStringBuilder, new ComponentAttributes(null, null, new[] { "input-group-append" })))
			{
				button.SetStringBuilder(internalStringBuilder, true);
				button.Dispose();
			}
		}
	}
}
