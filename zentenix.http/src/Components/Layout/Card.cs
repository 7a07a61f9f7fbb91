using System;
using System.Text;
using zentenix.http.Components.Bootstrap;

namespace zentenix.http.Components.Layout
{
    /// <summary>
    /// A card div with an inner card-body div. The body is opened in Initialise and closed in
    /// PreClose, so content added in between lands inside it.
    /// </summary>
    public class Card: HTMLComponent
    {

        #region Private Fields

        private Div CardBody;

        #endregion

        #region Overriden Properties

        /// <summary>
        /// Gets the component tag.
        /// </summary>
        public override string ComponentTag
        {
            get
            {
                return "div";
            }
        }

        /// <summary>
        /// Gets whether initialisation should be done by the derived class.
        /// </summary>
        protected override bool DeferredInit
        {
            get
            {
                return true;
            }
        }

        public override bool HasClosingTag
        {
            get
            {
                return true;
            }
        }
        #endregion

        #region Public Properties

        public string Title { get; set; }
        public BootstrapColour BackgroundColour = BootstrapColour.Light;
        public BootstrapColour ForegroundColour = BootstrapColour.Dark;

        #endregion

        #region Constructor

        /// <summary>
        /// Initialises a new instance of the <see cref="Card"/> class.
        /// </summary>
        /// <param name="stringBuilder">The string builder instance.</param>
        public Card(StringBuilder stringBuilder, ComponentAttributes attributes=null) : base(stringBuilder, attributes)
        {
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Set's the <see cref="Card"/>'s background and foreground colours.
        /// </summary>
        /// <param name="background">The background colour.</param>
        /// <param name="foreground">The foreground colour.</param>
        public void SetColour(BootstrapColour background, BootstrapColour foreground)
        {
            // The colours are turned into classes by SetProperties, so a change after
            // initialisation is refused rather than silently ignored.
            if (Initialised)
            {
                throw new InvalidOperationException("Card already initialised.");
            }

            BackgroundColour = background;
            ForegroundColour = foreground;
        }
        #endregion
       
        #region Overridden Methods

        /// <summary>
        /// Sets internal properties, to allow attribute modification
        /// </summary>
        protected override void SetProperties()
        {
            base.SetProperties();

            Attributes.AddClass("card");
            Attributes.AddClass("card-" + BootstrapColourHelper.ColourToString(BackgroundColour));

            // Dark is the default foreground, and it adds no text class.
            if (ForegroundColour != BootstrapColour.Dark) 
            {
                Attributes.AddClass(BootstrapColourHelper.ColourToText(ForegroundColour));
            }
        }

        /// <summary>
        /// Initialise the Card.
        /// </summary>
        public override void Initialise()
        {
            base.Initialise();

            // The body is opened after base.Initialise and disposed in PreClose, which runs before
            // the card's own closing tag.
            CardBody = new Div(internalStringBuilder, new ComponentAttributes() { Classes = "card-body" });

            if (!String.IsNullOrWhiteSpace(Title))
            {
                // A blank title writes no heading.
                CardBody.AppendFormat("<h5 class=\"card-title\">{0}</h5>", Title);
            }
        }

        /// <summary>
        /// Immediately before closing method.
        /// </summary>
        protected override void PreClose()
        {
            base.PreClose();

            // CardBody stays null if the card was never initialised. In that case there is no body
            // to close.
            if (CardBody != null)
            {
                ((IDisposable)CardBody).Dispose();
            }
        }

        /// <summary>
        /// Called on dispose.
        /// </summary>
        /// <param name="disposing">Whether disposing is active.</param>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }
        #endregion

        #region Add Content Methods

        /// <summary>
        /// Add a paragraph.
        /// </summary>
        /// <param name="content">The paragraph content.</param>
        public void AddParagraph(string content)
        {
            if (!Initialised)
            {
                // Initialising on demand ensures CardBody exists before the paragraph is written
                // into it.
                Initialise();
            }

            CardBody.AppendFormat("<p class=\"card-text\">{0}</p>", content);
        }
        #endregion
    }
}
