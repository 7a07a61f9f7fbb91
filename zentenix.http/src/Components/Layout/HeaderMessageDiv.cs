using System.Text;

namespace zentenix.http.Components.Layout
{
    /// <summary>
    /// Creates a Div consisting of a header element containing a given message.
    /// </summary>
    public class HeaderMessageDiv : Div
    {
        #region Public Properties

        /// <summary>
        /// Gets or sets the Header element title.
        /// </summary>
        public string Header { get; set; }

        /// <summary>
        /// Gets or sets the message body of the Div
        /// </summary>
        public string Message { get; set; }

        #endregion

        private readonly int _headerSize;

        #region Constructor

        /// <summary>
        /// Initialises a new instance of the <see cref="HeaderMessageDiv"/> class.
        /// </summary>
        /// <param name="stringBuilder">The StringBuilder used to add content.</param>
        /// <param name="header">The header title.</param>
        /// <param name="headerSize">The size of the header.</param>
        /// <param name="message">The message to display.</param>
        /// <param name="attributes">Any attributes to apply to the component (DIV).</param>
        public HeaderMessageDiv(StringBuilder stringBuilder, string header, int headerSize, string message, ComponentAttributes attributes = null) : base(stringBuilder, attributes)
        {
            Header = header;
            Message = message;
            _headerSize = headerSize;

            Initialise();
        }

        #endregion

        /// <summary>
        /// Initialisation waits for the constructor, so the header, its size and the message are
        /// set when PostInitialise writes them.
        /// </summary>
        protected override bool DeferredInit => true;

        #region Overridden Methods

        /// <summary>
        /// Called to add content immediately after initialisation.
        /// </summary>
        protected override void PostInitialise()
        {
            base.PostInitialise();

            using (HeaderText headerText = new HeaderText(internalStringBuilder, _headerSize))
            {
                headerText.Append(Header);
            }

            using (Paragraph paragraph = new Paragraph(internalStringBuilder))
            {
                paragraph.Append(Message);
            }
        }
        #endregion
    }
}
