/*
 * Keeps a tree of Active Directory containers that can be cached as XML with
 * DataContractSerializer, rebuilt from live domain objects, and imported into the database.
 * DirectoryStructure owns the Root node. Load sets the filename that Save later writes back to.
 * Parent is not a data member, so a freshly built or deserialized tree has no upward links until
 * RefreshParentReferences walks it, and GetPathObjects depends on those links.
 * DirectoryObject.UpdateStructure merges a DomainContainer subtree into existing nodes by GUID,
 * and InsertIntoDatabase turns the tree into ADContainerTree nodes and imports it in a single
 * call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Runtime.Serialization;
using System.Linq;
using System.Text;

using zentenix.log;
using zentenix.activedirectory;
using zentenix.activedirectory.Containers;
using zentenix.lapsui.configuration;
using static zentenix.lapsui.service.Utilities.DatabaseEx;

namespace zentenix.lapsui.service.Config {
    /// <summary>
    /// One node of the cached container tree. Children is null rather than an empty array when the
    /// node has no children, so readers check both null and Length.
    /// </summary>
    [DataContract()]
    internal class DirectoryObject {
    #region Data Members

        /// <summary>
        /// Has no DataMember attribute, so the serializer neither writes nor reads it; after Load
        /// every Parent is null until RefreshParentReferences sets it.
        /// </summary>
        public DirectoryObject Parent;

        [DataMember(Order = 0)]
        public string Name { get; set; }

        [DataMember(Order = 1)]
        public string DistinguishedName { get; set; }

        [DataMember(Order = 2)]
        public string Path { get; set; }

        [DataMember(Order = 3)]
        public string GUID { get; set; }

        [DataMember(Order = 4)]
        public DirectoryObject[] Children { get; set; }

        /// <summary>
        /// Not required, so a cache that lacks this element still loads, and the flag reads as
        /// false.
        /// </summary>
        [DataMember(Order = 5, EmitDefaultValue = true, IsRequired = false)]
        public bool IsAdditionalDomain { get; set; }
        #endregion

    /// <summary>
    /// DataContractSerializer does not run constructors when it deserializes, so this only affects
    /// nodes created in code.
    /// </summary>
    public DirectoryObject() {
        this.Children = null;
    }

    #region Debug
    /// <summary>
    /// Writes this node and, recursively, its descendants, indenting each by one space per depth: a
    /// grandchild of the starting node is logged with level 2, so two spaces.
    /// </summary>
    public void LogDump(bool includeChildren = true, Int32 level = 0) {
        string levelSpace = "";
        if (level > 0) {
            levelSpace = levelSpace.PadLeft(level, ' ');
        }
        Log.Write("{0}{1} ({2})", LogCat.Debug, levelSpace, this.Name, this.GUID);
        if(includeChildren == true && this.Children != null && this.Children.Length > 0) {
            foreach(DirectoryObject childContainer in this.Children) {
                childContainer.LogDump(includeChildren, level + 1);
            }
        }
    }
    #endregion
    #region Path Methods
        /// <summary>
        /// Walks the Parent chain upward and reverses it, giving root-first order: for root -&gt; A
        /// -&gt; B, calling it on B yields [root, A, B]. With unset Parent links the list holds
        /// only this node.
        /// </summary>
        public IReadOnlyList<DirectoryObject> GetPathObjects() {
        List<DirectoryObject> containers = new List<DirectoryObject>();
        containers.Add(this);
        DirectoryObject parent = Parent;
        while(parent != null) {     
            containers.Add(parent);
            parent = parent.Parent;
        }
        containers.Reverse();
        return containers; 
        }

        /// <summary>
        /// Takes the Path from the first OU= (else CN=) through the first DC= label and returns the
        /// bare values. For "OU=Sales,OU=East,DC=corp,DC=example" it slices
        /// "OU=Sales,OU=East,DC=corp", yielding ["corp","East","Sales"] when reversed. Only the
        /// first DC label is kept. The prefix search is case-sensitive.
        /// </summary>
        public IReadOnlyList<string> LDAPPathToComponents(bool reverseDirection = true) {
            Int32 domainStart = this.Path.IndexOf("OU=");
            Int32 domainEnd = this.Path.IndexOf("DC=");
            if (domainStart < 0) {
                domainStart = this.Path.IndexOf("CN=");
                // With neither OU= nor CN=, the result is just the first DC value:
                // "DC=corp,DC=example" gives ["corp"].
                if (domainStart < 0) {
                    domainStart = this.Path.IndexOf("DC=");
                    if (domainStart < 0) {
                        throw new FormatException("Unable to parse path: " + this.Path);
                    }
                    domainEnd = this.Path.IndexOf(",", domainStart);
                    if (domainEnd < 0) {
                        domainEnd = this.Path.Length;
                    }
                    return new List<string>(new string[] { this.Path.Substring(domainStart + 3, domainEnd - domainStart - 3) });
                }
            }
            // Moves the end to the comma after the first DC label, so that label stays in the
            // slice. If there is no DC= at all, the slice runs to the end of Path.
            domainEnd = domainEnd < 0 ? -1 : this.Path.IndexOf(",", domainEnd);
            if (domainEnd < 0) {
                domainEnd = this.Path.Length;
            }
            string domainName = this.Path.Substring(domainStart, domainEnd - domainStart);
            // Escaped commas are swapped for a placeholder so Split does not break a name apart,
            // then restored to plain commas in each component.
            string commaToken = "[LDAPEXCOMMA]";
            //those pesky escaped commas!
            string[] pathElements = domainName.Replace("\\,", commaToken).Split(',');
            List<string> pathComponents = new List<string>();
            foreach (string pathElement in pathElements) {
                //remove prefix and add to array
                pathComponents.Add(pathElement.Substring(3).Replace(commaToken, ","));
            }
            // Default true puts the domain label first and the deepest container last.
            if (reverseDirection == true) {
                pathComponents.Reverse();
            }
            return pathComponents;
        }
        #endregion
    #region Find
        /// <summary>
        /// Depth-first pre-order search comparing GUIDs without regard to case. It returns the
        /// first matching node, or null when none of the subtree matches.
        /// </summary>
        public DirectoryObject Find(string guid) {
            if (String.Compare(guid, this.GUID, true) == 0) {
                return this;
            }
            if (Children != null) {
                foreach(DirectoryObject childDirectory in Children) {
                    DirectoryObject found = childDirectory.Find(guid);
                    if(found != null) { return found; }
                }
            }
            return null;
        }
        #endregion

#region Update Methods
        /// <summary>
        /// Copies the container's fields and clears IsAdditionalDomain, so callers that need the
        /// flag set it afterwards. Children are merged by GUID: matching existing nodes are updated
        /// in place and reused, new GUIDs get new nodes whose Parent is this node, and nodes absent
        /// from the source are dropped. The result follows the source's order.
        /// </summary>
        public void UpdateStructure(DomainContainer thisContainer) {
            this.Name = thisContainer.Name;
            this.DistinguishedName = thisContainer.DistinguishedName;
            this.Path = thisContainer.Path;
            this.GUID = thisContainer.GUID;
            this.IsAdditionalDomain = false;

            // A source with no children always leaves Children null.
            if (thisContainer.Children == null || thisContainer.Children.Count == 0) {
                if (Children == null) {
                    return;
                }
                Children = null;
            } else {
                List<DirectoryObject> childrenList;
                Dictionary<string, int> childrenCrosswalk;
                if (Children != null) {
                    childrenList = new List<DirectoryObject>();
                    // Maps each existing child's stored GUID to its array index. Duplicate GUIDs
                    // among existing children make ToDictionary throw.
                    childrenCrosswalk = Children.Select((x, i) => new { Item = x, Index = i })
                                              .ToDictionary(x => x.Item.GUID, x => x.Index);
                } else {
                    childrenList = new List<DirectoryObject>();
                    childrenCrosswalk = new Dictionary<string, int>();
                }
                IEnumerable<DomainContainer> childContainers = thisContainer.Children.OfType<DomainContainer>();
                foreach (DomainContainer childContainer in childContainers) {
                    // The lookup key is lowercased but the stored keys are used as stored, so an
                    // existing child matches only if its GUID was saved in lowercase; otherwise a
                    // new node replaces it.
                    string lowerGuid = childContainer.GUID.ToLowerInvariant();
                    if(childrenCrosswalk.ContainsKey(lowerGuid)) {
                        // The reused node keeps its existing Parent reference.
                        this.Children[childrenCrosswalk[lowerGuid]].UpdateStructure(childContainer);
                        childrenList.Add(this.Children[childrenCrosswalk[lowerGuid]]);
                    }else {
                        DirectoryObject thisObject = new DirectoryObject();
                        thisObject.Parent = this;
                        thisObject.UpdateStructure(childContainer);
                        childrenList.Add(thisObject);
                    }
                }
                // Source children that are not DomainContainer are skipped, so this can still be
                // empty; Children then stays null instead of an empty array.
                if(childrenList.Count == 0) {
                    Children = null;
                } else {
                    Children = childrenList.ToArray();
                }
            }
        }
        #endregion
        #region Database Methods
        /// <summary>
        /// Mirrors this node and all descendants into ADContainerTree nodes, then imports the whole
        /// tree with one ImportStructure call on the top node. The optional delegate receives an
        /// information message with the count, and the method returns true only when the count is
        /// positive.
        /// </summary>
        public bool InsertIntoDatabase(DatabaseUpgradeEventHandler eventDelegate) {
            Log.Write("Inserting container {0} into database.", LogCat.Debug, this.DistinguishedName);
            zentenix.lapsui.db.LAPSDB.ActiveDirectory.ADContainerTree container = new zentenix.lapsui.db.LAPSDB.ActiveDirectory.ADContainerTree();
            container.Name = this.Name;
            container.DistinguishedName = this.DistinguishedName;
            container.GUID = this.GUID;
            if (this.Children != null && this.Children.Length > 0) {
                container.Children = new List<db.LAPSDB.ActiveDirectory.ADContainerTree>();
                foreach (DirectoryObject directoryObject in Children) {
                    container.Children.Add(directoryObject.CreateTreeStructure(container));
                }
            }
            Int32 count = container.ImportStructure();
            if (eventDelegate != null) {
                if (count == 0) {
                    eventDelegate.Invoke(DatabaseUpgradeEventHandlerType.Information, "No Active Directory containers were imported.");
                } else {
                    eventDelegate.Invoke(DatabaseUpgradeEventHandlerType.Information, count.ToString() + " Active Directory containers were imported.");
                }
            }
            //count is only containers, included all as we don't know how many objects were included
            return (count > 0);
        }

        /// <summary>
        /// Builds the same mirrored subtree as InsertIntoDatabase, but returns it without
        /// importing, so only the top call reaches the database.
        /// </summary>
        private db.LAPSDB.ActiveDirectory.ADContainerTree CreateTreeStructure(db.LAPSDB.ActiveDirectory.ADContainerTree parentNode) {
            Log.Write("Inserting container {0} into database.", LogCat.Debug, this.DistinguishedName);
            zentenix.lapsui.db.LAPSDB.ActiveDirectory.ADContainerTree container = new zentenix.lapsui.db.LAPSDB.ActiveDirectory.ADContainerTree();
            container.Name = this.Name;
            container.DistinguishedName = this.DistinguishedName;
            container.GUID = this.GUID;
            if (this.Children != null && this.Children.Length > 0) {
                container.Children = new List<db.LAPSDB.ActiveDirectory.ADContainerTree>();
                foreach (DirectoryObject directoryObject in Children) {
                    container.Children.Add(directoryObject.CreateTreeStructure(container));
                }
            }
            return container;
        }
        #endregion
    }

    /// <summary>
    /// Serializes only Root; the filename and the static members are not part of the cache file.
    /// </summary>
    [DataContract()]
    internal class DirectoryStructure {
        /// <summary>
        /// Set by the filename constructor or by Load; Save refuses to run while it is blank.
        /// </summary>
        private string filename = null;
        /// <summary>
        /// Static, so it is shared by every instance. UpdateStructure sets it for its duration, and
        /// every constructor call resets it to false.
        /// </summary>
        public static bool UpdateInProgress {
            get; private set;
        }
        
        /// <summary>
        /// RefreshParentReferences reads Global.Root when it is called without an argument.
        /// </summary>
        [Obsolete]
        //this should never be assigned and only used to be referenced when legacy code requires.
        public static DirectoryStructure Global { get; set; }
        [DataMember(Order = 0)]
        public DirectoryObject Root { get; set; }

        /// <summary>
        /// Not run by DataContractSerializer, so a loaded instance keeps UpdateInProgress and its
        /// fields as Load leaves them.
        /// </summary>
        public DirectoryStructure() {
            Root = null;
            UpdateInProgress = false;
        }
        
        public DirectoryStructure(string filename) : this () {
            this.filename = filename;
        }

        /// <summary>
        /// Replaces Root with a new root from the domain query. Its children are DomainAdditional
        /// objects first, each flagged as an additional domain, then plain DomainContainer objects,
        /// each carrying its full subtree. Any exception is logged and swallowed, and
        /// UpdateInProgress is cleared in every case.
        /// </summary>
        [Obsolete]
        public void UpdateStructure(List<IDomainObject> domainObjects) {
            UpdateInProgress = true;
            Log.Write("Updating Active Directory structure....", LogCat.Update);
            try {
                DomainContainer rootContainer = DomainContainer.GetRoot(ActiveDirectory.DomainComputerQueryConfig(true));
                if (rootContainer == null) {
                    throw new NullReferenceException("Failed to get root Active Directory object.");
                }
                DirectoryObject rootDirectoryObject = new DirectoryObject() { Name = rootContainer.Name, GUID = rootContainer.GUID, Path = rootContainer.Path, DistinguishedName = rootContainer.DistinguishedName };
                List<DirectoryObject> rootChildObjects = new List<DirectoryObject>();

                if (domainObjects != null && domainObjects.Count > 0) {
                    // The exact-type checks here and on the container query keep subclasses out.
                    // Because DomainAdditional is passed to UpdateStructure, it is a
                    // DomainContainer, and without the check on the container query it would be
                    // added twice.
                    IEnumerable<DomainAdditional> objects = domainObjects.OfType<DomainAdditional>().Where(adt => adt.GetType() == typeof(DomainAdditional));
                    foreach (DomainAdditional adtObject in objects) {
                        DirectoryObject thisObject = new DirectoryObject();
                        thisObject.UpdateStructure(adtObject);
                        // Must follow UpdateStructure, which resets the flag to false.
                        thisObject.IsAdditionalDomain = true;
                        rootChildObjects.Add(thisObject);
                    }
                    IEnumerable<DomainContainer> containers = domainObjects.OfType<DomainContainer>().Where(dct => dct.GetType() == typeof(DomainContainer));
                    foreach (DomainContainer domainContainer in containers) {
                        DirectoryObject thisObject = new DirectoryObject();
                        thisObject.UpdateStructure(domainContainer);
                        rootChildObjects.Add(thisObject);
                    }
                }
                // With no domain objects, Root gets an empty array rather than null.
                rootDirectoryObject.Children = rootChildObjects.ToArray();
                this.Root = rootDirectoryObject;
                // Links each child under this instance's Root to its parent.
                RefreshParentReferences(this.Root);
            }
            catch (Exception e) {
                Log.WriteException("Exception updating directory structure.", e);
            } finally {
                UpdateInProgress = false;
            }
        }

        /// <summary>
        /// Throws on a blank name. It returns null when the file is missing or when reading or
        /// deserializing fails. On success it stores the filename for Save, but it does not restore
        /// Parent links.
        /// </summary>
        public static DirectoryStructure Load(string filename) {
            if (String.IsNullOrWhiteSpace(filename)) {
                throw new NullReferenceException("Configuration filename cannot be empty.");
            }
            if (File.Exists(filename) == false) {
                Log.Write("Directory structure cache not found. Generating a new cache for compatibility only...", LogCat.Update);
                return null;
            }
            try {
                Log.Write("Loading directory cache...", LogCat.Update);
                DirectoryStructure loadedStructure = null;
                // FileShare.ReadWrite lets the file be opened even while another handle has it
                // open for writing.
                using (FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
                    using (XmlDictionaryReader r = XmlDictionaryReader.CreateTextReader(fs, new XmlDictionaryReaderQuotas())) {
                        // Passing true makes the serializer check that the root element matches
                        // the DirectoryStructure contract; a mismatch throws and ends in the
                        // catch, which returns null.
                        loadedStructure = (DirectoryStructure)(new DataContractSerializer(typeof(DirectoryStructure)).ReadObject(r, true));
                        if (loadedStructure != null) {
                            loadedStructure.filename = filename;
                            Log.Write("Loaded directory cache.", LogCat.Update);
                        }
                    }
                }
                return loadedStructure;
            } catch (Exception e) {
                Log.WriteException("Exception loading directory structure cache.", e);
                return null;
            }
        }
        /// <summary>
        /// Writes indented UTF-8 XML with three-space indents to the stored filename.
        /// FileMode.Create truncates any existing file. A blank filename throws before the try,
        /// while write errors are only logged.
        /// </summary>
        [Obsolete]
        //upgrade no longer supported
        public void Save() {
            if (String.IsNullOrWhiteSpace(filename)) {
                throw new NullReferenceException("Structure filename cannot be empty.");
            }
            try {
                XmlWriterSettings settings = new XmlWriterSettings() { Encoding = Encoding.UTF8, Indent = true, CloseOutput = true, IndentChars = "   " };
                using (FileStream fs = new FileStream(filename, FileMode.Create, FileAccess.ReadWrite)) {
                    using (XmlWriter w = XmlWriter.Create(fs, settings)) {
                        new DataContractSerializer(typeof(DirectoryStructure)).WriteObject(w, this);
                    }
                }
            } catch (Exception e) {
                Log.WriteException("Exception saving AD structure.", e);
            }
        }

        /// <summary>
        /// Refresh child parent properties
        /// </summary>
        [Obsolete]
        //Upgrade no longer supported
        public static void RefreshParentReferences(DirectoryObject container = null) {
            // Without an argument, starts from Global.Root and sets the root's Parent to null.
            // With a node, it links each child to that node and recurses, stopping at leaves.
            if (container == null) {
                Log.Write("Refreshing Root Parent References...", LogCat.Debug);
                if (DirectoryStructure.Global == null || DirectoryStructure.Global.Root == null) {
                    Log.Write("Directory Structure Parent Update: Global Root is null, unable to proceed.", LogCat.Error);
                    return;
                }
                DirectoryStructure.Global.Root.Parent = null;
                foreach (DirectoryObject childContainer in DirectoryStructure.Global.Root.Children) {
                    childContainer.Parent = DirectoryStructure.Global.Root;
                    RefreshParentReferences(childContainer);
                }
                return;
            }
            if (container.Children == null || container.Children.Length == 0) {
                return;
            }
            foreach (DirectoryObject childContainer in container.Children) {
                Log.Write("{0} Parent = {1}", LogCat.Debug, childContainer.Name, container.Name);
                childContainer.Parent = container;
                RefreshParentReferences(childContainer);
            }
        }
    }
}
