/*
 * Renders a Bootstrap-style modal dialog as HTML, with login and CSRF checks required by default.
 * BuildHTML writes nested modal, modal-dialog and modal-content elements into Builder.HTMLContent
 * and adds an optional title header. It then wraps the body and footer in either a form carrying a
 * hidden csrf token or a plain modal-body div. Subclasses supply the body through WriteBody and
 * add buttons through SetButton or an InitButtons override; helpers such as AddParagraph write
 * into the same content. When the pipeline reports a denied login or a CSRF failure, the body
 * shows a localised error instead of WriteBody, and only the Close button stays.
 */
using zentenix.http.Components;
using zentenix.http.Components.Forms;
using System.Collections.Generic;
using System.Linq;

namespace zentenix.http.DResource
{
    public abstract class DynamicBootstrapWindow : DynamicHTMLResource
    {
        public string ID { get; set; }
        public string Title { get; set; }
        public bool AutoShow { get; set; }
        /// <summary>
        /// Keyed by slot; a null value marks an empty slot, which the footer skips. InitButtons
        /// replaces this dictionary on every BuildHTML, and until then it stays null unless
        /// SetButton runs first.
        /// </summary>
        protected Dictionary<ButtonSlot, Button> Buttons { get; set; }
        /// <summary>
        /// Read by InitButtons; the constructor sets it to true, so a Close button that dismisses
        /// the modal fills the Close slot unless a subclass clears this before BuildHTML.
        /// </summary>
        protected bool AutoAddCloseButton { get; set; }
        public bool LargeModal { get; set; }
        /// <summary>
        /// When true, the body and footer sit inside a Form built from FormAttributes, together
        /// with a hidden csrf field; when false, they sit in a plain div with class modal-body.
        /// </summary>
        protected bool FormWrapper { get; set; } = true;
        /// <summary>
        /// Extra classes for the modal-body-inner div; they apply only on the normal path, not when
        /// an access or CSRF error is shown.
        /// </summary>
        protected List<string> InnerDivClasses { get; set; } = new List<string>();
        public Animation AnimationIn { get; set; }
        public FormAttributes FormAttributes { get; set; }

        /// <summary>
        /// Each alias shares the value of one of the five base slots; for example, Cancel and Close
        /// are both 4, so SetButton(ButtonSlot.Cancel, b) and SetButton(ButtonSlot.Close, b) fill
        /// the same entry. The footer writes slots in value order: Submit, Custom1, Custom2,
        /// Custom3, Close.
        /// </summary>
        protected enum ButtonSlot
        {
            Submit,
            Custom1,
            Custom2,
            Custom3,
            Close,
            SUBMIT = Submit, DefaultSubmit = Submit, SubmitPrimary = Submit, Primary = Submit, Positive = Submit, Save = Submit, acceptbutton = Submit, osaccept = Submit,
            Slot1 = Submit, Option1 = Submit, ActionOne = Submit, Button1 = Submit, Left = Submit, Bottom_Left = Submit, CENTER_LEFT = Submit, FarLeft = Submit,
            Button2 = Custom1, CENTER_RIGHT = Custom1,
            Cancel = Close, CANCEL = Close, cancel = Close, RightMain = Close, ActionFive = Close
        }

        /// <summary>
        /// Only SlideInDown changes the output, by adding the animated slideInDown classes; Fade
        /// equals None and adds nothing.
        /// </summary>
        public enum Animation
        {
            None,
            SlideInDown,
            Fade = None
        }

        /// <summary>
        /// Sets the defaults that the Build pipeline and BuildHTML read: login and CSRF both
        /// required, and a Close button added by InitButtons.
        /// </summary>
        public DynamicBootstrapWindow(string id, bool largeModal = false)
        {
            RequiresLoggedInUser = true;
            RequiresCSRF = true;
            ID = id;
            LargeModal = largeModal;
            AutoAddCloseButton = true;
            FormAttributes = new FormAttributes();
            AnimationIn = Animation.None;
        }

        /// <summary>
        /// BuildHTML calls this before creating the Form. It recreates FormAttributes if a subclass
        /// set it to null, then gives the form the same modal-body class that the non-form path
        /// gives its div.
        /// </summary>
        protected virtual void SetupForm()
        {
            if (FormAttributes == null)
            {
                FormAttributes = new FormAttributes();
            }
            FormAttributes.AddClass("modal-body"); // Add default classes to the form.
        }

        protected abstract void WriteBody();

        /// <summary>
        /// Buttons must be non-null here, because ContainsKey is called on it directly. An absent
        /// slot is ignored and a null entry is simply removed. A real button has CancelClose set
        /// and is disposed before its entry is removed, so the footer loop no longer finds it.
        /// </summary>
        protected void ClearButton(ButtonSlot slot)
        {
            if (!Buttons.ContainsKey(slot)) { return; }
            if (Buttons[slot] == null)
            {
                Buttons.Remove(slot);
                return;
            }

            Buttons[slot].CancelClose = true;
            Buttons[slot].Dispose();
            Buttons[slot] = null;
            Buttons.Remove(slot);
        }

        /// <summary>
        /// Passing null keeps the slot present but empty, and the footer skips it. InitButtons
        /// replaces the dictionary inside BuildHTML, so earlier calls are lost unless they come
        /// from WriteBody or from an InitButtons override after its base call.
        /// </summary>
        protected void SetButton(ButtonSlot slot, Button button)
        {
            if (Buttons == null)
            {
                Buttons = new Dictionary<ButtonSlot, Button>();
            }

            if (Buttons.ContainsKey(slot))
            {
                Buttons[slot] = button;
                return;
            }

            Buttons.Add(slot, button);
        }

        /// <summary>
        /// Writes a hidden input with the given name and value into the current content. BuildHTML
        /// uses it for the csrf field, which ValidateCSRF later reads by that name.
        /// </summary>
        protected void AddHiddenInput(string name, string value, string id = null)
        {
            using (Input i = new Input(Builder.HTMLContent, Input.InputType.hidden, new ComponentAttributes(id, name)))
            {
                i.Value = value;
            }
        }

        /// <summary>
        /// Writes an info hint box: an outer div with the hint classes, holding an inner div with
        /// the content.
        /// </summary>
        protected void AddModalHint(string content)
        {
            using (Div outer = new Div(Builder.HTMLContent, new ComponentAttributes(classes: new string[] { "modal-hint hint-icon info" })))
            {
                using (Div inner = new Div(Builder.HTMLContent))
                {
                    inner.Append(content);
                }
            }
        }

        protected void AddParagraph(string content)
        {
            using (Paragraph p = new Paragraph(Builder.HTMLContent))
            {
                p.Append(content);
            }
        }

        /// <summary>
        /// content is a composite format string filled from p; for example, ("{0} of {1}", 3, 10)
        /// gives "3 of 10". A call with content alone binds to the overload above, which uses
        /// Append instead of AppendFormat.
        /// </summary>
        protected void AddParagraph(string content, params object[] p)
        {
            using (Paragraph p2 = new Paragraph(Builder.HTMLContent))
            {
                p2.AppendFormat(content, p);
            }
        }

        /// <summary>
        /// Same as the formatted AddParagraph, but puts the mb-0 class on the paragraph.
        /// </summary>
        protected void AddParagraphNoMargin(string content, params object[] p)
        {
            using (Paragraph p2 = new Paragraph(Builder.HTMLContent, new ComponentAttributes(classes: new string[] { "mb-0" })))
            {
                p2.AppendFormat(content, p);
            }
        }

        /// <summary>
        /// Runs inside BuildHTML after the header and before the body, and discards any earlier
        /// dictionary. An override that skips this base call gets no Close button and keeps
        /// whatever dictionary existed before.
        /// </summary>
        protected virtual void InitButtons()
        {
            Buttons = new Dictionary<ButtonSlot, Button>();

            if (AutoAddCloseButton)
            {
                // close
                Button b = new Button();
                // A plain button type, so clicking it inside the form does not submit the form.
                b.Type = Button.ButtonType.Button;
                b.Icon = Components.Icons.LineAwesomeIcon.la_close;
                b.Text = Builder.GetLanguageString("button_Close");
                b.Style = Button.ButtonStyle.Outline_Secondary;
                // The data-dismiss="modal" attribute lets Bootstrap's script close the dialog on
                // click.
                b.Attributes.AddCustomAttribute("data-dismiss", "modal");
                Buttons.Add(ButtonSlot.Close, b);
            }
        }

        private bool failedForAccessDenied = false;
        /// <summary>
        /// Replaces the parent behaviour of throwing. It records the failure and returns true, so
        /// the pipeline skips input processing and BuildHTML still renders the modal with an error
        /// body.
        /// </summary>
        protected override bool AccessDenied()
        {
            failedForAccessDenied = true;
            return true;
        }

        private bool failedForCSRF = false;
        /// <summary>
        /// Same pattern as AccessDenied, but for a missing or rejected CSRF token.
        /// </summary>
        protected override bool CSRFFailed()
        {
            failedForCSRF = true;
            return true;
        }

        public override void BuildHTML()
        {
            using (DivDeferred outer = new DivDeferred(Builder.HTMLContent, new ComponentAttributes(ID, classes: new string[] { "modal" })))
            {
                outer.Attributes.AddCustomAttribute("tabindex", "-1");
                outer.Attributes.AddCustomAttribute("role", "dialog");
                if (AutoShow) { outer.Attributes.AddClass("autoshow"); }
                // On each DivDeferred, attributes are added before Initialise so that they are
                // part of the element when it is started.
                outer.Initialise();

                using (DivDeferred cont = new DivDeferred(Builder.HTMLContent, new ComponentAttributes(classes: new string[] { "modal-dialog" })))
                {
                    cont.Attributes.AddCustomAttribute("role", "document");
                    if (LargeModal) { cont.Attributes.AddClass("modal-lg"); }
                    if (AnimationIn == Animation.SlideInDown)
                    {
                        cont.Attributes.AddClass("animated slideInDown");
                    }
                    cont.Initialise();

                    // Runs before the Form below is created from FormAttributes.
                    SetupForm();

                    using (Div con = new Div(Builder.HTMLContent, new ComponentAttributes(classes: new string[] { "modal-content" })))
                    {
                        HTMLComponent formBodyOuter;

                        // A blank or whitespace Title drops the whole header, including its ×
                        // dismiss button.
                        if (!string.IsNullOrWhiteSpace(Title))
                        {
                            using (Div hd = new Div(Builder.HTMLContent, new ComponentAttributes(classes: new string[] { "modal-header" })))
                            {
                                using (HeaderText h = new HeaderText(Builder.HTMLContent, 5, new ComponentAttributes(classes: new string[] { "modal-title" })))
                                {
                                    h.Append(Title);
                                }
                                using (Button btn = new Button(Builder.HTMLContent, new ComponentAttributes(classes: new string[] { "close" })))
                                {
                                    btn.Attributes.AddCustomAttribute("data-dismiss", "modal");
                                    btn.Attributes.AddCustomAttribute("aria-label", "Close");
                                    btn.Append("<span aria-hidden=\"true\">&times;</span>");
                                }
                            }
                        }

                        // Called after the header and before the body, so both WriteBody and the
                        // error path work on the fresh dictionary.
                        InitButtons();

                        if (FormWrapper)
                        {
                            // Not in a using block: it is disposed only at the very end, so both
                            // the body and the footer buttons end up inside the form.
                            formBodyOuter = new Form(Builder.HTMLContent, FormAttributes);
                            formBodyOuter.Initialise();
                            // The field name matches the csrf key that ValidateCSRF reads; with no
                            // session, the value is null.
                            AddHiddenInput("csrf", Builder.Session == null ? null : Builder.Session.GetCSRFToken());
                        }
                        else
                        {
                            formBodyOuter = new Div(Builder.HTMLContent, new ComponentAttributes(classes: new string[] { "modal-body" }));
                        }

                        using (DivDeferred inner = new DivDeferred(Builder.HTMLContent, new ComponentAttributes(classes: new string[] { "modal-body-inner" })))
                        {
                            // If both flags are set, as when a logged-out request also lacks a
                            // valid token, only the permission message is shown.
                            if (failedForAccessDenied || failedForCSRF)
                            {
                                inner.Initialise();
                                if (failedForAccessDenied)
                                {
                                    Builder.HTMLContent.AppendFormat("<h3>{0}</h3><p>{1}</p>", Builder.GetLanguageString("label_PermissionDenied"),
                                                                     Builder.GetLanguageString("label_PermissionDenied_NoAccessToResource"));
                                }
                                else if (failedForCSRF)
                                {
                                    Builder.HTMLContent.AppendFormat("<h3>{0}</h3><p>{1}</p>", Builder.GetLanguageString("label_InvalidRequest"),
                                                                     Builder.GetLanguageString("label_InvalidRequest_CSRFFailed"));
                                }

                                // Only Close is left, so the user can dismiss the dialog but
                                // cannot submit.
                                ClearButton(ButtonSlot.Custom1);
                                ClearButton(ButtonSlot.Custom2);
                                ClearButton(ButtonSlot.Custom3);
                                ClearButton(ButtonSlot.Submit);
                            }
                            else
                            {
                                if (InnerDivClasses != null && InnerDivClasses.Count > 0)
                                {
                                    foreach (string klass in InnerDivClasses)
                                    {
                                        inner.Attributes.AddClass(klass);
                                    }
                                }
                                inner.Initialise();
                                WriteBody();
                            }
                        }

                        // Check we have actual buttons:
                        if (Buttons != null && Buttons.Count > 0)
                        {
                            // A slot can hold null after SetButton(slot, null), so a non-empty
                            // dictionary may still have nothing to render. The footer is written
                            // only when at least one real button exists.
                            bool realButton = false;
                            foreach (KeyValuePair<ButtonSlot, Button> kv in Buttons)
                            {
                                if (kv.Value != null)
                                {
                                    realButton = true;
                                    break;
                                }
                            }
                            if (realButton)
                            {
                                using (Div ft = new Div(Builder.HTMLContent, new ComponentAttributes(classes: new string[] { "modal-footer" })))
                                {
                                    // GetValues returns every alias name, so value 0 appears once
                                    // for Submit and once for each of its aliases. Distinct
                                    // collapses these, so each button is written once, in slot
                                    // order.
                                    foreach (ButtonSlot slot in ((ButtonSlot[])System.Enum.GetValues(typeof(ButtonSlot))).Distinct())
                                    {
                                        if (Buttons.ContainsKey(slot) && Buttons[slot] != null)
                                        {
                                            // Attaches the button to the page content; its Dispose
                                            // then finishes it in the footer.
                                            Buttons[slot].SetStringBuilder(Builder.HTMLContent, true);
                                            Buttons[slot].Dispose();
                                        }
                                    }
                                }
                            }
                        }
                        formBodyOuter.Dispose();
                    }
                }
            }
        }
    }
}
