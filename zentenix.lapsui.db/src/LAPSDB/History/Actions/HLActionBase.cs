/*
 * Base for history actions: a subclass supplies the action type, message text and optional
 * metadata, and Insert hands them to HistoryLog.InsertWithMetaData along with UserID. Metadata is
 * flat key=value text with one pair per line, built by AssocArrayToMetadata and parsed back by
 * MetaDataToAssocArray.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace zentenix.lapsui.db.LAPSDB.History.Actions
{
    public abstract class HLActionBase : IHLAction
    {
        public long UserID { get; protected set; } = -1;
        public DateTime EventDate { get; protected set; }
        public string Username { get; protected set; }
        public string Description { get; protected set; }
        public string MetaData { get; protected set; }

        public abstract HistoryAction GetAction();
        public abstract string GetMessage();
        public virtual string GetMetaData() => null;

        public void Insert()
        {
            HistoryAction action = GetAction();
            string msg = GetMessage();
            string meta = GetMetaData();
            // UserID starts at -1 and any negative value becomes 0 here. InsertWithMetaData treats
            // zero or less as no user, so an action whose UserID was never set is stored without
            // user details.
            if (UserID < 0)
                UserID = 0;

            HistoryLog.InsertWithMetaData(action, UserID, msg, meta);
        }

        protected string AssocArrayToMetadata(Dictionary<string,string> data)
        {
            // Null or empty input gives null rather than an empty string, so the row's Metadata
            // column stays NULL.
            if (data == null || data.Count == 0)
                return null;

            StringBuilder sb = new StringBuilder();
            bool first = true;
            foreach(var pair in data)
            {
                // Entries with a blank key are skipped. A skipped entry after the first written
                // pair still adds a line break, which leaves an empty line that
                // MetaDataToAssocArray drops.
                if (!first)
                    sb.Append(Environment.NewLine);
                if (!string.IsNullOrWhiteSpace(pair.Key))
                {
                    string key = pair.Key;
                    string value = pair.Value ?? string.Empty;
                    // A value's newlines become spaces and a key's '=' becomes &equals;, so each
                    // pair stays on one line and the reader's split at the first '=' ends at the
                    // key. The key is read back in its escaped form.
                    if (value.Contains("\n"))
                        value = value.Replace("\n", " ");
                    if (key.Contains("="))
                        key = key.Replace("=", "&equals;");

                    sb.Append($"{key}={value}");
                    first = false;
                }
            }
            return sb.ToString();
        }             

        public static Dictionary<string,string> MetaDataToAssocArray(string metaData)
        {
            // Blank input, and any exception while parsing, give an empty dictionary, never null.
            if (string.IsNullOrWhiteSpace(metaData))
                return new Dictionary<string, string>();

            try
            {
                Dictionary<string, string> assoc = new Dictionary<string, string>();
                var lines = metaData.Split(new string[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
                foreach(var line in lines)
                {
                    if (!string.IsNullOrWhiteSpace(line))
                    {
                        if (line.Contains("="))
                        {
                            // The split yields at most two parts, so any '=' inside the value is
                            // kept: "path=a=b" gives key "path" and value "a=b". A repeated key
                            // keeps its last value.
                            var parts = line.Split(new char[] { '=' }, 2);
                            if (parts.Length == 2)                            
                                assoc[parts[0]] = parts[1];                            
                        }
                    }
                }
                return assoc;
            }
            catch
            {
                return new Dictionary<string, string>();
            }

        }

    }
}
