/*
 * Renders a form-radiogroup div and collects Radio controls that all share the group's name, so
 * they act as one choice. Radios stay in a list until PreClose, which binds each one to the
 * group's builder, initialises it and disposes it, so they are written inside the div. All radios
 * must be added before the group initialises.
 */
using System;
using zentenix.system.ExtensionMethods;
using System.Collections.Generic;

namespace zentenix.http.Components.Forms
{
	public class RadioGroup : HTMLComponent
	{
		private List<Radio> _radioList = new List<Radio>();
		private string _controlName;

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

		public RadioGroup(System.Text.StringBuilder stringBuilder, ComponentAttributes attributes = null) : base(stringBuilder, attributes)
		{
			if (attributes == null)
				attributes = new ComponentAttributes();

			// The name is read from the passed attributes; when none are passed, _controlName
			// stays null and the radios get no name.
			_controlName = attributes.Name;
			attributes.Name = null;
		}

		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);

			if (_radioList != null && _radioList.Count > 0)
				_radioList.Clear();
		}

		protected override void SetProperties()
		{
			base.SetProperties();

			Attributes.AddClass("form-radiogroup");
		}

		protected override void PreClose()
		{
			base.PreClose();

			foreach (var radio in _radioList)
			{
				radio.SetStringBuilder(internalStringBuilder, true);
				radio.Initialise();
				radio.Dispose();
			}

			// Clearing the list means each radio is rendered only once.
			_radioList.Clear();
		}

		public Radio AddRadio(string value, string label, string subtitle, bool isChecked = false, bool isDisabled = false)
		{
			if (Initialised)
				throw new InvalidOperationException("Already initialised.");

			// The radio starts with a null builder because it has nowhere to write until PreClose
			// rebinds it.
			var radio = new Radio(null, new ComponentAttributes(null, _controlName))
			{
				Label = label,
				Value = value,
				Subtitle = subtitle,
				Checked = isChecked,
				Disabled = isDisabled
				
			};
			_radioList.Add(radio);

			return radio;
		}
	}
}
