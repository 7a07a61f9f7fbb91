/*
 * Renders a textarea with the form-control class. Rows, cols and maxlength are written only when
 * positive. Value is HTML-encoded and written as the element's content in PreClose.
 */
using System;
using System.Net;
using zentenix.system.ExtensionMethods;

namespace zentenix.http.Components.Forms
{
	public class TextArea : HTMLComponent
	{
		public string Value = "";
		public int Rows;
		public int Cols;
		public int MaxLength;

		public override string ComponentTag
		{
			get { return "textarea"; }
		}

		protected override bool DeferredInit
		{
			get { return true; }
		}

		public override bool HasClosingTag
		{
			get { return true; }
		}

		public TextArea(System.Text.StringBuilder stringBuilder, ComponentAttributes attributes = null) : base(stringBuilder, attributes)
		{

		}

		protected override void SetProperties()
		{
			Attributes.AddClass("form-control");

			// Zero, the field default, or a negative number leaves the attribute out.
			if (Rows > 0)
				Attributes.AddCustomAttribute("rows", Rows.ToString());

			if (Cols > 0)
				Attributes.AddCustomAttribute("cols", Cols.ToString());

			if (MaxLength > 0)
				Attributes.AddCustomAttribute("maxlength", MaxLength.ToString());

			base.SetProperties();
		}

		public void Required()
		{
			Attributes.AddCustomAttribute("required", "required");
		}

		protected override void PreClose()
		{
			base.PostInitialise();

			// A blank Value writes nothing; otherwise it is encoded, so "a<b" becomes "a&lt;b".
			if(!String.IsNullOrWhiteSpace(Value))
				internalStringBuilder.Append(WebUtility.HtmlEncode(Value));

		}

	}
}
