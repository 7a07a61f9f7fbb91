/*
 * Renders a select element with the form-control and select-dropdown classes and writes option
 * elements directly into its builder. The required, readonly and disabled attributes come from
 * InputControl.
 */
using System;
using System.Net;
using zentenix.system.ExtensionMethods;

namespace zentenix.http.Components.Forms
{
	public class Select : InputControl
	{
		public override string ComponentTag
		{
			get { return "select"; }
		}

		protected override bool DeferredInit
		{
			get { return true; }
		}

		public override bool HasClosingTag
		{
			get { return true; }
		}

		public Select(System.Text.StringBuilder stringBuilder, ComponentAttributes attributes = null) : base(stringBuilder, attributes)
		{

		}

		protected override void SetProperties()
		{
			base.SetProperties();

			Attributes.AddClass("form-control");
			Attributes.AddClass("select-dropdown");
		}

		/// <summary>
		/// The first call initialises the select, so options follow the opening tag; calling after
		/// Closed throws. For example, AddItem("a&amp;b", "X", true) writes &lt;option
		/// value="a&amp;amp;b" selected&gt;X&lt;/option&gt;.
		/// </summary>
		public void AddItem(string value, string label, bool selected = false, bool disabled = false)
		{
			if (!Initialised)
				Initialise();

			if (Closed)
				throw new InvalidOperationException("Control has already been closed.");

			internalStringBuilder.AppendFormat("<option value=\"{0}\"{2}{3}>{1}</option>", WebUtility.HtmlEncode(value), WebUtility.HtmlEncode(label), selected ? " selected" : "", disabled ? " disabled" : "");
		}

		/// <summary>
		/// Converts the int with ToString and defers to the string overload.
		/// </summary>
		public void AddItem(int value, string label, bool selected = false, bool disabled = false)
		{
			AddItem(value.ToString(), label, selected, disabled);
		}

	}
}
