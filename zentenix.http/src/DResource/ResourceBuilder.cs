/*
 * Collects a response's HTML and script text in two separate builders, along with the user session
 * and request data that callers set on its public fields. GetLanguageString looks text up in the
 * session's language. It uses the language matching the machine's installed UI culture instead
 * when there is no session, when the system language is forced, or when the text is for a history
 * log.
 */
using zentenix.system.Localization;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Text;
using zentenix.http.Request;

namespace zentenix.http.DResource
{
    public class ResourceBuilder
    {
        private StringBuilder _htmlContent = new StringBuilder();
        private StringBuilder _scriptContent = new StringBuilder();
        public StringBuilder HTMLContent { get { return _htmlContent; } }
        public StringBuilder ScriptContent { get { return _scriptContent; } }
        public UserSession Session;
        public RequestData RequestData;
        public NameValueCollection RequestHeaders;
        
        public ResourceBuilder(UserSession session)
        {
            this.Session = session;
        }

        public void AppendHTML(string line)
        {
            _htmlContent.Append(line);
        }

        /// <summary>
        /// Formats through AppendFormat, so literal braces in line must be doubled. The
        /// single-argument overload appends line as is.
        /// </summary>
        public void AppendHTML(string line, params object[] p)
        {
            _htmlContent.AppendFormat(line, p);
        }

        public void AppendScript(string line)
        {
            _scriptContent.Append(line);
        }

        public void AppendScript(string line, params object[] p)
        {
            _scriptContent.AppendFormat(line, p);
        }

        public string GetHTML()
        {
            return _htmlContent.ToString();
        }

        public string GetScript()
        {
            return _scriptContent.ToString();
        }

        public string GetLanguageString(string name, bool forceSystemLanguage = false, bool isUserString = false, bool historyLog = false)
        {
            // History log entries are written in the system language. isUserString: false marks
            // name as a language key, which every name here is.
            if (forceSystemLanguage || historyLog || this.Session == null)
            {
                // E.g. an installed UI culture of en-GB passes the two-letter code "en". A new
                // Language is built on every such call.
                return new Language(Language.GetFirstLanguageFromTwoLetterName(CultureInfo.InstalledUICulture.TwoLetterISOLanguageName)).GetString(name);
            }

            return this.Session.Language.GetString(name);
        }
    }
}
