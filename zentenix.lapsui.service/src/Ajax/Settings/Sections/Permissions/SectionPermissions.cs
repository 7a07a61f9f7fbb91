/*
 * Renders the administrator permissions page: a container tree, a users panel and a permission
 * snapshots card. The optional "c" request value names a container that the tree expands to and
 * marks active while it is built. The tree comes from ADContainerTree.LoadTreeForUser; top-level
 * containers are added straight to the tree view, and their descendants through the recursive
 * populateTree. The users panel is a ContainerUsersDiv built with this request's session and data,
 * with its HTML appended into the page.
 */
using zentenix.http;
using zentenix.http.Components;
using zentenix.http.Components.Forms;
using zentenix.http.Components.Layout;
using zentenix.http.Components.Treeview;
using zentenix.http.DResource;
using zentenix.lapsui.db.LAPSDB.ActiveDirectory;
using zentenix.lapsui.service.Ajax.Settings.Permissions;
using zentenix.resourcemanager;
using System.Collections.Generic;

namespace zentenix.lapsui.service.Ajax.Settings.Sections.Permissions
{
    [DResourceAttr(AttrResourceName, 1, 1)]
    internal class SectionPermissions : AjaxResource
    {
        private const string AttrResourceName = "config-permissions.html";

        /// <summary>
        /// Zero when the request has no "c" key, and zero means no node is marked.
        /// </summary>
        private long selectedContainer;

        public SectionPermissions() { }

        /// <summary>
        /// Reads "c" only when present and only after authorization has passed.
        /// </summary>
        public override void ProcessPostAuthInputs()
        {
            if (Builder.RequestData.ContainsKey("c"))
            {
                selectedContainer = Builder.RequestData.GetInt64("c", 0, Request.PostDataType.Int);
            }
        }

        public override bool Authorized()
        {
            if (!base.Authorized()) return false;
            if (!UserObject.Settings.HasFlag(LAPSDB.ActiveDirectory.User.UserSetting.Administrator)) return false;

            return true;
        }

        public override void BuildHTML()
        {
            IReadOnlyList<ADContainerTree> tree;
            using (Paragraph p = new Paragraph(Builder.HTMLContent))
            {
                p.Append(Builder.GetLanguageString("settings_Permissions_Desc"));
            }

            // The selected container is passed to the loader too. A null or empty result shows an
            // alert and returns before the tree, users panel and snapshots card are written.
            tree = ADContainerTree.LoadTreeForUser(0, 2, selectedContainer); // get the containers that we have access to in a tree
            if (tree == null || tree.Count == 0)
            {
                using (Alert c = new Alert(Builder.HTMLContent))
                {
                    c.BackgroundColour = http.Components.Bootstrap.BootstrapColour.RedOrange;
                    c.ForegroundColour = http.Components.Bootstrap.BootstrapColour.White;
                    c.Append(Builder.GetLanguageString("settings_Permissions_NoActiveDirectory"));
                }
                return;
            }
            using (new Div(Builder.HTMLContent, new ComponentAttributes(null, null, [ "permissions-container" ])))
            {
                // container tree
                using (TreeView tv = new TreeView(Builder.HTMLContent, new ComponentAttributes("tv-permissions", null, ["treeview-container card box-shadow" ])))
                {
                    // Properties are set and Initialise is called before any item is added.
                    tv.FocusThenSelect = false;
                    tv.Initialise();
                    // Top-level nodes are added here without the selection check, so only nodes
                    // that pass through populateTree can be expanded to and marked active.
                    foreach (ADContainerTree tree2 in tree)
                    {
                        TreeViewItem tvi = tv.AddChild(tree2.ContainerID.ToString(), tree2.GetDisplayName(Builder.Session.Language));
                        if(tree2.Children != null && tree2.Children.Count > 0)
                        {
                            populateTree(tree2.Children, tvi, selectedContainer);
                        }
                    }
                }

                // users list
                using (Div div = new Div(Builder.HTMLContent, new ComponentAttributes("permissions-users", null, [ "user-container card box-shadow" ])))
                {
                    // The nested resource drops its CSRF requirement and is initialized with this
                    // request's session and request data before it is built; its output is
                    // appended inside this div.
                    ContainerUsersDiv cud = new ContainerUsersDiv();
                    cud.DisableCSRFRequirement();
                    cud.InitializeBuilder(Builder.Session, Builder.RequestData);
                    div.Append(cud.Build());
                }
            }

            // snapshots section
            using (Card c = new Card(Builder.HTMLContent, new ComponentAttributes(null, null, [ "permissions-snapshots box-shadow" ])))
            {
                c.Initialise();
                using(new HeaderText(Builder.HTMLContent, 4))
                {
                    Builder.HTMLContent.Append(Builder.GetLanguageString("permissionSnapshots_Title"));
                }
                using(new Paragraph(Builder.HTMLContent))
                {
                    using (SmallNote sn = new SmallNote(Builder.HTMLContent))
                    {
                        Builder.HTMLContent.Append(Builder.GetLanguageString("permissionSnapshots_Desc"));
                    }
                    using (SmallNote sn = new SmallNote(Builder.HTMLContent))
                    {
                        // The warning is wrapped in strong tags by joining strings around the
                        // language text.
                        Builder.HTMLContent.Append("<strong>" + Builder.GetLanguageString("permissionSnapshots_Warning") + "</strong>");
                    }
                }
                using(new Div(Builder.HTMLContent, new ComponentAttributes(null, null, [ "text-right" ])))
                {
                    using(Button b = new Button(Builder.HTMLContent, new ComponentAttributes("manage-perm-snapshots")))
                    {
                        b.Type = Button.ButtonType.Swap;
                        b.Style = Button.ButtonStyle.PrimaryOutline;
                        b.Icon = http.Components.Icons.LineAwesomeIcon.ClockSolid;
                        b.Text = Builder.GetLanguageString("permissionSnapshots_Title");
                    }
                }
            }
        }

        /// <summary>
        /// Adds each object as a child of parent, then recurses into that object's children, so the
        /// item hierarchy matches the container hierarchy at any depth. The parameter shadows the
        /// field, and with the default 0 nothing is marked. Example: a selectedContainer of 42
        /// found two levels down gets ExpandTo and MarkActive on that node only; its siblings are
        /// left as they are.
        /// </summary>
        private void populateTree(IReadOnlyList<ADContainerTree> objects, TreeViewItem parent, long selectedContainer = 0)
        {
            // A null or empty list ends the recursion.
            if (objects == null || objects.Count == 0) return;
            foreach (ADContainerTree c in objects)
            {
                TreeViewItem child = parent.AddChild(c.ContainerID.ToString(), c.GetDisplayName(Builder.Session.Language));
                if (selectedContainer > 0 && selectedContainer == c.ContainerID)
                {
                    child.ExpandTo();
                    child.MarkActive();
                }
                if (c.Children != null && c.Children.Count > 0)
                {
                    populateTree(c.Children, child, selectedContainer);
                }
            }
        }
    }
}
