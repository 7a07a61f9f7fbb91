/*
 * Renders one node of a tree view as a list item containing an opener span, an optional checkbox
 * and an anchor that holds the title. The item's own node collection shares the item's buffer and
 * root tree. Closing the item disposes that collection first, so any nested list is written inside
 * the item. Expanded, Active, Checked, HoverText and the node attributes only take effect if they
 * are set before the item renders.
 */
using zentenix.http.Components.Forms;
using zentenix.http.Components.Layout;
using zentenix.system.ExtensionMethods;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace zentenix.http.Components.Treeview
{
	/// <summary>
	/// Represents an item within a treeview structure.
	/// </summary>
	public class TreeViewItem : ListItem
	{
		/// <summary>
		/// Contains a reference to the parent item, if any.
		/// </summary>
		protected TreeViewItem Parent;

		/// <summary>
		/// Contains a reference to the root of the tree structure.
		/// </summary>
		public ITreeView RootTree { get; private set; }

		/// <summary>
		/// Gets or sets the title content for the <see cref="TreeViewItem"/>.
		/// </summary>
		public string Title { get; set; }

		/// <summary>
		/// Used as the checkbox value and as the anchor's data-id. data-id is omitted when the
		/// value is blank.
		/// </summary>
		public string NodeDataID { get; set; }

		public bool Expanded { get; set; }

		public bool Active { get; set; }
		
		public bool Checked { get; set; }

		public string HoverText { get; set; }

		/// <summary>
		/// Created in the constructor on the same buffer and root tree, and filled through
		/// AddChild.
		/// </summary>
		protected TreeViewNodeCollection Children { get; set; }

		private bool HasChildren { get; set; }

		private Dictionary<string, string> NodeAttributes { get; set; }

		public TreeViewItem(StringBuilder stringBuilder, ITreeView root = null, TreeViewItem parent = null) : base(stringBuilder)
		{
			Title = null;
			Expanded = false;
			HasChildren = false;
			Checked = false;
			Parent = parent;
			RootTree = root;

			Children = new TreeViewNodeCollection(internalStringBuilder, RootTree);
		}

		protected override void PostInitialise()
		{
			base.PostInitialise();
			// opening element
			using(new Span(internalStringBuilder, new ComponentAttributes(null, null, new string[] { "opener" })))
			{
				// opener span
			}

			// check if we need a visible checkbox
			if (RootTree != null && RootTree.ShowCheckboxes)
			{
				// Shown only when the root tree has ShowCheckboxes set. The input takes its name
				// from the root's CheckboxName and its value from NodeDataID.
				using (Input checkbox = new Input(internalStringBuilder, Forms.Input.InputType.Checkbox, new ComponentAttributes(null, RootTree.CheckboxName)))
				{
					checkbox.Value = this.NodeDataID;
					if (Checked)
					{
						checkbox.Attributes.AddCustomAttribute("checked", "checked");
					}
				}
			}
			// HREF is set to #. The anchor carries any extra node attributes, and hover text is
			// passed through HTMLEncode before becoming its title.
			using (Anchor node = new Anchor(internalStringBuilder))
			{
				node.HREF = "#";
				if (!string.IsNullOrWhiteSpace(this.NodeDataID))
				{
					node.Attributes.AddCustomAttribute("data-id", this.NodeDataID);
				}
				if (Active)
				{
					node.Attributes.AddClass("active");
					node.Attributes.AddClass("focus");
				}
				// RootTree is null for an item built without a root; the attribute is then omitted.
				if (RootTree != null)
				{
					node.Attributes.AddCustomAttribute("data-cto", RootTree.ClickToOpenMessage);
				}
				if (!string.IsNullOrWhiteSpace(HoverText))
				{
					node.Title = HoverText.HTMLEncode();
				}
				if (NodeAttributes != null && NodeAttributes.Count > 0)
				{
					foreach (var kvp in NodeAttributes)
					{
						node.Attributes.AddCustomAttribute(kvp.Key, kvp.Value);
					}
				}
				node.Append(this.Title);
			}
		}

		protected override void PreClose()
		{
			base.PreClose();

			// check children 
			if (Children != null && Children.Count > 0)
			{
				Children.Dispose();
			}
		}

		/// <summary>
		/// Adds open when Expanded is true; ExpandTo can set that on ancestors before rendering.
		/// </summary>
		protected override void SetProperties()
		{
			base.SetProperties();

			if (this.Expanded)
			{
				this.Attributes.AddClass("open");
			}
		}

		public TreeViewItem AddChild(string childDataId, string title)
		{
			HasChildren = true;
			// The child is created by Children with this item as its parent, so ExpandTo on the
			// child can walk back up to this item.
			return Children.AddNode(childDataId, title, parent: this);
		}

		public TreeViewItem AddChild(string childDataId, string title, string hoverText)
		{
			var newChild = AddChild(childDataId, title);
			newChild.HoverText = hoverText;
			return newChild;
		}

		/// <summary>
		/// Creates the dictionary on first use. A repeated key overwrites the earlier value instead
		/// of throwing.
		/// </summary>
		public void AddNoteAttribute(string key, string value)
		{
			if (NodeAttributes == null)
			{
				NodeAttributes = new Dictionary<string, string>();
			}
			if (NodeAttributes.ContainsKey(key))
			{
				NodeAttributes[key] = value;
				return;
			}
			NodeAttributes.Add(key, value);
		}

		/// <summary>
		/// Expands every ancestor up to the root. With expandThisNode false, this node keeps its
		/// own Expanded value; for example, calling it on a leaf makes its parent path visible
		/// without opening the leaf.
		/// </summary>
		public void ExpandTo(bool expandThisNode = true)
		{
			if (expandThisNode)
			{
				this.Expanded = true;
			}
			if (this.Parent != null)
			{
				this.Parent.ExpandTo(true);
			}
		}

		public void MarkActive()
		{
			this.Active = true;
		}
	}
}
