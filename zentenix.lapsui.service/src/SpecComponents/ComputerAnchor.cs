/*
 * Renders a link that carries a computer's hostname, container, identifier and request mode as
 * data attributes, with a placeholder href of #.
 */
using zentenix.http.Components;
using zentenix.lapsui.service.Utilities;
using zentenix.system.ExtensionMethods;
using System.Text;
using static zentenix.lapsui.service.Utilities.ComputerPostInfo;

namespace zentenix.lapsui.service.SpecComponents
{
    class ComputerAnchor : Anchor
    {
        public string Hostname { get; set; }

        public string ComputerGUID { get; set; }

        public string ContainerIdentifier { get; set; }

        public RequestFlags Mode { get; set; }

        public ComputerAnchor(StringBuilder stringBuilder, ComponentAttributes attributes = null) : base(stringBuilder, attributes)
        {
        }

        /// <summary>
        /// Reads all four properties here, so they must be set before initialisation; Mode is
        /// written as its integer value and the text fields are HTML-encoded without encoding
        /// brackets.
        /// </summary>
        protected override void PreInitialise()
        {
            base.PreInitialise();

            base.Attributes.AddClass("gplc");

            base.Attributes.AddCustomAttribute("data-hostname", Hostname.HTMLEncode(encodeBrackets: false));
            base.Attributes.AddCustomAttribute("data-container", ContainerIdentifier.HTMLEncode(encodeBrackets: false));
            base.Attributes.AddCustomAttribute("data-computer", ComputerGUID.HTMLEncode(encodeBrackets: false));
            base.Attributes.AddCustomAttribute("data-mode", ((int)Mode).ToString());
            this.HREF = "#";
        }
    }
}
