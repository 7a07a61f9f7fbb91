/*
 * Holds the id, name, title, class list and extra attributes of one HTML element and writes them
 * into a StringBuilder as name="value" pairs. Components add to it in their SetProperties step.
 * GetAttributes then writes everything and locks the object, so each guarded setter and each Add,
 * Remove or Enable call after that throws InvalidOperationException. Classes are kept without
 * duplicates, and custom attributes with a null value are written as bare names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using zentenix.log;

namespace zentenix.http.Components
{
    public class ComponentAttributes
    {
        private string _id;
        private string _name;
        private string _title;
        private List<string> _classList = new List<string>();
        private Dictionary<string, string> _customAttributes = new Dictionary<string, string>();
        /// <summary>
        /// Set by GetAttributes, and once it is true the guarded members refuse changes. A
        /// component whose SetProperties adds classes or attributes can't reuse an instance that
        /// has already been written.
        /// </summary>
        private bool _initialisationCompleted;

        public string ID
        {
            get { return _id; }
            set
            {
                if (_initialisationCompleted)
                    throw new InvalidOperationException("Attribute initialised.");

                _id = value;
            }
        }

        public string Name
        {
            get { return _name; }
            set
            {
                if (_initialisationCompleted)
                    throw new InvalidOperationException("Attribute initialised.");

                _name = value;
            }
        }

        public string NAME { get { return Name; } set { Name = value; } }

        public string Title
        {
            get { return _title; }
            set
            {
                if (_initialisationCompleted)
                    throw new InvalidOperationException("Attribute initialised.");

                _title = value;
            }
        }

        /// <summary>
        /// Only replacing the list is guarded. The returned list can still be changed directly,
        /// which skips both the lock and the de-duplication.
        /// </summary>
        public List<string> Class
        {
            get { return _classList; }
            set
            {
                if (_initialisationCompleted)
                    throw new InvalidOperationException("Attribute initialised.");

                _classList = value;
            }
        }

        public Dictionary<string, string> CustomAttributes
        {
            get { return _customAttributes; }
            set
            {
                if (_initialisationCompleted)
                    throw new InvalidOperationException("Attribute initialised.");

                _customAttributes = value;
            }
        }

        public ComponentAttributes()
        {
        }

        /// <summary>
        /// The fields are set directly because nothing is locked yet. A null or empty classes array
        /// keeps the empty list; otherwise the array is copied into a new list. The implicit string
        /// conversion reaches this constructor and passes its one string as a one-element array.
        /// </summary>
        public ComponentAttributes(string id = null, string name = null, params string[] classes)
            : this()
        {
            this._id = id;
            this._name = name;

            if (classes != null && classes.Length > 0)
                this._classList = classes.ToList();
        }

        /// <summary>
        /// Callers name the class list in several ways; whichever is given becomes the classes.
        /// </summary>
        public ComponentAttributes(string id = null, string name = null, string[] classList = null, string[] classNames = null, string[] ClassNames = null, string[] subClasses = null, string[] cssClasses = null, string[] htmlClass = null, string[] attributeClasses = null, string cssclasses = null, string class_ = null, string attributesClass = null, string @class = null)
            : this(id, name, classList ?? classNames ?? ClassNames ?? subClasses ?? cssClasses ?? htmlClass ?? attributeClasses ?? new[] { cssclasses ?? class_ ?? attributesClass ?? @class }.Where(c => c != null).ToArray())
        {
        }

        /// <summary>
        /// A plain string given where attributes are expected is the class list, e.g. "text-left".
        /// </summary>
        public static implicit operator ComponentAttributes(string classes) => new ComponentAttributes(null, null, classes);

        /// <summary>
        /// The classes as one space-separated string; setting it adds each of them.
        /// </summary>
        public string Classes
        {
            get { return string.Join(" ", Class); }
            // This adds rather than replaces: setting "a b" on a list holding "a" leaves ["a",
            // "b"].
            set { AddClass(value); }
        }

        public void DumpToLog()
        {
            // Only classes and custom attributes are logged, not ID, Name or Title.
            Log.Write("  Classes: {0}", LogCat.Diagnostic, Class == null ? "N/A" : string.Join(", ", Class));
            Log.Write("  Attributes: ", LogCat.Diagnostic);

            if (CustomAttributes != null && CustomAttributes.Count > 0)
            {
                foreach(KeyValuePair<string, string> kvp in CustomAttributes)
                {
                    Log.Write("    '{0}'='{1}'", LogCat.Diagnostic, kvp.Key, kvp.Value);
                }
            }
        }

        /// <summary>
        /// Names already present are skipped, compared case-sensitively by List.Contains, so each
        /// class keeps its first position.
        /// </summary>
        private void AddIndividualClasses(params string[] classNameList)
        {
            foreach (string className in classNameList)
            {
                if (Class.Contains(className))
                    continue;

                Class.Add(className);
            }
        }

        public void AddClass(string className)
        {
            if (_initialisationCompleted)
                throw new InvalidOperationException("ComponentAttribute already initialised.");

            if (Class == null)
                Class = new List<string>();

            // Space-separated input is split with empty entries dropped, so "btn  btn-primary btn"
            // on a list holding "btn" adds only "btn-primary". A single name, even an empty
            // string, is added as one entry. A null name throws when Contains is called.
            if (className.Contains(" "))
            {
                string[] classes = className.Split(new char[]{' '}, StringSplitOptions.RemoveEmptyEntries);
                AddIndividualClasses(classes);

                return;
            }

            AddIndividualClasses(new string[]{ className });
        }

        public void RemoveClass(string className)
        {
            if (_initialisationCompleted)
                throw new InvalidOperationException("ComponentAttribute already initialised.");

            if (Class == null)
                return;

            // Removes the first matching entry, and since AddClass keeps entries unique that is
            // normally the only one. Absent names are ignored.
            this.Class.Remove(className);
        }

        public void AddCustomAttribute(string name)
        {
            // A null value makes GetAttributes write the bare name, e.g. "required ".
            this.AddCustomAttribute(name, null);
        }

        public void AddCustomAttribute(string name, string value)
        {
            if (_initialisationCompleted)
                throw new InvalidOperationException("ComponentAttribute already initialised.");

            if (CustomAttributes == null)
                CustomAttributes = new Dictionary<string, string>();

            // Adding a name again overwrites its value, so the last call wins and each name is
            // written once.
            if (CustomAttributes.ContainsKey(name))
            {
                CustomAttributes[name] = value;
                return;
            }

            CustomAttributes.Add(name, value);
        }

        public virtual void GetAttributes(StringBuilder stringBuilder)
        {
            // The lock is set before anything is written, so subclasses such as FormAttributes
            // must add their own attributes before calling this.
            _initialisationCompleted = true;

            if (!string.IsNullOrWhiteSpace(ID))
                stringBuilder.AppendFormat("id=\"{0}\" ", ID);
                    
            if (!string.IsNullOrWhiteSpace(Name))
                stringBuilder.AppendFormat("name=\"{0}\" ", Name);

            if (!string.IsNullOrWhiteSpace(Title))
                stringBuilder.AppendFormat("title=\"{0}\" ", Title);

            if (Class != null && Class.Count > 0)
                stringBuilder.AppendFormat("class=\"{0}\" ", string.Join(" ", Class));

            // Each pair ends in a space. The order is id, name, title, class, then the custom
            // attributes as the dictionary enumerates them. E.g. ID "x", classes [a, b] and custom
            // {disabled=disabled, required=null} write id="x" class="a b" disabled="disabled"
            // required .
            if (CustomAttributes != null && CustomAttributes.Count > 0)
            {
                foreach(KeyValuePair<string, string> kvp in this.CustomAttributes)
                {
                    if (kvp.Value == null)
                    {
                        stringBuilder.AppendFormat("{0} ", kvp.Key);
                        continue;
                    }

                    stringBuilder.AppendFormat("{0}=\"{1}\" ", kvp.Key, kvp.Value);
                }
            }
        }

        public void LabelledBy(string labelId)
        {
            AddCustomAttribute("aria-labelledby", labelId);
        }

        public void ReadOnly()
        {
            AddCustomAttribute("readonly", "readonly");
        }

        /// <summary>
        /// Removes the disabled attribute if it is present, and like the other mutators it throws
        /// once the set has been written.
        /// </summary>
        public void Enable()
        {
            if (_initialisationCompleted)
                throw new InvalidOperationException("ComponentAttribute already initialised.");

            if (this.CustomAttributes.ContainsKey("disabled"))
                this.CustomAttributes.Remove("disabled");
        }

        public void Disable()
        {
            // Returns early when the attribute is already disabled, so a repeat call after the
            // object is written doesn't throw. Otherwise AddCustomAttribute applies the usual
            // lock.
            if (this.CustomAttributes.ContainsKey("disabled") && this.CustomAttributes["disabled"] == "disabled")
                return;

            AddCustomAttribute("disabled", "disabled");
        }
    }
}
