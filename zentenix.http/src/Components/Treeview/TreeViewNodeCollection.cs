/*
 * Holds a tree view's child items as an unordered list. AddNode creates each item on the same
 * buffer and tree and keeps it in Nodes without writing anything. When the collection closes, each
 * node is disposed in insertion order, so the items are rendered then, inside the list.
 */
using zentenix.http.Components.Layout;
using System.Collections.Generic;
using System.Text;

namespace zentenix.http.Components.Treeview
{
	public class TreeViewNodeCollection : ListUnordered
	{
		public ITreeView TreeView { get; set; }

		public List<TreeViewItem> Nodes { get; set; } = new List<TreeViewItem>();

		public TreeViewNodeCollection(StringBuilder stringBuilder, ITreeView treeView, ComponentAttributes attributes = null) : base(stringBuilder, attributes)
		{
			this.TreeView = treeView;
		}
		public TreeViewItem this[int i]
		{
			get
			{
				return this.Nodes[i];
			}
		}

		/// <summary>
		/// Returns 0 when Nodes is null instead of throwing.
		/// </summary>
		public int Count
		{
			get
			{
				if (Nodes == null)
				{
					return 0;
				}
				return Nodes.Count;
			}
		}

		/// <summary>
		/// A blank childDataId leaves NodeDataID unset. The parent argument is what lets ExpandTo
		/// walk up from the new node.
		/// </summary>
		public TreeViewItem AddNode(string childDataId, string name, bool expanded = false, TreeViewItem parent = null)
		{
			if (Nodes == null)
			{
				Nodes = new List<TreeViewItem>();
			}
			var newNode = new TreeViewItem(internalStringBuilder, this.TreeView, parent) { Title = name, Expanded = expanded };
			if (!string.IsNullOrWhiteSpace(childDataId))
			{
				newNode.NodeDataID = childDataId;
			}
			newNode.Expanded = expanded;
			Nodes.Add(newNode);
			return newNode;
		}

		public TreeViewItem AddNode(string childDataId, string name, string hoverText, bool expanded = false, TreeViewItem parent = null)
		{
			var newNode = AddNode(childDataId, name, expanded, parent);
			newNode.HoverText = hoverText;
			return newNode;
		}

		protected override void PostInitialise()
		{
			base.PostInitialise();
		}

		/// <summary>
		/// Every stored node is disposed here, so nodes added after the collection closes are never
		/// written.
		/// </summary>
		protected override void PreClose()
		{
			base.PreClose();
			if (Nodes != null && Nodes.Count > 0)
			{
				foreach (var node in Nodes)
				{
					node.Dispose();
				}
			}
		}
	}
}
