using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using zentenix.log;
using zentenix.system.ExtensionMethods;

namespace zentenix.http.Request
{
    /// <summary>
    /// Represents the POST and GET data sent to the server.
    /// </summary>
    public class RequestData
    {
        /// <summary>
        /// Limits for SetLimits: a stream size is accepted only within 1024 to 134217728 bytes (128
        /// MiB), default 5242880 (5 MiB).
        /// </summary>
        public const int MAX_STREAM_SIZE_MIN = 1024;
        public const int MAX_STREAM_SIZE_MAX = 134217728;
        public const int MAX_STREAM_SIZE_DEFAULT = 5242880;
        /// <summary>
        /// Per-section variable count limits: GET and POST are each capped separately, so a request
        /// can hold up to twice this many pairs in total.
        /// </summary>
        public const int MAX_INPUT_VARS_MIN = 500;
        public const int MAX_INPUT_VARS_MAX = 10000;
        public const int MAX_INPUT_VARS_DEFAULT = 2000;

        /// <summary>
        /// Static, so a SetLimits call changes the limits for every later RequestData in the
        /// process, not just one instance.
        /// </summary>
        private static int MaxStreamSizeInBytes = MAX_STREAM_SIZE_DEFAULT;
        private static int MaxInputVariablesEach = MAX_INPUT_VARS_DEFAULT;

        /// <summary>
        /// Dictionary of POST variable names and their respective values.
        /// </summary>
        public Dictionary<string, PostData> Data = new Dictionary<string, PostData>();

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="request">The HTTP listener context.</param>
        public RequestData(HttpListenerRequest request)
        {
            // Stays empty when there is no query, so ParseGet sees an empty string and adds
            // nothing.
            string getDataStr = string.Empty;
            if (!string.IsNullOrWhiteSpace(request.Url.Query))
            {
                // Url.Query includes the leading '?', which is dropped here; for "?a=1&b=2" this
                // yields "a=1&b=2".
                getDataStr = request.Url.Query.Substring(1);
            }

            // The body is read before either parse so a body over the size limit becomes null and
            // yields no POST values, while GET values are still parsed.
            string postDataStr = ReadInputStream(request);

            try
            {
                // GET is parsed before POST; when a key appears in both, the POST value replaces
                // the GET entry and its type becomes POST.
                ParseGet(getDataStr);
            }
            catch (ArgumentOutOfRangeException)
            {
                // On too many variables the whole GET section is dropped, because splitQueryString
                // throws before any pair is added; the request still continues.
                Log.Write("Data limit exceeded when parsing GET request data.", LogCat.Warning);
            }

            try
            {
                ParsePost(postDataStr);
            }
            catch (ArgumentOutOfRangeException)
            {
                Log.Write("Data limit exceeded when parsing POST request data.", LogCat.Warning);
            }
        }

        /// <summary>
        /// Copies all the POST name/value pairs to a NameValueCollection instance.
        /// </summary>
        public NameValueCollection PostToNameValueCollection() {
            // ToDictionary cannot throw on duplicates here because Data keys are already unique;
            // array entries contribute only Value, which is empty once a key holds several values.
            var dict = Data.Where(a => a.Value.Type == PostDataType.POST).ToDictionary(a => a.Key, a => a.Value.Value);
            var nameValueCollection = new NameValueCollection();
            if (dict != null && dict.Count > 0) {
                foreach (var key in dict.Keys) {
                    nameValueCollection.Add(key, dict[key]);
                }
            }
            return nameValueCollection;
        }

        /// <summary>
        /// Copies all the GET name/value pairs to a NameValueCollection instance.
        /// </summary>
        public NameValueCollection GetToNameValueCollection() {
            var dict = Data.Where(a => a.Value.Type == PostDataType.GET).ToDictionary(a => a.Key, a => a.Value.Value);
            var nameValueCollection = new NameValueCollection();
            if (dict != null && dict.Count > 0) {
                foreach (var key in dict.Keys) {
                    nameValueCollection.Add(key, dict[key]);
                }
            }
            return nameValueCollection;
        }

        /// <summary>
        /// Sets the maximum stream size in bytes ans the maximum input variables that can be set.
        /// </summary>
        /// <param name="maxStreamSizeInBytes">Maximum size of the POST section of the request.</param>
        /// <param name="maxInputVariablesEach">Maximum POST variables and GET variables accepted when parsing the request</param>
        public static void SetLimits(int maxStreamSizeInBytes, int maxInputVariablesEach)
        {
            if (maxStreamSizeInBytes >= MAX_STREAM_SIZE_MIN &&
                maxStreamSizeInBytes <= MAX_STREAM_SIZE_MAX)
            {
                MaxStreamSizeInBytes = maxStreamSizeInBytes;
            }
            if (maxInputVariablesEach >= MAX_INPUT_VARS_MIN &&
                maxInputVariablesEach <= MAX_INPUT_VARS_MAX)
            {
                MaxInputVariablesEach = maxInputVariablesEach;
            }
        }

        /// <summary>
        /// Gets the number of variables that came as POST or as GET.
        /// </summary>
        /// <param name="type">POST or GET data</param>
        public int Count(PostDataType type)
        {
            // With PostDataType.Any every entry counts, whatever its type.
            return (from c in Data where type == PostDataType.Any || c.Value.Type == type select c).ToList().Count;
        }

        /// <summary>
        /// Checks to see if the supplied value exists in the POST data.
        /// </summary>
        /// <param name="key">POST data variable name.</param>
        public bool ContainsKey(string key)
        {
            return Data.ContainsKey(key);
        }

        /// <summary>
        /// Checks to see if the supplied value exists in the POST data.
        /// </summary>
        /// <param name="key">POST data variable name.</param>
        /// <param name="mode">POST or GET</param>
        public bool ContainsKey(string key, PostDataType mode)
        {
            if (!Data.ContainsKey(key)) { return false; }

            // PostDataType.Any matches an entry of either type; any other mode must equal the
            // stored type.
            if (mode != PostDataType.Any && Data[key].Type != mode)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Gets an array of values based on the key name, mode and filter type specified.
        /// </summary>
        /// <param name="key">POST data variable name.</param>
        /// <param name="mode">POST or GET</param>
        /// <param name="stringFilterType">Type of filter to apply to string values</param>
        /// <param name="flags">String filter flags</param>
        public string[] GetArray(string key, PostDataType mode = PostDataType.Any, FilterType stringFilterType = FilterType.String, FilterFlags flags = FilterFlags.None)
        {
            // Missing keys and type mismatches return an empty array rather than null, so callers
            // can enumerate without checks.
            if (!Data.ContainsKey(key)) { return new string[0]; }

            if (mode != PostDataType.Any && Data[key].Type != mode)
            {
                return new string[0];
            }

            var arrValues = Data[key].ArrayValues();
            // With FilterType.None the values are returned unfiltered and empty entries are kept.
            if (stringFilterType == FilterType.None) { return arrValues; }

            var values = new List<String>();
            foreach(var value in arrValues)
            {
                // A filter type with no case here leaves newVal null, so every value is dropped
                // from the result.
                string newVal = null;
                switch (stringFilterType)
                {
                    case FilterType.Email: 
                        {
                            newVal = value.SanitizeEmail();
                            break;
                        }
                    case FilterType.EmailList: 
                        {
                            newVal = value.SanitizeEmailList();
                            break;
                        }
                    case FilterType.String: 
                        {
                            newVal = value.SanitizeString(flags);
                            break;
                        }
                    case FilterType.Hostname: 
                        {
                            newVal = value.SanitizeHostname();
                            break;
                        }
                    case FilterType.GUID: 
                        {
                            newVal = value.SanitizeGUID();
                            break;
                        }
                    case FilterType.GUIDList: 
                        {
                            newVal = value.SanitizeGUIDList();
                            break;
                        }
                    case FilterType.Base64: 
                        {
                            newVal = value.SanitizeBase64();
                            break;
                        }
                    case FilterType.WebAddress: 
                        {
                            newVal = value.IsValidURL() ? value : null;
                            break;
                        }
                }

                // Values that a filter reduces to empty or whitespace are left out, so the result
                // can be shorter than the input.
                if (!string.IsNullOrWhiteSpace(newVal)) { values.Add(newVal); }
            }

            return values.ToArray();
        }

        /// <summary>
        /// Gets arrray of values as long, removing zero (0) and negative value entries.
        /// </summary>
        /// <param name="key">Key to extract values from.</param>
        /// <param name="mode">POST or GET</param>
        public long[] GetIntArray(string key, PostDataType mode = PostDataType.Any, bool distinct = true)
        {
            var arrValues = GetArray(key, mode, FilterType.None);
            if (arrValues == null || arrValues.Length == 0) { return new long[0]; }

            // Only FormatException is caught; a value outside the long range throws
            // OverflowException and escapes to the caller.
            var intValues = Array.ConvertAll(arrValues, s =>
            {
                try
                {
                    return long.Parse(s);
                }
                catch (FormatException)
                {
                    return 0L;
                }
            });

            // Zero doubles as the marker for unparsable input, so it is removed together with
            // negatives; for "5,x,-2,5" this gives {5,5}, then {5} when distinct.
            intValues = intValues.Where(i => i > 0).ToArray();
            if (distinct) { intValues = intValues.Distinct().ToArray(); }
            return intValues;
        }

        /// <summary>
        /// Convert string to boolean (true, 1, on and yes are valid boolean values that evaluate to true).
        /// </summary>
        /// <param name="value">A value representing true or false.</param>
        public bool ToBoolean(string value)
        {
            // Comparison is case-insensitive through the lowercase form; any other text, including
            // "0" or "no", yields false. A null value throws.
            if (new[] { "true", "1", "on", "yes" }.Contains(value.ToLowerInvariant())) { return true; }
            return false;
        }

        /// <summary>
        /// Converts the value retrieved as int32 to the supplied enum type. Uses default value if parsing fails.
        /// </summary>
        public TEnum GetEnumFromInt<TEnum>(string key, TEnum defaultValue, PostDataType postMode = PostDataType.Any) where TEnum : struct
        {
            // A missing or non-numeric key becomes 0 first, so the enum value 0 is tried before
            // defaultValue is used.
            int val = GetInt32(key, 0, postMode);
            TEnum result = defaultValue;
            // Enum.TryParse accepts numeric strings even when no member has that value, so an
            // undefined number becomes an enum value rather than the default.
            if (!Enum.TryParse(val.ToString(), out result)) { result = defaultValue; }
            return result;
        }

        /// <summary>
        /// Converts the value retrieved as int64 to the supplied enum type. Uses default value if parsing fails.
        /// </summary>
        public TEnum GetEnumFromInt64<TEnum>(string key, TEnum defaultValue, PostDataType postMode = PostDataType.Any) where TEnum : struct
        {
            long val = GetInt64(key, 0, postMode);
            TEnum result = defaultValue;
            if (!Enum.TryParse(val.ToString(), out result)) { result = defaultValue; }
            return result;
        }

        /// <summary>
        /// Tries to retrieve the value as a boolean. 
        /// Uses default value if fails.
        /// </summary>
        public bool GetBoolean(string key, bool defaultValue = false, PostDataType postMode = PostDataType.Any)
        {
            if (!Data.ContainsKey(key) ||
                (postMode != PostDataType.Any && Data[key].Type != postMode))
            {
                return defaultValue;
            }

            // "true" and "false" are checked before the numeric path, ignoring case; otherwise
            // only a value of exactly 1 counts as true.
            if (string.Equals(Data[key].Value, "true", StringComparison.OrdinalIgnoreCase)) { return true; }
            if (string.Equals(Data[key].Value, "false", StringComparison.OrdinalIgnoreCase)) { return false; }

            // The numeric fallback uses 0 as its default, so a present but unparsable value gives
            // false, not defaultValue.
            return GetInt16(key, 0, postMode) == 1;
        }

        /// <summary>
        /// Tries to retrieve the value as a 16 bit integer.
        /// Uses default value if fails.
        /// </summary>
        public short GetInt16(string key, short defaultValue = 0, PostDataType postMode = PostDataType.Any)
        {
            if (!Data.ContainsKey(key) ||
                (postMode != PostDataType.Any && Data[key].Type != postMode))
            {
                return defaultValue;
            }

            try
            {
                // Convert.ToInt16 uses the current culture; overflow, bad format and null all fall
                // back to defaultValue through the catch.
                return Convert.ToInt16(Data[key].Value);
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Tries to retrieve the value as a 32 bit integer.
        /// Uses default value if fails.
        /// </summary>
        public int GetInt32(string key, int defaultValue = 0, PostDataType postMode = PostDataType.Any, bool strict = false, bool enforcePositive = false)
        {
            if (!Data.ContainsKey(key) ||
                (postMode != PostDataType.Any && Data[key].Type != postMode))
            {
                return defaultValue;
            }

            try
            {
                var value = Data[key].Value;
                if (strict)
                {
                    // Strict mode strips every character except digits and '-', so "1,234 kg"
                    // becomes 1234; a minus sign left in the middle still fails to parse and gives
                    // the default.
                    value = Regex.Replace(value, @"[^0-9-]", string.Empty);
                }
                // With enforcePositive, zero or a negative number gives the default value.
                int result = Convert.ToInt32(value);
                return enforcePositive && result <= 0 ? defaultValue : result;
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Tries to retrieve the value as a 64 bit integer.
        /// Uses default value if fails.
        /// </summary>
        public long GetInt64(string key, long defaultValue = 0, PostDataType postMode = PostDataType.Any)
        {
            if (!Data.ContainsKey(key) ||
                (postMode != PostDataType.Any && Data[key].Type != postMode))
            {
                return defaultValue;
            }

            try
            {
                return Convert.ToInt64(Data[key].Value);
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Tries to retrieve the value as a nullable DateTime.
        /// Uses default value if fails.
        /// </summary>
        public DateTime? GetDateTime(string key, DateTime? defaultValue, string format, PostDataType postMode = PostDataType.Any, bool throwOnParseFail = true)
        {
            // The value goes through the default String filter before parsing, so the date text
            // seen here is the sanitized form.
            var dtStr = GetString(key, null, postMode);
            if (string.IsNullOrWhiteSpace(dtStr))
            {
                return defaultValue;
            }

            try
            {
                // Undoes a percent-encoded colon that a double-encoded value can still contain
                // after URL decoding; for "12%3A30" this gives "12:30".
                dtStr = dtStr.Replace("%3A", ":");
                return DateTime.ParseExact(dtStr, format, CultureInfo.InvariantCulture);
            }
            catch (FormatException)
            {
                // When the caller asks not to throw, a bad value returns null rather than
                // defaultValue, so callers can tell "absent" from "invalid".
                if (throwOnParseFail) { throw; }
                return null;
            }
        }

        /// <summary>
        /// Tries to retrieve the value as a nullable DateTime.
        /// Uses default value if fails.
        /// </summary>
        public DateTime? GetISODateTime(string key, DateTime? defaultValue, bool forceIntoUtc, PostDataType postMode = PostDataType.Any, bool throwOnParseFail = true)
        {
            var dtStr = GetString(key, null, postMode);
            if (string.IsNullOrWhiteSpace(dtStr))
            {
                return defaultValue;
            }

            try
            {
                dtStr = dtStr.Replace("%3A", ":");

                var conversion = DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal;

                // Length 16 is "yyyy-MM-ddTHH:mm"; seconds and a UTC offset are appended so that
                // one exact format covers all accepted lengths.
                if (dtStr.Length == 16)
                {
                    dtStr += ":00+00:00";
                }
                else if (dtStr.Length == 19)
                {
                    dtStr += "+00:00";
                }
                else if (dtStr.Length == 25 && !dtStr.EndsWith("+00:00"))
                {
                    if (forceIntoUtc)
                    {
                        dtStr = dtStr.Substring(0, 19) + "+00:00";
                    }
                    else
                    {
                        // assume local and convert to universal so just +00:00 bits don't mess up the time settings specified
                        conversion = DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeLocal;
                    }
                }

                // Any other length goes through unchanged and must match this format exactly or
                // raise FormatException; AdjustToUniversal makes the result a UTC value.
                return DateTime.ParseExact(dtStr, "yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture, conversion);
            }
            catch (FormatException)
            {
                if (throwOnParseFail) { throw; }
                return null;
            }
        }

        public string[] GetArray(string key, FilterType filterType, FilterFlags filterFlags = FilterFlags.None, PostDataType mode = PostDataType.Any) => GetArray(key, mode, filterType, filterFlags);

        public string GetString(string key, FilterType filterType, FilterFlags filterFlags = FilterFlags.None, string defaultValue = null, PostDataType postMode = PostDataType.Any) => GetString(key, defaultValue, postMode, filterType, filterFlags);

        /// <summary>
        /// Tries to retrieve the POST data as a string.
        /// Uses default value if fails.
        ///</summary>
        public string GetString(string key, string defaultValue = null, 
                                PostDataType postMode = PostDataType.Any, 
                                FilterType stringFilterType = FilterType.String,
                                FilterFlags flags = FilterFlags.None)
        {
            // A key present with a null entry is treated as absent and returns defaultValue.
            if (!Data.ContainsKey(key) ||
                Data[key] == null ||
                (postMode != PostDataType.Any && Data[key].Type != postMode))
            {
                return defaultValue;
            }

            // A present but blank value returns null, not defaultValue.
            if (string.IsNullOrWhiteSpace(Data[key].Value))
            {
                return null;
            }

            // The value is always trimmed here, before filtering, whatever the DoNotTrim flag
            // says.
            var str = Data[key].Value.Trim();

            switch (stringFilterType)
            {
                case FilterType.Email:
                    {
                        str = str.SanitizeEmail();
                        break;
                    }
                case FilterType.EmailList:
                    {
                        str = str.SanitizeEmailList();
                        break;
                    }
                case FilterType.String:
                    {
                        str = str.SanitizeString(flags);
                        break;
                    }
                case FilterType.Hostname:
                    {
                        str = str.SanitizeHostname();
                        break;
                    }
                case FilterType.GUID:
                    {
                        str = str.SanitizeGUID();
                        break;
                    }
                case FilterType.GUIDList:
                    {
                        str = str.SanitizeGUIDList();
                        break;
                    }
                case FilterType.Base64:
                    {
                        str = str.SanitizeBase64();
                        break;
                    }
                case FilterType.WebAddress:
                    {
                        // An invalid address returns null at once, skipping the later trim step.
                        if (!str.IsValidURL()) { return null; }
                        break;
                    }
            }

            // The second trim runs only when DoNotTrim is set; since the value was already trimmed
            // above, it changes only whitespace that the filter itself leaves.
            if ((flags & FilterFlags.DoNotTrim) == FilterFlags.DoNotTrim)
            {
                str = str.Trim();
            }

            return str;
        }

        /// <summary>
        /// Tries to retrieve the POST data as a string but splits the value up by line carraige return/line feed and provides it as a list.
        /// </summary>
        public List<string> GetStringList(string key, 
                                    PostDataType postMode = PostDataType.Any,
                                    FilterType stringFilterType = FilterType.String,
                                    FilterFlags flags = FilterFlags.None)
        {
            if (!Data.ContainsKey(key) ||
                Data[key] == null ||
                (postMode != PostDataType.Any && Data[key].Type != postMode))
            {
                return new List<string>();
            }

            if (string.IsNullOrWhiteSpace(Data[key].Value))
            {
                return new List<string>();
            }

            // Splitting on both '\r' and '\n' with empty entries removed makes CRLF, LF and blank
            // lines all act as a single separator.
            var values = Data[key].Value.Trim().Split(new [] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            var filtered = new List<string>();

            foreach (var value in values)
            {
                string str = value;

                switch (stringFilterType)
                {
                    case FilterType.Email:
                        {
                            str = str.SanitizeEmail();
                            break;
                        }
                    case FilterType.EmailList:
                        {
                            str = str.SanitizeEmailList();
                            break;
                        }
                    case FilterType.String:
                        {
                            str = str.SanitizeString(flags);
                            break;
                        }
                    case FilterType.Hostname:
                        {
                            str = str.SanitizeHostname();
                            break;
                        }
                    case FilterType.GUID:
                        {
                            str = str.SanitizeGUID();
                            break;
                        }
                    case FilterType.GUIDList:
                        {
                            str = str.SanitizeGUIDList();
                            break;
                        }
                    case FilterType.Base64:
                        {
                            str = str.SanitizeBase64();
                            break;
                        }
                    case FilterType.WebAddress:
                        {
                            if (!str.IsValidURL()) { str = null; }
                            break;
                        }
                }

                // Lines that end up empty after filtering are dropped, not kept as empty entries.
                if (!string.IsNullOrWhiteSpace(str))
                {
                    if ((flags & FilterFlags.DoNotTrim) == FilterFlags.DoNotTrim)
                    {
                        str = str.Trim();
                    }
                    filtered.Add(str);
                }
            }

            return filtered;
        }

        /// <summary>
        /// Returns the largest trailing number among keys of the form name plus letter plus digits,
        /// such as "row-12" giving 12, or -1 when none match. postMode is not applied; keys of both
        /// types are checked.
        /// </summary>
        public int GetMaximumIndexedValue(PostDataType postMode = PostDataType.Any)
        {
            int max = -1;
            var regex = new Regex(@"^([a-zA-Z0-9-_]+)([a-zA-Z-_])([\d]+)$");
            foreach (var key in Data.Keys)
            {
                if (regex.IsMatch(key))
                {
                    try
                    {
                        var match = regex.Matches(key)[0];
                        // The last group holds the digits; a number too large for int throws, and
                        // that key is skipped.
                        int num = Convert.ToInt32(match.Groups[match.Groups.Count - 1].Value);
                        if (num > max) { max = num; }
                    }
                    catch (Exception)
                    {
                        ;
                    }
                }
            }

            return max;
        }

        public int GetMaximumIndexedValue(string key, PostDataType postMode = PostDataType.Any)
        {
            int max = -1;
            // The key is placed into the pattern as it is, so regex metacharacters in it act as
            // pattern syntax; for key "item", "item3" and "item10" give 10.
            var regex = new Regex(@"^(" + key + @")([\d]+)$");
            foreach (var dkey in Data.Keys)
            {
                if (regex.IsMatch(dkey))
                {
                    try
                    {
                        var match = regex.Matches(dkey)[0];
                        int num = Convert.ToInt32(match.Groups[match.Groups.Count - 1].Value);
                        if (num > max) { max = num; }
                    }
                    catch (Exception)
                    {
                        ;
                    }
                }
            }

            return max;
        }

        /// <summary>
        /// Gets the boundary string for multipart data.
        /// </summary>
        /// <param name="ctype">Content type string to get boundary from.</param>
        private static string GetBoundary(string ctype)
        {
            // With no parameters in the content type there is no boundary, so null is returned.
            if (!ctype.Contains(";"))
            {
                return null;
            }

            try
            {
                // Takes the first parameter after ';' and prefixes "--" as multipart delimiter
                // lines do; for "multipart/form-data; boundary=abc" this gives "--abc".
                string boundary = "--" + ctype.Split(';')[1].Split('=')[1];
                return boundary;
            }
            catch (IndexOutOfRangeException)
            {
                return null;
            }
        }

        /// <summary>
        /// Reads the input stream containg the POST data.
        /// </summary>
        /// <param name="request">HttpListener context request so that POST data can be ready.</param>
        private string ReadInputStream(HttpListenerRequest request)
        {
            // Requests with no body give null, which ParsePost treats as no POST data.
            if (!request.HasEntityBody)
            {
                return null;
            }

            string boundary = GetBoundary(request.ContentType);

            // Multipart bodies are never read or parsed, so file-upload forms yield no POST
            // values.
            if (request.ContentType.Contains("multipart/form-data")) {
                return null;
            }
            var postStr = (string)null;

            // Limit size of post content to protect against memory consumption attack.
            if (request.ContentLength64 > MaxStreamSizeInBytes)
            {
                Log.Write("Request POST data exceeds limit: {0}", LogCat.Info, request.ContentLength64);
            }
            else
            {
                using (var input = request.InputStream)
                using (var buffered = new MemoryStream())
                {
                    var buffer = new byte[8192];
                    long total = 0;
                    int read;
                    // The running total is checked per 8 KiB chunk, so a body whose declared
                    // length understates its size is still cut off at the limit.
                    while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        total += read;
                        // At most one chunk beyond the limit is read into memory before the body
                        // is dropped.
                        if (total > MaxStreamSizeInBytes)
                        {
                            Log.Write("Request POST data exceeds limit: {0}", LogCat.Info, total);
                            return null;
                        }
                        buffered.Write(buffer, 0, read);
                    }

                    buffered.Position = 0;
                    // Decodes with the request's declared encoding only after the whole body is
                    // buffered, so multibyte characters are never split across chunk boundaries.
                    using (var sr = new StreamReader(buffered, request.ContentEncoding))
                    {
                        postStr = sr.ReadToEnd();
                    }
                }
            }

            return postStr;
        }

        /// <summary>
        /// Adds a POST or GET variable to the object.
        /// </summary>
        /// <param name="key">Key name</param>
        /// <param name="value">Value</param>
        /// <param name="isPost">If true, sets the PostDataType to POST otherwise, sets it to GET</param>
        private void addPostDataItem(string key, string value, bool isPost) {
            // A trailing "[]" marks an array-style field; stripping it lets "tag[]" and "tag"
            // merge into one entry.
            if (key.EndsWith("[]")) {
                key = key.Substring(0, key.Length - 2);
            }

            if (Data.ContainsKey(key))
            {
                // if the existing key type supports an array of values, add it to array.
                if ((!isPost && Data[key].Type == PostDataType.GET) || (isPost && Data[key].Type == PostDataType.POST))
                {
                    if (Data[key].ArrayValue == null)
                    {
                        Data[key].ArrayValue = new List<string>();
                        Data[key].ArrayValue.Add(Data[key].Value);
                        Data[key].ArrayValue.Add(value);
                        Data[key].Value = string.Empty;
                    }
                    else
                    {
                        Data[key].ArrayValue.Add(value);
                    }
                    return; 
                }
                // otherwise replace it completely.
                Data[key] = new PostData { Type = isPost ? PostDataType.POST : PostDataType.GET, Value = value };
                return;
            }

            Data.Add(key, new PostData { Type = isPost ? PostDataType.POST : PostDataType.GET, Value = value });
        }

        /// <summary>
        /// Splits the request into GET and POST sections.
        /// </summary>
        private string[] splitQueryString(string str, int count, bool throwOnLimit)
        {
            // Split with a count stops at that many parts, and the last part keeps any remaining
            // '&' text in one piece.
            var arr = str.Split(new [] { '&' }, count, StringSplitOptions.RemoveEmptyEntries);

            // Reaching exactly the limit counts as exceeded, since the rest cannot be told apart
            // from one real value; a section with exactly the limit number of pairs is rejected
            // too. '&' is the non-short-circuit AND here, which gives the same result for bools.
            if (arr.Length == count & throwOnLimit) { throw new ArgumentOutOfRangeException("Data limit exceeded"); }

            return arr;
        }

        /// <summary>
        /// Parses POST string.
        /// </summary>
        /// <param name="postDataStr">POST data string.</param>
        private void ParsePost(string postDataStr)
        {
            if (Data == null) { Data = new Dictionary<string, PostData>(); }

            if (!string.IsNullOrWhiteSpace(postDataStr))
            {
                var pairs = splitQueryString(postDataStr, MaxInputVariablesEach, true);
                foreach (var data in pairs)
                {
                    // Pairs without exactly one '=' are skipped, and so are blank names or values,
                    // so "a=", "=b" and "a=b=c" are all ignored.
                    string[] nameAndValue = data.Split(new [] { '=' });
                    if (nameAndValue.Length == 2 && !string.IsNullOrWhiteSpace(nameAndValue[0]) && !string.IsNullOrWhiteSpace(nameAndValue[1]))
                    {
                        // Decoding before stripping "[]" means an encoded "%5B%5D" is also
                        // removed; all occurrences go, not only a trailing one.
                        var key = ConvertFromHTML(nameAndValue[0]).Replace("[]", string.Empty).Trim();
                        var value = ConvertFromHTML(nameAndValue[1]).Trim();

                        addPostDataItem(key, value, true);
                    }
                }
            }
        }

        /// <summary>
        /// Parses GET string.
        /// </summary>
        /// <param name="getDataStr">GET data string.</param>
        private void ParseGet(string getDataStr)
        {
            if (Data == null) { Data = new Dictionary<string, PostData>(); }

            if (!string.IsNullOrEmpty(getDataStr))
            {
                var pairs = splitQueryString(getDataStr, MaxInputVariablesEach, true);
                foreach (string str in pairs)
                {
                    string[] nameAndValue = str.Split(new [] { '=' });
                    if (nameAndValue.Length == 2 && !string.IsNullOrWhiteSpace(nameAndValue[0]) && !string.IsNullOrWhiteSpace(nameAndValue[1]))
                    {
                        // Unlike POST, "[]" here is only stripped at the end of the key, inside
                        // addPostDataItem.
                        var key = ConvertFromHTML(nameAndValue[0]).Trim();
                        var value = ConvertFromHTML(nameAndValue[1]).Trim();

                        addPostDataItem(key, value, false);
                    }
                }
            }
        }

        /// <summary>
        /// Converts URL encoded string to regular string.
        /// </summary>
        private static string ConvertFromHTML(string data)
        {
            // UrlDecode turns '+' into a space and decodes percent escapes.
            return WebUtility.UrlDecode(data);
        }

        /// <summary>
        /// Dumps the POST values with the exception of the actual password value.
        /// </summary>
        public void Dump()
        {
            Log.Write("Dumping request data.", LogCat.Debug);

            if (Data == null || Data.Count == 0) { Log.Write("No request data.", LogCat.Debug); return; }

            foreach(var val in Data)
            {
                // Restricted keys are masked whether they hold one value or an array.
                if (KeyIsRestricted(val.Key))
                {
                    Log.Write("  \"{0}\" = \"{1}\" ({2})", LogCat.Debug, val.Key, "<Redacted>", val.Value.Type.ToString());
                }
                else
                {
                    if (val.Value.ArrayValue != null && val.Value.ArrayValue.Count > 0)
                    {
                        Log.Write(val.Key + " (array):", LogCat.Debug);
                        foreach (var avalue in val.Value.ArrayValue)
                        {
                            Log.Write("  " + avalue + " (" + val.Value.Type.ToString() + ")", LogCat.Debug);
                        }
                        continue;
                    }
                    Log.Write("  \"{0}\" = \"{1}\" ({2})", LogCat.Debug, val.Key, val.Value.Value, val.Value.Type.ToString());
                }
            }
        }

        /// <summary>
        /// Matches are case-insensitive only for "password"; the prefix and the listed names must
        /// match exactly.
        /// </summary>
        private bool KeyIsRestricted(string key)
        {
            if (key.ToLowerInvariant().Contains("password")) { return true; }
            if (key.StartsWith("sitfa-")) { return true; }
            switch (key)
            {
                case "sipassword": { return true; }
                case "ss-ad-lapsp": { return true; }
                case "ems-smtp-p": { return true; }
                case "saml-conf-cpw": { return true; }
                case "code": { return true; }
                case "conf-tenant-proxy-pxpw": { return true; }
            }

            return false;
        }
    }
}
