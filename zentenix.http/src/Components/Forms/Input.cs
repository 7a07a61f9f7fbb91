/*
 * Builds a single input element. Its type, value, length limits, placeholder and autocomplete are
 * kept as properties and turned into attributes in SetProperties. Static helpers build common
 * variants, and Hidden writes a finished hidden field at once by disposing it. Checkbox and radio
 * inputs skip the form-control class because the constructor clears AppendFormControlClass for
 * them.
 */
using System;
using System.Linq;

namespace zentenix.http.Components.Forms
{
	public class Input : InputControl
	{
		/// <summary>
		/// The first nineteen members have distinct values starting with Custom at 0; the names
		/// after them are aliases that share those values.
		/// </summary>
		public enum InputType
		{
			Custom,
			Text,
			Password,
			Checkbox,
			Colour,
			Date,
			DateTimeLocal,
			Email,
			File,
			Hidden,
			Month,
			Number,
			Radio,
			Range,
			Search,
			Tel,
			Time,
			URL,
			Week,
			TEXT = Text, text = Text, PASSWORD = Password, CRadioButton = Radio, DateTime = DateTimeLocal, DateTimeLocalInput = DateTimeLocal,
			email = Email, HIDDEN = Hidden, hidden = Hidden, NUMBER = Number, search = Search, url = URL
		}

		public override string ComponentTag
		{
			get { return "input"; }
		}

		protected override bool DeferredInit
		{
			get { return true; }
		}

		public override bool HasClosingTag
		{
			get { return false; }
		}

		public InputType Type { get; set; } = InputType.Text;

		public string Value { get; set; }
		/// <summary>
		/// -1 means no limit, and any value of 0 or more, including 0, is written as an attribute.
		/// </summary>
		public int MinLength { get; set; } = -1;
		public int MaxLength { get; set; } = -1;
		public string Placeholder { get; set; }
		public AutoCompleteValues Autocomplete { get; set; }
		public bool AppendFormControlClass { get; set; } = true;

		public Input(System.Text.StringBuilder stringBuilder, InputType type, ComponentAttributes attributes = null) : base(stringBuilder, attributes)
		{
			Type = type;
			// Value starts null, so no value attribute is written unless one is set.
			Value = null;

			if (Type == InputType.Checkbox || Type == InputType.Radio)
				AppendFormControlClass = false;
		}

		public Input(System.Text.StringBuilder stringBuilder, InputType type, string value, ComponentAttributes attributes = null) : this(stringBuilder, type, attributes)
		{
			Value = value;
		}

		public static Input Text(System.Text.StringBuilder stringBuilder, ComponentAttributes attributes = null)
		{
			return new Input(stringBuilder, InputType.Text, attributes);
		}

		public static Input Text(System.Text.StringBuilder stringBuilder, int minLength, int maxLength, ComponentAttributes attributes = null)
		{
			return new Input(stringBuilder, InputType.Text, attributes) { MinLength = minLength, MaxLength = maxLength };
		}

		public static Input Password(System.Text.StringBuilder stringBuilder, ComponentAttributes attributes = null)
		{
			return new Input(stringBuilder, InputType.Password, attributes);
		}

		public static Input Password(System.Text.StringBuilder stringBuilder, int minLength, int maxLength, ComponentAttributes attributes = null)
		{
			return new Input(stringBuilder, InputType.Password, attributes) { MinLength = minLength, MaxLength = maxLength };
		}

		public static Input Number(System.Text.StringBuilder stringBuilder, ComponentAttributes attributes = null)
		{
			return new Input(stringBuilder, InputType.Number, attributes);
		}

		/// <summary>
		/// min and max go straight into the attribute set, whereas the length overloads use the
		/// MinLength and MaxLength properties.
		/// </summary>
		public static Input Number(System.Text.StringBuilder stringBuilder, int min, int max, ComponentAttributes attributes = null)
		{
			var i = new Input(stringBuilder, InputType.Number, attributes);
			i.Attributes.AddCustomAttribute("min", min.ToString());
			i.Attributes.AddCustomAttribute("max", max.ToString());

			return i;
		}

		/// <summary>
		/// The input is disposed at the end of the using block, so the hidden field is written into
		/// stringBuilder before this returns; if name and id are both blank, it throws
		/// ArgumentNullException.
		/// </summary>
		public static void Hidden(System.Text.StringBuilder stringBuilder, string name = "", string id = "", string value = "")
		{
			if (String.IsNullOrWhiteSpace(name) && String.IsNullOrWhiteSpace(id))
				throw new ArgumentNullException("At least a name or id must be supplied.");

			using (var i = new Input(stringBuilder, InputType.Hidden, new ComponentAttributes(id, name)))
			{
				i.Value = value;
			}
		}

		protected override void SetProperties()
		{
			if (AppendFormControlClass)
				Attributes.AddClass("form-control");

			// Custom matches no case and gets no type attribute.
			switch (Type)
			{
				// The IsLiteral filter skips the enum's instance value field. For example, Type
				// set through the alias url matches the field URL and writes type="url".
				case InputType.Text:
				case InputType.Password:
				case InputType.Checkbox:
				case InputType.Date:
				case InputType.Email:
				case InputType.File:
				case InputType.Hidden:
				case InputType.Month:
				case InputType.Number:
				case InputType.Radio:
				case InputType.Range:
				case InputType.Search:
				case InputType.Tel:
				case InputType.Time:
				case InputType.URL:
				case InputType.Week:
					// Aliases share a value with the member declared first, whose name is the type.
					Attributes.AddCustomAttribute("type", typeof(InputType).GetFields().First(f => f.IsLiteral && Type.Equals(f.GetValue(null))).Name.ToLower());
					break;
				// These member names differ from the HTML spelling, so they are mapped by hand:
				// Colour to "color" and DateTimeLocal to "datetime-local".
				case InputType.Colour:
					Attributes.AddCustomAttribute("type", "color");
					break;
				case InputType.DateTimeLocal:
					Attributes.AddCustomAttribute("type", "datetime-local");
					break;
			}

			// A blank or whitespace Value is dropped rather than written as an empty value
			// attribute.
			if (!String.IsNullOrWhiteSpace(Value))
				Attributes.AddCustomAttribute("value", Value);

			if (!String.IsNullOrWhiteSpace(Placeholder))
				Attributes.AddCustomAttribute("placeholder", Placeholder);


			if (MinLength >= 0)
				Attributes.AddCustomAttribute("minlength", MinLength.ToString());

			if (MaxLength >= 0)
				Attributes.AddCustomAttribute("maxlength", MaxLength.ToString());

			// The member name is lowercased and underscores become hyphens, so one_time_code is
			// written as autocomplete="one-time-code"; the default value writes nothing.
			if (Autocomplete != default(AutoCompleteValues))
				Attributes.AddCustomAttribute("autocomplete", typeof(AutoCompleteValues).GetFields().First(f => f.IsLiteral && Autocomplete.Equals(f.GetValue(null))).Name.ToLower().Replace('_', '-'));

			base.SetProperties();
		}

	}
}
