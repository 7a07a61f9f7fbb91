/*
 * Base for form controls that adds the required, readonly, disabled and autocomplete="off"
 * attributes on request. Each method throws InvalidOperationException once the control is
 * initialised, so each must be called before Initialise.
 */
using System;
using System.Text;

namespace zentenix.http.Components.Forms
{
	public abstract class InputControl : HTMLComponent
    {
		public InputControl(StringBuilder stringBuilder, ComponentAttributes attributes) : base(stringBuilder, attributes)
		{

		}

		public void Required()
		{
			if(Initialised)
				throw new InvalidOperationException("Control already initialised.");

			Attributes.AddCustomAttribute("required", "required");
		}

		public void ReadOnly()
		{
			if (Initialised)
				throw new InvalidOperationException("Control already initialised.");

			Attributes.AddCustomAttribute("readonly", "readonly");
		}

		public void Disabled()
		{
			if (Initialised)
				throw new InvalidOperationException("Control already initialised.");

			Attributes.AddCustomAttribute("disabled", "disabled");
		}

		public void NoAutocomplete()
		{
			if (Initialised)
				throw new InvalidOperationException("Control already initialised.");

			Attributes.AddCustomAttribute("autocomplete", "off");
		}

	}
}
