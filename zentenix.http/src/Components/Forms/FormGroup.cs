/*
 * Renders a div with the form-group class. Its constructors initialise it at once, so labels added
 * afterwards are written straight into the group's builder. The disabled class can come from the
 * second constructor, or from Disable, which throws once Initialised is set.
 */
using System;

namespace zentenix.http.Components.Forms
{
	public class FormGroup : HTMLComponent
	{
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

		public FormGroup(System.Text.StringBuilder stringBuilder, ComponentAttributes attributes = null) : base(stringBuilder, attributes)
		{
			Attributes.AddClass("form-group");
			Initialise();
		}

		public FormGroup(System.Text.StringBuilder stringBuilder, bool disabled, ComponentAttributes attributes = null) : base(stringBuilder, attributes)
		{
			Attributes.AddClass("form-group");
			if (disabled)
				Attributes.AddClass("form-group-disabled");
			Initialise();
		}

		public void Disable()
        {
			if (Initialised)
				throw new InvalidOperationException("Already initialised.");

			Attributes.AddClass("form-group-disabled");
        }

		/// <summary>
		/// Each overload writes a complete Label for forId immediately. Required is applied before
		/// the content is appended, and disposing the label ends it.
		/// </summary>
		public void AddLabel(string forId, string content, bool required = false)
		{
			using (var label = new Label(internalStringBuilder, forId))
			{
				if (required)
					label.Required();

				label.Append(content);
			}
		}

		/// <summary>
		/// Takes one format argument; overload resolution picks this over the params version when
		/// exactly one argument is passed.
		/// </summary>
		public void AddLabel(string forId, string content, bool required, object arg0)
		{
			using (var label = new Label(internalStringBuilder, forId))
			{
				if (required)
					label.Required();

				label.AppendFormat(content, arg0);
			}
		}

		public void AddLabel(string forId, string content, bool required, params object[] args)
		{
			using (var label = new Label(internalStringBuilder, forId))
			{
				if (required)
					label.Required();

				label.AppendFormat(content, args);
			}
		}
	}
}
