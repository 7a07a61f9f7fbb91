/*
 * Maps HistoryAction and HistoryActionCategory members to metadata declared as attributes on each
 * member, read through reflection. Every public helper goes through the private GetAttr overloads,
 * which look up the declared field of a single enum value. Nothing is cached or shared, so each
 * call reflects afresh. All and the two filters treat HistoryAction as a bit set, while ByCategory
 * groups members into lists and the other helpers fall back to fixed defaults when a member has no
 * attribute.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace zentenix.lapsui.db.LAPSDB.History
{
    /// <summary>
    /// Placed on a HistoryActionCategory member to give the key of its display label, which
    /// CategoryLanguageString reads back.
    /// </summary>
    public class HistoryActionCategoryAttr : Attribute
    {
        public string LanguageStringKey { get; set; }

        public HistoryActionCategoryAttr(string languageString)
        {
            LanguageStringKey = languageString;
        }
    }

    /// <summary>
    /// Placed on a HistoryAction member; members without it are skipped by All, ByCategory and both
    /// filters, and get defaults from the lookup helpers.
    /// </summary>
    public class HistoryActionAttr : Attribute
    {
        public HistoryActionCategory Category { get; set; } = HistoryActionCategory.Other;
        public EventLogEntryType WindowsEventLogType { get; set; } = EventLogEntryType.Information;
        public string LanguageStringKey { get; set; }
        /// <summary>
        /// When true, the member is left out of All and ByCategory unless the caller asks for
        /// hidden items.
        /// </summary>
        public bool Hidden { get; set; }

        public HistoryActionAttr(HistoryActionCategory category, EventLogEntryType welType,
            string languageString, bool hidden = false)
        {
            Category = category;
            WindowsEventLogType = welType;
            LanguageStringKey = languageString;
            Hidden = hidden;
        }
    }

    public static class HistoryActionHelper
    {
        /// <summary>
        /// Enum.GetName returns null for a value that is not exactly one declared member, such as
        /// several members ORed together, so callers should pass single members; the first matching
        /// attribute is returned, or null if the member has none.
        /// </summary>
        private static HistoryActionAttr GetAttr(HistoryAction action)
        {
            return typeof(HistoryAction).GetField(Enum.GetName(typeof(HistoryAction), action))!
                .GetCustomAttributes(typeof(HistoryActionAttr), false)
                .FirstOrDefault() as HistoryActionAttr;
        }

        private static HistoryActionCategoryAttr GetAttr(HistoryActionCategory action)
        {
            return typeof(HistoryActionCategory).GetField(Enum.GetName(typeof(HistoryActionCategory), action))!
                .GetCustomAttributes(typeof(HistoryActionCategoryAttr), false)
                .FirstOrDefault() as HistoryActionCategoryAttr;
        }

        /// <summary>
        /// Builds a mask by ORing every attributed member onto None; for example, if only members A
        /// and B carry the attribute and B is hidden, the result is A alone, or A | B with
        /// includeHiddenItems.
        /// </summary>
        public static HistoryAction All(bool includeHiddenItems = false)
        {
            HistoryAction result = HistoryAction.None;
            var all = Enum.GetValues(typeof(HistoryAction)) as HistoryAction[];
            foreach (var item in all!)
            {
                var attr = GetAttr(item);
                if (attr != null)
                {
                    if (attr.Hidden && !includeHiddenItems)
                    {
                        continue;
                    }

                    result |= item;
                }
            }

            return result;
        }

        public static IReadOnlyDictionary<HistoryActionCategory, List<HistoryAction>> ByCategory(
            bool includeHiddenItems = false)
        {
            Dictionary<HistoryActionCategory, List<HistoryAction>> result = new();
            var all = Enum.GetValues(typeof(HistoryAction)) as HistoryAction[];

            foreach (var item in all!)
            {
                var attr = GetAttr(item);
                if (attr != null)
                {
                    if (attr.Hidden && !includeHiddenItems)
                    {
                        continue;
                    }

                    if (result.ContainsKey(attr.Category))
                    {
                        result[attr.Category].Add(item);
                    }
                    else
                    {
                        result.Add(attr.Category, new List<HistoryAction>() {item});
                    }
                }
            }

            // OrderBy on the enum key sorts by its underlying numeric value, so the result is
            // filled in ascending category order, while each list keeps the order of
            // Enum.GetValues.
            return result
                .OrderBy(a => a.Key)
                .ToDictionary(
                    x => x.Key,
                    x => x.Value
                );
        }

        public static EventLogEntryType WindowsEventLogType(HistoryAction action)
        {
            var attr = GetAttr(action);
            if (attr == null)
            {
                return EventLogEntryType.Information;
            }

            return attr.WindowsEventLogType;
        }

        public static string CategoryLanguageString(HistoryActionCategory category)
        {
            var attr = GetAttr(category);
            if (attr == null)
            {
                return "label_UnknownCategory";
            }

            return attr.LanguageStringKey;
        }

        public static string ActionLanguageString(HistoryAction action)
        {
            var attr = GetAttr(action);
            if (attr == null)
            {
                return "label_UnknownAction";
            }

            return attr.LanguageStringKey;
        }

        /// <summary>
        /// Keeps only the bits of hidden members by clearing every attributed member that is not
        /// hidden; bits of unattributed members, and bits no member covers, pass through unchanged.
        /// </summary>
        public static HistoryAction OnlyHiddenItems(HistoryAction list)
        {
            foreach (var item in Enum.GetValues(typeof(HistoryAction))!)
            {
                var attr = GetAttr((HistoryAction) item);

                if (attr == null || attr.Hidden)
                {
                    continue; // leave it
                }

                list &= ~(HistoryAction) item; // remove it
            }

            return list;
        }

        /// <summary>
        /// Mirror of OnlyHiddenItems: clears the bits of hidden members and leaves everything else,
        /// including unattributed members, as given.
        /// </summary>
        public static HistoryAction RemoveHiddenItems(HistoryAction list)
        {
            foreach (var item in Enum.GetValues(typeof(HistoryAction))!)
            {
                var attr = GetAttr((HistoryAction) item);

                if (attr == null || !attr.Hidden)
                {
                    continue; // leave it
                }

                list &= ~(HistoryAction) item; // remove it
            }

            return list;
        }
    }
}
