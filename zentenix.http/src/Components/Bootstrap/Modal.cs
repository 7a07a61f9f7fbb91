/*
 * Builds a Bootstrap modal dialog whose parts are gathered first and then written in one pass.
 * AddParagraph collects body markup in a private builder, and AddButton and AddCloseButton queue
 * buttons that have no builder yet. PostInitialise then writes the dialog, the content wrapper, a
 * header with the title and a close icon, the collected body, and a footer with the queued
 * buttons. All content must therefore be added before initialisation; paragraphs added after that
 * are never written.
 */
using System.Text;
using System.Collections.Generic;
using zentenix.http.Components.Forms;
using zentenix.http.Components.Icons;

namespace zentenix.http.Components.Bootstrap
{
    public class Modal : HTMLComponent
    {
        /// <summary>
        /// Adds the autoshow class in SetProperties, so it has to be set before initialisation.
        /// </summary>
        public bool AutoShow;
        /// <summary>
        /// Appended unchanged into the h5 element that has the modal-title class.
        /// </summary>
        public string Header = "<undefined>";
        /// <summary>
        /// When true, a Close button is queued during rendering unless one is already queued, which
        /// places it after any custom buttons.
        /// </summary>
        public bool AutoAppendCloseButton = true;

        /// <summary>
        /// Body markup gathered by AddParagraph and copied into the modal-body div during
        /// PostInitialise.
        /// </summary>
        private readonly StringBuilder contentBuilder = new StringBuilder();

        public override string ComponentTag => "div";
        protected override bool DeferredInit => true;
        public override bool HasClosingTag => true;

        /// <summary>
        /// Buttons are created without a builder and bound at render time. After a non-empty footer
        /// is written the list is set to null, so a later AddButton or AddCloseButton call throws
        /// NullReferenceException.
        /// </summary>
        private List<Button> buttons = new List<Button>();
        /// <summary>
        /// Stops the Close button from being queued twice, whether it was added by hand or
        /// automatically.
        /// </summary>
        private bool closeButtonAdded = false;

        public Modal(StringBuilder stringBuilder, ComponentAttributes attributes = null) : base(stringBuilder , attributes)
        {}

        protected override void SetProperties()
        {
            base.SetProperties();
            Attributes.AddClass("modal");
            // tabindex -1 lets script give the dialog focus without putting it in the keyboard tab
            // order.
            Attributes.AddCustomAttribute("tabindex","-1");
            Attributes.AddCustomAttribute("role", "dialog");

            if (AutoShow)
            {
                Attributes.AddClass("autoshow");
            }
        }

        protected override void PostInitialise()
        {
            base.PostInitialise();

            using (DivDeferred d = new DivDeferred(internalStringBuilder, new ComponentAttributes(null,null,"modal-dialog")))
            {
                d.Attributes.AddCustomAttribute("role", "document");
                d.Initialise();

                using(Div modelContent = new Div(internalStringBuilder, new ComponentAttributes(null, null,"modal-content")))
                {
                    using (Div header = new Div(internalStringBuilder,new ComponentAttributes(null,null,"modal-header")))
                    {
                        using (var headerText = new HeaderText(internalStringBuilder, 5, new ComponentAttributes(null,null,"modal-title")))
                        {
                            headerText.Append(Header);
                        }

                        using (var closeButton = new Button(internalStringBuilder, new ComponentAttributes(null,null,"close")))
                        {
                            closeButton.Type = Button.ButtonType.Button;
                            closeButton.Attributes.AddCustomAttribute("data-dismiss", "modal");
                            closeButton.Attributes.AddCustomAttribute("aria-label", "Close");
                            closeButton.Append("<span aria-hidden=\"true\">&times;</span>");
                        }
                    }

                    using (Div body = new Div(internalStringBuilder, new ComponentAttributes(null, null,"modal-body")))
                    {
                        body.Append(contentBuilder.ToString());
                    }

                    // This runs before the count check, so with the default settings the footer is
                    // always written.
                    if(AutoAppendCloseButton && !closeButtonAdded)
                    {
                        AddCloseButton();
                    }

                    if(buttons.Count > 0)
                    {
                        using (Div footer = new Div(internalStringBuilder, new ComponentAttributes(null, null, "modal-footer")))
                        {
                            for (int index=0;index< buttons.Count; index++)
                            {                                
                                // Each button is rebound to the modal's builder and then
                                // initialised and disposed, which writes it into the footer in
                                // queue order; its slot is cleared once written.
                                buttons[index].SetStringBuilder(internalStringBuilder,true);
                                buttons[index].Initialise();                                
                                buttons[index].Dispose();
                                buttons[index] = null;
                            }                            
                        }
                        buttons.Clear();
                        buttons = null;
                    }
                    
                }
            }
        }
        public void AddParagraph(string content)
        {
            contentBuilder.Append("<p>" + content + "</p>");
        }
        /// <summary>
        /// The content is passed through string.Format before being wrapped, so literal braces in
        /// content must be doubled.
        /// </summary>
        public void AddParagraph(string content,params object[] args)
        {
            AddParagraph(string.Format(content, args));
        }
        /// <summary>
        /// Queues a button with the given text, icon, style, type and attributes; it is not written
        /// until PostInitialise.
        /// </summary>
        public void AddButton(string text, LineAwesomeIcon icon,Button.ButtonStyle style, Button.ButtonType type, ComponentAttributes attributes)
        {
            Button closeButton = new Button(null, attributes);
            closeButton.Text = text;
            closeButton.Icon = icon;
            closeButton.Style = style;
            closeButton.Type = type;            

            buttons.Add(closeButton);
        }

        public void AddCloseButton()
        {
            if (closeButtonAdded == true)
            {
                return;
            }
            // A Secondary-style button with data-dismiss="modal", so clicking it closes the
            // dialog.
            Button closeButton = new Button(null);
            closeButton.Text = "Close";
            closeButton.Icon = LineAwesomeIcon.la_times;
            closeButton.Style = Button.ButtonStyle.Secondary;
            closeButton.Type = Button.ButtonType.Button;
            closeButton.Attributes.AddCustomAttribute("data-dismiss", "modal");
            buttons.Add(closeButton);
            closeButtonAdded = true;
        }
    }
}
