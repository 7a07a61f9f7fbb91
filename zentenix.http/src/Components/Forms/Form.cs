/*
 * Renders a form element with the form class. The method attribute comes from the PostMethod enum,
 * and autocomplete can be switched off; both are added in SetProperties after the base properties.
 */
namespace zentenix.http.Components.Forms
{
	public class Form : HTMLComponent
    {
		public enum PostMethod
        {
			POST,
			GET,
			/// <summary>
			/// Aliases share values: Post, Plain and Ajax equal POST, and Get equals GET, so every
			/// member renders as either "post" or "get".
			/// </summary>
			Post = POST, Plain = POST, Ajax = POST, Get = GET
        }

		public override string ComponentTag
		{
			get { return "form"; }
		}

		protected override bool DeferredInit
		{
			get { return true; }
		}

		public override bool HasClosingTag
		{
			get { return true; }
		}

		public bool AutoComplete { get; set; } = true;
		public PostMethod Method;

		public Form(System.Text.StringBuilder stringBuilder, FormAttributes attributes = null) : base(stringBuilder, attributes)
		{
			if (attributes != null)
			{
				// Without attributes, or without a Method on them, Method keeps its default of
				// POST, the enum's zero value.
				if (attributes.Method != null)
					Method = (PostMethod)attributes.Method;
			}
		}

		protected override void SetProperties()
		{
			base.SetProperties();

			Attributes.AddClass("form");

			if (Method == PostMethod.POST)
				Attributes.AddCustomAttribute("method", "post");
			else
				Attributes.AddCustomAttribute("method", "get");

			if(!AutoComplete)
				Attributes.AddCustomAttribute("autocomplete", "off");
		}

	}
}
