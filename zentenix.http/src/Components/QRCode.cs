/*
 * Writes an img element whose src asks a remote chart service to render a QR code for a URL,
 * passing the width, height and percent-encoded URL as query values. The constructor stores all
 * values and then initialises, since initialisation is deferred. SetProperties writes src and alt
 * straight after the tag name, ahead of the attribute set.
 */
#pragma warning disable CS0618
using zentenix.system.ExtensionMethods;
using System.Text;

namespace zentenix.http.Components
{
    [System.Obsolete("https://chart.apis.google.com deprecated")]
    public class QRCode : HTMLComponent
    {
        public override string ComponentTag
        {
            get
            {
                return "img";
            }
        }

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

        private string URLToEncode;
        private string AltText;
        /// <summary>
        /// These are only defaults; the constructor always overwrites them with its width and
        /// height arguments.
        /// </summary>
        private int Width = 300;
        private int Height = 300;

        public QRCode(StringBuilder stringBuilder, string urlToEncode, string altText = null, int width = 300, int height = 300, ComponentAttributes attributes = null)
            : base(stringBuilder, attributes)
        {
            URLToEncode = urlToEncode;
            AltText = altText;
            Width = width;
            Height = height;

            this.Initialise();
        }

        /// <summary>
        /// Keeps letters, digits and -_.~ and writes every other character as % followed by its hex
        /// code, so "a b/c" becomes "a%20b%2Fc".
        /// </summary>
        private string urlEncodeURL(string value)
        {
            StringBuilder result = new StringBuilder();

            for (int i = 0; i < value.Length; i++)
            {
                char Char = value[i];
                if ("abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789-_.~".IndexOf(Char) != -1)
                {
                    result.Append(Char);
                }
                else
                {
                    result.Append('%');
                    result.Append(((int)Char).ToString("X2"));
                }
            }


            return result.ToString();
		}

        protected override void SetProperties()
        {
            base.SetProperties();

            // A blank URL throws here, during Initialise, after "<img" is already in the builder.
            if (string.IsNullOrWhiteSpace(URLToEncode))
                throw new System.NullReferenceException("URL cannot be null.");

            string encodedURL = this.urlEncodeURL(URLToEncode);

            string imageSourceURL = string.Format("https://chart.apis.google.com/chart?cht=qr&chs={0}x{1}&chl={2}", Width, Height, encodedURL);
            this.internalStringBuilder.AppendFormat(" src=\"{0}\" ", imageSourceURL);

            if (!string.IsNullOrWhiteSpace(AltText))
                this.internalStringBuilder.AppendFormat(" alt=\"{0}\" ", AltText.HTMLEncode(false));
        }
    }

}
#pragma warning restore CS0618
