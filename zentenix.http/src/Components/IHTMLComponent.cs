/*
 * Contract implemented by HTMLComponent for elements written into a StringBuilder. It covers
 * initialisation and closing state, the attribute set, switching builders and the append helpers.
 */
using System.Text;

namespace zentenix.http.Components
{
    /// <summary>
    /// Wrapper for HTML components created via StringBuilders
    /// </summary>
    public interface IHTMLComponent
    {
        string ComponentTag { get; }
        void Initialise();

        bool HasClosingTag { get; }
        bool Closed { get; }

        ComponentAttributes Attributes { get; set; }
        bool CancelClose { get; set; }

        /// <summary>
        /// Lets a caller move an element to another builder, optionally copying what was already
        /// written.
        /// </summary>
        void SetStringBuilder(StringBuilder builder, bool migrateExistingData);

        void Append(string value);
        void AppendNote(string value);
        void AppendNote(string value, object arg0);
        void AppendNote(string value, params object[] args);

        void AppendFormat(string value, object arg0);
        void AppendFormat(string value, params object[] args);

        void AppendHorizRule();
        void AppendHorizRuleLarge();
    }
}
