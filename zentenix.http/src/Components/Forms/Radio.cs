/*
 * Renders a labelled radio button as a form-check div holding a radio Input, a Label and an
 * optional SmallNote. As with Checkbox, settings live in fields whose setters throw after
 * initialisation, and the name and ID move from the wrapper onto the inner input. Unlike Checkbox,
 * the fallback ID is assigned in SetProperties and the label is written even when Label is blank.
 * RadioGroup builds these with a null builder and renders them later.
 */
using System;
using zentenix.system.ExtensionMethods;

namespace zentenix.http.Components.Forms
{
	public class Radio : HTMLComponent
	{
		private string _id;
		private string _name;
		private string _value;
		private string _label;
		private bool _checked;
		private bool _disabled;
		private bool _inline;
		private string _subtitle;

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


		public Radio(System.Text.StringBuilder stringBuilder, ComponentAttributes attributes = null) : base(stringBuilder, attributes)
		{
			// Defaults the value to "1"; RadioGroup.AddRadio replaces it with the caller's value.
			Value = "1";
			Name = Attributes.Name;
			// Cleared so the wrapper div carries neither the name nor the ID; both go to the inner
			// input instead.
			Attributes.Name = null;
			ID = Attributes.ID;
			Attributes.ID = null;
		}

		protected override void SetProperties()
		{
			Attributes.AddClass("form-check");

			// A missing ID becomes "rb" plus the 32 hex digits of a GUID, so each label's for
			// attribute points at its own input.
			if (string.IsNullOrWhiteSpace(ID))
				ID = "rb" + Guid.NewGuid().ToString("N");

			if (Inline)
				Attributes.AddClass("form-check-inline");

			base.SetProperties();
		}

		protected override void PostInitialise()
		{
			base.PostInitialise();
			
			using (var input = new Input(internalStringBuilder, Input.InputType.Radio, new ComponentAttributes(ID, Name, new[] { "form-check-input" })))
			{
				input.Value = Value;

				if (Checked)
					input.Attributes.AddCustomAttribute("checked", "checked");

				if (Disabled)
					input.Attributes.AddCustomAttribute("disabled", "disabled");
			}

			// Written unconditionally and pointed at ID, so the label text belongs to this input.
			using (var label = new Label(internalStringBuilder, ID, new ComponentAttributes(null, null, new[] { "form-check-label" })))
			{
				label.Append(Label);
			}

			if(!string.IsNullOrWhiteSpace(Subtitle))
            {
				using (var note = new SmallNote(internalStringBuilder))
					note.Append(Subtitle);
            }
		}
	}
}
