/*
 * Renders a modal that shows Active Directory containers as a tree, for either opening one or
 * picking one. Request input sets the container to highlight and the mode. The mode then decides
 * the submit button's label, whether double-selecting a node submits, and whether a navigation
 * hint is shown. The body loads the tree with the user's ID, or with 0 when the user has the
 * Administrator setting, and walks it recursively into TreeViewItems. When nothing loads, a danger
 * alert replaces the tree and the submit button is removed.
 */
using System;
using System.Collections.Generic;
using zentenix.http;
using zentenix.http.Components;
using zentenix.http.Components.Bootstrap;
using zentenix.http.Components.Forms;
using zentenix.http.Components.Icons;
using zentenix.http.Components.Layout;
using zentenix.http.Components.Treeview;
using zentenix.http.DResource;
using zentenix.lapsui.configuration;
using zentenix.lapsui.db.LAPSDB.ActiveDirectory;
using zentenix.resourcemanager;
using zentenix.system.ExtensionMethods;

namespace zentenix.lapsui.service.Ajax.Containers
{
    [DResourceAttr("container-browse.html", 1, 1)]
    class ContainerTreeViewModal : DynamicBootstrapWindowEx
    {
        /// <summary>
        /// Container to expand to and mark active in the tree. It stays 0 when neither input nor
        /// stored setting supplies one, and 0 never matches a node.
        /// </summary>
        long CurrentContainerID;
        /// <summary>
        /// Starts as OpenContainer and changes only when the m input names a defined CTVMode.
        /// </summary>
        CTVMode Mode = CTVMode.OpenContainer;

        /// <summary>
        /// The numeric values are what the m request input carries and are cast straight to this
        /// enum, so renumbering them changes which mode a request selects.
        /// </summary>
        public enum CTVMode
        {
            OpenContainer = 0,
            SelectContainer = 1,
        }

        public ContainerTreeViewModal() : base("modal-browse", true)
        {
        }

        public override void Initialize()
        {
            base.Initialize();
            Title = Builder.GetLanguageString("browseContainers_Title");
        }

        public override void ProcessPostAuthInputs()
        {
            // An explicit c input takes priority over the remembered container.
            if (Builder.RequestData.ContainsKey("c"))
            {
                this.CurrentContainerID = Builder.RequestData.GetInt64("c", 0, Request.PostDataType.Unknown);
            }
            else if ((this.UserObject.Settings & db.LAPSDB.ActiveDirectory.User.UserSetting.RestoreLastContainer) == db.LAPSDB.ActiveDirectory.User.UserSetting.RestoreLastContainer && this.UserObject.LastContainerID > 0)
            {
                // This fallback applies only when the user has every bit of RestoreLastContainer
                // set and a stored ID above 0; otherwise CurrentContainerID stays 0.
                this.CurrentContainerID = this.UserObject.LastContainerID;
            }
            if (Builder.RequestData.ContainsKey("m"))
            {
                var mode = Builder.RequestData.GetInt32("m", 0, Request.PostDataType.Unknown, false);
                // Enum.IsDefined guards the cast: m=1 selects SelectContainer, while m=5 is
                // undefined and leaves Mode unchanged.
                if(Enum.IsDefined(typeof(CTVMode), mode))
                {
                    this.Mode = (CTVMode)mode;
                }
            }
        }

        protected override void InitButtons()
        {
            base.InitButtons();
            // Type button rather than submit, so a click does not submit the form through plain
            // HTML.
            Button submitButton = new Button(Builder.HTMLContent, new ComponentAttributes("ctv-submit"));
            submitButton.Type = Button.ButtonType.button;
            // The label follows Mode, so it reflects the m input only if inputs were processed
            // before the buttons are built. Any value other than OpenContainer gets the select
            // label.
            switch(Mode)
            {
                case CTVMode.OpenContainer:
                    submitButton.Text = Builder.GetLanguageString("label_OpenSelectedContainer");
                    break;
                case CTVMode.SelectContainer:
                default:
                    submitButton.Text = Builder.GetLanguageString("label_SelectContainer");
                    break;
            }            
            submitButton.Icon = LineAwesomeIcon.ArrowCircleRightSolid;
            submitButton.Style = Button.ButtonStyle.primary;
            // Placed in the Save slot, which WriteBody clears again when no containers load.
            SetButton(ButtonSlot.Save, submitButton);
        }

        protected override void WriteBody()
        {
            using (new Div(Builder.HTMLContent))
            {
                IReadOnlyList<ADContainerTree> rootContainers;
                // The flag test needs every bit of Administrator set. Administrators pass 0 as the
                // user ID and others pass their own UserID; the remaining arguments are the same.
                if ((this.UserObject.Settings & User.UserSetting.Administrator) == User.UserSetting.Administrator)
                {
                    rootContainers = ADContainerTree.LoadTreeForUser(0, 2, this.CurrentContainerID);
                }
                else
                {
                    rootContainers = ADContainerTree.LoadTreeForUser(this.UserObject.UserID, 2, this.CurrentContainerID);
                }
                // Null and an empty list are treated alike: the user gets an alert instead of a
                // tree.
                if (rootContainers == null || rootContainers.Count == 0)
                {
                    using (Alert alert = new Alert(Builder.HTMLContent, BootstrapColour.Danger, BootstrapColour.Secondary))
                    {
                        alert.Append(Builder.GetLanguageString("containerTree_NoPermissionToActiveDirectory"));
                        // Removing the Save button leaves nothing to submit when there is no tree.
                        ClearButton(ButtonSlot.Save);
                        // Returning inside the using blocks still disposes the alert and then the
                        // outer div. It also skips the tree and the navigation hint.
                        return;
                    }
                }
                this.populateTree(UserObject, rootContainers);
                // The navigation hint appears only in OpenContainer mode.
                if(Mode == CTVMode.OpenContainer)
                {
                    AddModalHint(Builder.GetLanguageString("containerTree_NavigationHint"));
                }
            }
        }

        /// <summary>
        /// Top-level overload: it creates the TreeView component and adds each root node directly
        /// to it, then passes that node's children to the recursive overload.
        /// </summary>
        void populateTree(User userObj, IReadOnlyList<ADContainerTree> root)
        {
            if (root == null || root.Count == 0)
            {
                return;
            }
            using (TreeView tv = new TreeView(Builder.HTMLContent, new ComponentAttributes("ctvm-tree")))
            {
                // Tree options, including double-select submission in SelectContainer mode, are
                // set before Initialise is called.
                tv.FocusThenSelect = true;
                tv.ClickToOpenMessage = Builder.GetLanguageString("treeview_ClickToOpen");
                if(this.Mode == CTVMode.SelectContainer)
                {
                    tv.SubmitOnDoubleSelect = true;
                }
                tv.Initialise();
                foreach (ADContainerTree node in root)
                {
                    String dn = "";
                    // When HideBreadcrumbsOnPermissionDenied is on, the visible distinguished name
                    // stays empty, but the data-dn attribute still carries it.
                    if (!Security.HideBreadcrumbsOnPermissionDenied)
                    {
                        dn = node.DistinguishedName;
                    }
                    TreeViewItem tvi = tv.AddChild(node.ContainerID.ToString(), node.GetDisplayName(Builder.Session.Language), dn.HTMLEncode());
                    tvi.AddNoteAttribute("data-name", node.DisplayName.HTMLEncode());
                    tvi.AddNoteAttribute("data-dn", node.DistinguishedName.HTMLEncode());
                    if (node.Children != null && node.Children.Count > 0)
                    {
                        this.populateTree(node.Children, tvi);
                    }
                }
            }
        }

        /// <summary>
        /// Recursive overload: it adds each node under parent and descends into that node's
        /// children depth-first. Only this overload expands to and marks CurrentContainerID, so a
        /// match is looked for below the root level only.
        /// </summary>
        void populateTree(List<ADContainerTree> objects, TreeViewItem parent)
        {
            if (objects == null || objects.Count == 0)
            {
                return;
            }
            foreach (ADContainerTree node in objects)
            {
                String dn = "";
                if (!Security.HideBreadcrumbsOnPermissionDenied)
                {
                    dn = node.DistinguishedName.HTMLEncode();
                }
                TreeViewItem tvi = parent.AddChild(node.ContainerID.ToString(), node.GetDisplayName(Builder.Session.Language), dn);
                tvi.AddNoteAttribute("data-name", node.GetDisplayName(Builder.Session.Language, false));
                tvi.AddNoteAttribute("data-dn", node.DistinguishedName.HTMLEncode());
                // A CurrentContainerID of 0 never matches, so no node is expanded or marked in
                // that case.
                if (this.CurrentContainerID > 0 && this.CurrentContainerID == node.ContainerID)
                {
                    tvi.ExpandTo();
                    tvi.MarkActive();
                }
                if (node.Children != null && node.Children.Count > 0)
                {
                    this.populateTree(node.Children, tvi);
                }
            }
        }
    }
}
