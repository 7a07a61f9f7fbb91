/*
 * Returns one level of tree nodes for an Active Directory container as an Ajax fragment, for
 * expanding a node in the container tree. The c input picks the container, and an ID that fails to
 * load falls back to 0. Nodes are loaded with the user's ID, or with 0 for administrators. Each
 * returned node becomes a TreeViewItem carrying its ID, display name and distinguished name.
 */
using System;
using System.Collections.Generic;
using zentenix.http;
using zentenix.http.Components.Treeview;
using zentenix.http.DResource;
using zentenix.lapsui.configuration;
using zentenix.lapsui.db.LAPSDB.ActiveDirectory;
using zentenix.resourcemanager;
using zentenix.system.ExtensionMethods;

namespace zentenix.lapsui.service.Ajax.Containers
{
    [DResourceAttr("expand-container.html", 1, 1)]
    class ExpandContainer : AjaxResource
    {
        /// <summary>
        /// Container to expand. It stays 0 when no c input is sent.
        /// </summary>
        long EntryPoint;

        public override void ProcessPostAuthInputs()
        {
            if (Builder.RequestData.ContainsKey("c"))
            {
                this.EntryPoint = Builder.RequestData.GetInt64("c", 0);
            }
        }

        public override void BuildHTML()
        {
            ADContainer node = new ADContainer();
            // Only positive IDs are checked. If LoadByID fails, for example for an ID with no
            // stored container, EntryPoint is reset to 0 and the tree load below runs with 0.
            if(this.EntryPoint > 0 && !node.LoadByID(this.EntryPoint, false, false))
            {
                this.EntryPoint = 0;
            }
            IReadOnlyList<ADContainerTree> rootContainers;
            if ((this.UserObject.Settings & User.UserSetting.Administrator) == User.UserSetting.Administrator)
            {
                rootContainers = ADContainerTree.LoadTreeForUser(0, 1, 0, this.EntryPoint);
            }
            else
            {
                rootContainers = ADContainerTree.LoadTreeForUser(this.UserObject.UserID, 1, 0, this.EntryPoint);
            }
            // Nothing is written when no nodes load, so the fragment is empty.
            if (rootContainers == null || rootContainers.Count == 0)
            {
                return;
            }
            populateTreeNodes(rootContainers);
        }

        /// <summary>
        /// Only the nodes in the list are written; any Children they carry are not walked. parent
        /// defaults to null, and BuildHTML passes no parent.
        /// </summary>
        void populateTreeNodes(IReadOnlyList<ADContainerTree> nodes, TreeViewItem parent = null)
        {
            TreeViewPlaceholder tvp = new TreeViewPlaceholder();
            tvp.ClickToOpenMessage = Builder.GetLanguageString("treeview_ClickToOpen");
            using(TreeViewNodeCollection tncontainer = new TreeViewNodeCollection(Builder.HTMLContent, tvp))
            {

                tncontainer.Initialise();
                foreach (ADContainerTree node in nodes)
                {
                    String dn = "";
                    // Hidden breadcrumbs blank the visible distinguished name, while data-dn still
                    // keeps it.
                    if (!Security.HideBreadcrumbsOnPermissionDenied)
                    {
                        dn = node.DistinguishedName.HTMLEncode();
                    }
                    TreeViewItem tvi = tncontainer.AddNode(node.ContainerID.ToString(), node.GetDisplayName(Builder.Session.Language), dn, false, parent);
                    tvi.AddNoteAttribute("data-name", node.GetDisplayName(Builder.Session.Language, false));
                    tvi.AddNoteAttribute("data-dn", node.DistinguishedName.HTMLEncode());
                }
            }
        }
    }
}
