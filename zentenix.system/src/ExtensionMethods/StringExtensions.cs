using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Text;
using System.Text.RegularExpressions;
using zentenix.system.Security;

namespace zentenix.system.ExtensionMethods
{
    /// <summary>
    /// How a posted value is filtered. The other names callers use say the same thing in other
    /// words and are kept as aliases: text filters are String, the rest map by meaning.
    /// </summary>
    public enum FilterType
    {
        None = 0,
        String = 1,
        Email = 2,
        EmailList = 3,
        Hostname = 4,
        GUID = 5,
        GUIDList = 6,
        Base64 = 7,
        WebAddress = 8,

        Anything = None,
        Guid = GUID, BaseGUID = GUID,
        EMAIL_ADDRESS = Email, SanitizeEmail = Email,
        DOMAIN = Hostname, IPAddress = Hostname,
        URL = WebAddress, URI = WebAddress, SanitizeURL = WebAddress,
        StripTags = String, TagStrip = String, StripHTML = String, ALPHA_NUMERIC_STD = String, NullOrAlphanumericDashUnderscore = String,
        RemoveControl = String, Alphanumeric = String, Text = String, WebSafe = String, Clean = String, TrimAll = String,
        StandardTextFilter = String, OnlyAlphaNumeric = String, NewlinesAsHTML = String, EncodeHTML = String,
        DistinguishedName = String, CaseSensitiveReplace = String, UnicodeCharacters = String, UNICODE_CHARACTER_STD = String,
        TextSafe = String, Sanitise = String, Regex = String, PrintableAsciiExtendedSafe = String, NullOrGeneralChars = String,
        MinimalTextFilter = String, LETTER_NUMBER = String, HTTP = String, Encode = String, DigitsAndCharacters = String,
        Default = String, Character = String, AlphaNumericOnly = String, AlphaNumericExtended = String, All = String, ALLOW_ONLY = String
    }

    /// <summary>
    /// Options of SanitizeString. Names that only ask for characters to be allowed are None,
    /// since SanitizeString keeps every printable character unless told otherwise.
    /// </summary>
    [Flags]
    public enum FilterFlags
    {
        None = 0,
        DoNotTrim = 1,
        StripHigh = 2,
        StripLowStrict = 4,
        HTMLEncode = 8,
        StripTags = 16,
        SingleSpaces = 32,
        Lowercase = 64,
        UrlDecode = 128,

        HTML = HTMLEncode, Markup = HTMLEncode, NoHTMLScriptEmbed = HTMLEncode,
        FilterHTMLTags = StripTags,
        TrimCompress = SingleSpaces, NoMoreThanOneSpace = SingleSpaces,
        RESULT_LOWERCASE = Lowercase,
        Trim = None, TrimEnds = None, All = None, SQL = None, ValueList = None, ForLanguage = None, FilterDate = None, FilterText = None,
        AlwaysAllowWildcards = None, ALLOW_WILDCARDS = None, AllowedChars = None, AllowWhitespaces = None, AllowWhiteSpace = None,
        AllowPeriods = None, PRESERVE_SPACES = None, AlphaNumSpaceDashDotUnderscoreAndAt = None,
        Hyphen = None, Period = None, Space = None, Underscore = None, Quotes = None, Backslash = None, Number = None
    }

    public static class StringExtensions
    {
        public static bool IsNullOrWhiteSpace(this string str) => string.IsNullOrWhiteSpace(str);

        /// <summary>
        /// HTML-encodes the text; with encodeBrackets the curly brackets are encoded too, so the
        /// result is safe to use as a format string.
        /// </summary>
        public static string HTMLEncode(this string str, bool encodeBrackets = true)
        {
            if (str == null) return null;
            string encoded = WebUtility.HtmlEncode(str);
            return encodeBrackets ? encoded.Replace("{", "&#123;").Replace("}", "&#125;") : encoded;
        }

        public static string HTMLDecode(this string str) => str == null ? null : WebUtility.HtmlDecode(str);

        public static string URLEncode(this string str) => str == null ? null : WebUtility.UrlEncode(str);

        /// <summary>
        /// Replace with a choice of case sensitivity.
        /// </summary>
        public static string Replace(this string str, string oldValue, string newValue, bool caseSensitive)
        {
            if (caseSensitive) return str.Replace(oldValue, newValue);
            return Regex.Replace(str, Regex.Escape(oldValue), (newValue ?? string.Empty).Replace("$", "$$"), RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Removes control characters (tab, CR and LF are kept unless StripLowStrict), then applies
        /// the flags; the ends are trimmed unless DoNotTrim.
        /// </summary>
        public static string SanitizeString(this string str, FilterFlags flags = FilterFlags.None)
        {
            if (str == null) return null;
            if (flags.HasFlag(FilterFlags.UrlDecode)) str = WebUtility.UrlDecode(str);

            bool strict = flags.HasFlag(FilterFlags.StripLowStrict);
            bool high = flags.HasFlag(FilterFlags.StripHigh);
            StringBuilder sb = new StringBuilder(str.Length);
            foreach (char c in str)
            {
                if (c < 0x20 && (strict || (c != '\t' && c != '\r' && c != '\n'))) continue;
                if (c == 0x7F) continue;
                if (high && c > 0x7E) continue;
                sb.Append(c);
            }
            str = sb.ToString();

            if (flags.HasFlag(FilterFlags.StripTags)) str = Regex.Replace(str, "<[^>]*>", string.Empty);
            if (flags.HasFlag(FilterFlags.SingleSpaces)) str = Regex.Replace(str, @"\s+", " ");
            if (!flags.HasFlag(FilterFlags.DoNotTrim)) str = str.Trim();
            if (flags.HasFlag(FilterFlags.Lowercase)) str = str.ToLowerInvariant();
            if (flags.HasFlag(FilterFlags.HTMLEncode)) str = str.HTMLEncode(false);
            return str;
        }

        /// <summary>
        /// The address as written when it is one valid address, otherwise null.
        /// </summary>
        public static string SanitizeEmail(this string str)
        {
            if (string.IsNullOrWhiteSpace(str)) return null;
            str = str.Trim();
            try
            {
                MailAddress address = new MailAddress(str);
                return address.Address == str ? str : null;
            }
            catch (FormatException)
            {
                return null;
            }
        }

        /// <summary>
        /// The valid addresses of a list separated by semicolons, commas or white space, joined
        /// with semicolons; null when none is valid.
        /// </summary>
        public static string SanitizeEmailList(this string str)
        {
            IReadOnlyList<string> addresses = str.SplitEmailAddressList();
            return addresses.Count == 0 ? null : string.Join(";", addresses);
        }

        /// <summary>
        /// The valid addresses of the list. When domains are given, only addresses in one of them
        /// are kept.
        /// </summary>
        public static IReadOnlyList<string> SplitEmailAddressList(this string str, string[] domains = null)
        {
            List<string> addresses = new List<string>();
            if (string.IsNullOrWhiteSpace(str)) return addresses;
            foreach (string item in str.Split(new char[] { ';', ',', ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string address = item.SanitizeEmail();
                if (address == null) continue;
                if (domains != null && !domains.Any(d => !string.IsNullOrWhiteSpace(d) && address.EndsWith("@" + d.Trim().TrimStart('@'), StringComparison.OrdinalIgnoreCase))) continue;
                if (!addresses.Contains(address, StringComparer.OrdinalIgnoreCase)) addresses.Add(address);
            }
            return addresses;
        }

        /// <summary>
        /// Keeps only the characters of a host name or IP address: letters, digits, '.', '-',
        /// '_' and ':'.
        /// </summary>
        public static string SanitizeHostname(this string str)
        {
            if (str == null) return null;
            return Regex.Replace(str.Trim(), @"[^A-Za-z0-9\.\-_:]", string.Empty);
        }

        public static bool IsValidGUID(this string str) => Guid.TryParse(str, out _);

        /// <summary>
        /// The GUID in its standard form ("D", lower case), or null if it is not one.
        /// </summary>
        public static string SanitizeGUID(this string str)
        {
            // 32 digits keep their form ("N", as the SAML identity provider ids are made), others become "D".
            return Guid.TryParse(str?.Trim(), out Guid guid) ? guid.ToString(str.Trim().Length == 32 ? "N" : "D") : null;
        }

        /// <summary>
        /// The valid GUIDs of a comma, semicolon or white space separated list, joined with commas.
        /// </summary>
        public static string SanitizeGUIDList(this string str)
        {
            if (str == null) return null;
            IEnumerable<string> guids = str.Split(new char[] { ',', ';', ' ', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                                           .Select(x => x.SanitizeGUID()).Where(x => x != null);
            return string.Join(",", guids);
        }

        public static string SanitizeBase64(this string str)
        {
            if (str == null) return null;
            return Regex.Replace(str, @"[^A-Za-z0-9\+/=]", string.Empty);
        }

        /// <summary>
        /// An absolute http or https address.
        /// </summary>
        public static bool IsValidURL(this string str)
        {
            return Uri.TryCreate(str, UriKind.Absolute, out Uri uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }

        public static bool IsIPAddress(this string str) => IPAddress.TryParse(str, out _);

        /// <summary>
        /// Splits "DOMAIN\user" into its parts; a name without a backslash gives a null domain.
        /// </summary>
        public static void SplitUsername(this string str, out string domain, out string username)
        {
            domain = null;
            username = str;
            if (string.IsNullOrEmpty(str)) return;
            int i = str.IndexOfAny(new[] { '\\', '/' });
            if (i < 0)
            {
                // a principal name (user@domain, as SAML sign-ins name their user)
                i = str.LastIndexOf('@');
                if (i <= 0 || i == str.Length - 1) return;
                domain = str.Substring(i + 1);
                username = str.Substring(0, i);
                return;
            }
            domain = str.Substring(0, i);
            username = str.Substring(i + 1);
        }

        public static byte[] HexToBytes(this string hex)
        {
            if (hex == null) return null;
            hex = hex.Trim();
            byte[] bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            return bytes;
        }

        /// <summary>
        /// SHA-256 of the UTF-8 bytes.
        /// </summary>
        public static byte[] GetHash(this string str) => Encryption.SHA256Hash(Encoding.UTF8.GetBytes(str));

        public static bool BinaryCompare(this byte[] a, byte[] b)
        {
            if (a == null || b == null) return a == b;
            return a.SequenceEqual(b);
        }

        public static byte[] CombineByteArrays(this byte[][] arrays)
        {
            return arrays.Where(x => x != null).SelectMany(x => x).ToArray();
        }

        /// <summary>
        /// The version with fieldCount fields, or as many as it has when fewer; "" for null.
        /// </summary>
        public static string SafeToString(this Version version, int fieldCount = 4)
        {
            if (version == null) return string.Empty;
            int fields = version.Revision >= 0 ? 4 : version.Build >= 0 ? 3 : 2;
            return version.ToString(Math.Min(fields, fieldCount));
        }

        public static bool HasAnyFlag(this Enum value, Enum flags)
        {
            return (Convert.ToInt64(value) & Convert.ToInt64(flags)) != 0;
        }
    }

    /// <summary>
    /// The reference-argument form of SplitUsername (a class of its own, since an overload may
    /// not differ from the out form by ref alone).
    /// </summary>
    public static class StringRefExtensions
    {
        public static void SplitUsername(this string str, ref string domain, ref string username)
        {
            StringExtensions.SplitUsername(str, out domain, out username);
        }
    }

    public static class CollectionExtensions
    {
        public static bool IsNullOrEmpty<T>(this T[] array) => array == null || array.Length == 0;

        /// <summary>
        /// Splits a sequence into lists of at most size items, in order.
        /// </summary>
        public static List<List<T>> Split<T>(this IEnumerable<T> source, int size)
        {
            List<List<T>> batches = new List<List<T>>();
            foreach (T item in source)
            {
                if (batches.Count == 0 || batches[batches.Count - 1].Count >= size)
                    batches.Add(new List<T>(size));
                batches[batches.Count - 1].Add(item);
            }
            return batches;
        }
    }

    public static class DateTimeExtensions
    {
        private const string IsoUtcFormat = "yyyy-MM-ddTHH:mm:ssZ";

        /// <summary>
        /// ISO 8601 in UTC to the second, e.g. "2024-10-04T12:30:00Z".
        /// </summary>
        public static string ToIsoUtcString(this DateTime dt)
        {
            return dt.ToUniversalTime().ToString(IsoUtcFormat, CultureInfo.InvariantCulture);
        }

        public static bool TryParseIsoUtc(string str, out DateTime dt)
        {
            return DateTime.TryParse(str, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out dt);
        }

        public static DateTime ToStartOfDay(this DateTime dt) => dt.Date;
    }
}
