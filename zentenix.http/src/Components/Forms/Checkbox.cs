/*
 * Renders a labelled checkbox as a div with the form-check class around a checkbox Input, an
 * optional Label and an optional SmallNote. Settings live in private fields whose setters throw
 * once Initialised is true, so they must all be set before initialisation. PostInitialise then
 * reads them to write the child elements into internalStringBuilder. The constructor moves the
 * name and ID off the wrapper so they end up on the inner input, which the label targets by ID.
 */
using System;
using zentenix.system.ExtensionMethods;

namespace zentenix.http.Components.Forms
{
	public class Checkbox : HTMLComponent
	{
		private string _id;
		private string _name;
		private string _value;
		private string _label;
		private bool _checked;
		private bool _disabled;
		private bool _inline;
		private string _subtitle;
		private bool _noMargin;
		private bool _noMarginY;

		public override string ComponentTag
		{
			get { return "div"; }
		}

		protected override bool DeferredInit
		{
			get { return true; }
		}

		public override bool HasClosingTag
		{
			get { return true; }
		}

		public string ID
		{
			get
			{
				return _id;
			}
			set
			{
				if (Initialised)
					throw new InvalidOperationException("Already initialised.");

				_id = value;
			}
		}

		public string Name
		{
			get
			{
				return _name;
			}
			set
			{
				if (Initialised)
					throw new InvalidOperationException("Already initialised.");

				_name = value;
			}
		}

		public string Value
		{
			get
			{
				return _value;
			}
			set
			{
				if (Initialised)
					throw new InvalidOperationException("Already initialised.");

				_value = value;
			}
		}

		public string Label
		{
			get
			{
				return _label;
			}
			set
			{
				if (Initialised)
					throw new InvalidOperationException("Already initialised.");

				_label = value;
			}
		}

		public bool Checked
		{
			get
			{
				return _checked;
			}
			set
			{
				if (Initialised)
					throw new InvalidOperationException("Already initialised.");

				_checked = value;
			}
		}

		public bool Disabled
		{
			get
			{
				return _disabled;
			}
			set
			{
				if (Initialised)
					throw new InvalidOperationException("Already initialised.");

				_disabled = value;
			}
		}

		public bool Inline
		{
			get
			{
				return _inline;
			}
			set
			{
				if (Initialised)
					throw new InvalidOperationException("Already initialised.");

				_inline = value;
			}
		}

		public string Subtitle
		{
			get
			{
				return _subtitle;
			}
			set
			{
				if (Initialised)
					throw new InvalidOperationException("Already initialised.");

				_subtitle = value;
			}
		}

		public bool NoMargin
		{
			get
			{
				return _noMargin;
			}
			set
			{
				if (Initialised)
					throw new InvalidOperationException("Already initialised.");

				_noMargin = value;
			}
		}

		public bool NoMarginYAxis
		{
			get
			{
				return _noMarginY;
			}
			set
			{
				if (Initialised)
					throw new InvalidOperationException("Already initialised.");

				_noMarginY = value;
			}
		}


		public Checkbox(System.Text.StringBuilder stringBuilder, ComponentAttributes attributes = null) : base(stringBuilder, attributes)
		{
			Attributes.AddClass("form-check");
			// Defaults the submitted value to "1" unless Value is changed before initialisation.
			Value = "1";
			// Name and ID are read from the wrapper's attributes and then cleared there, so the
			// div carries neither and the inner input built in PostInitialise receives both.
			Name = Attributes.Name;

			Attributes.Name = null;
			ID = Attributes.ID;

			Attributes.ID = null;

			// A blank ID is replaced with "cb" followed by the 32 hex digits of a GUID in "N"
			// format, so the label's for attribute always has a target.
			if (string.IsNullOrWhiteSpace(ID))
				ID = "cb" + Guid.NewGuid().ToString("N");


		}

		protected override void SetProperties()
		{
			// Added before base.SetProperties runs, alongside the form-check class set in the
			// constructor.
			if (Inline)
				Attributes.AddClass("form-check-inline");

			base.SetProperties();
		}

		protected override void PostInitialise()
		{
			base.PostInitialise();

			using (var input = new Input(internalStringBuilder, Input.InputType.Checkbox, new ComponentAttributes(ID, Name, new[] { "form-check-input" })))
			{
				input.Value = Value;

				if (!String.IsNullOrWhiteSpace(Label))
					input.Attributes.AddCustomAttribute("aria-label", Label.HTMLEncode(false));

				if (Checked)
					input.Attributes.AddCustomAttribute("checked", "checked");

				if (Disabled)
					input.Attributes.AddCustomAttribute("disabled", "disabled");

				// NoMargin takes precedence: with both NoMargin and NoMarginYAxis true, only "m-0
				// mr-2" is added.
				if(NoMargin)
					input.Attributes.AddClass("m-0 mr-2");
				else
					if(NoMarginYAxis)
					input.Attributes.AddClass("my-0");
			}

			// The visible label is written only for a non-blank Label, the same check that
			// controls the input's aria-label.
			if (!String.IsNullOrWhiteSpace(Label))
			{
				using (var label = new Label(internalStringBuilder, ID, new ComponentAttributes(null, null, new[] { "form-check-label" })))
				{
					label.Append(Label);
				}
			}

			if (!String.IsNullOrWhiteSpace(Subtitle))
			{
				using (var note = new SmallNote(internalStringBuilder))
					note.Append(Subtitle);
			}
		}

		/// <summary>
		/// Initialises the checkbox if needed so the wrapper and input are written first, then
		/// returns an extra Label pointing at this checkbox's ID. The caller owns it and must
		/// dispose it, as the using blocks here do.
		/// </summary>
		public Label AddLabel()
		{
			if (!Initialised)
				Initialise();

			return new Label(internalStringBuilder, ID, new ComponentAttributes(null, null, new[] { "form-check-label" }));
		}
	}
}
