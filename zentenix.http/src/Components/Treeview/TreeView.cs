/*
 * A div with class treeview plus optional behaviour classes, whose nodes are written into the same
 * builder through a TreeViewNodeCollection. Initialisation is deferred, so the flags can be set
 * after construction. The first AddChild, Append or Dispose writes the opening tag, and then
 * PostInitialise creates the node collection. PreClose disposes that collection before </div> is
 * written.
 */
using System.Text;
using zentenix.http.Components;
using zentenix.log;

namespace zentenix.http.Components.Treeview
{
    public class TreeView : HTMLComponent, ITreeView
    {
        public override string ComponentTag
        {
            get
            {
                return "div";
            }
        }

        protected override bool DeferredInit
        {
            get
            {
                return true;
            }
        }

        public override bool HasClosingTag
        {
            get
            {
                return true;
            }
        }

        protected TreeViewNodeCollection Children { get; set; }

        public bool ShowCheckboxes  { get; set; }
        public bool FocusThenSelect   { get; set; }

        public string CheckboxName { get; set; }

        public bool DynamicExpand       { get; set; }
        public bool SubmitOnDoubleSelect   { get; set; }
        public string ClickToOpenMessage { get; set; }


        /// <summary>
        /// With these defaults the div gets class="treeview focus-select dynamic-expand".
        /// </summary>
        public TreeView(StringBuilder stringBuilder, ComponentAttributes attributes = null)
        : base(stringBuilder, attributes)
        {
            ShowCheckboxes  = false;
            FocusThenSelect   = true;
            DynamicExpand       = true;
            ClickToOpenMessage = "(click again to open)";
        }

        protected override void SetProperties()
        {
            // The flags are read once here, so changing them after the opening tag is written has
            // no effect.
            this.Attributes.AddClass("treeview");

            if (ShowCheckboxes)
                this.Attributes.AddClass("checkable");

            if (FocusThenSelect)
                this.Attributes.AddClass("focus-select");

            if (DynamicExpand)
                this.Attributes.AddClass("dynamic-expand");

            if (SubmitOnDoubleSelect)
                this.Attributes.AddClass("submit-on-select");

            base.SetProperties();
        }

        protected override void PostInitialise()
        {
            base.PostInitialise();

            this.Children = new TreeViewNodeCollection(this.internalStringBuilder, this);
        }

        protected override void PreClose()
        {
            base.PreClose();

            // Only a collection holding nodes is disposed; an empty one is left alone.
            if (this.Children != null && this.Children.Count > 0)
                this.Children.Dispose();
        }

        public TreeViewItem AddChild(string childDataId, string name, bool expanded = true)
        {
            // Initialising first ensures Children exists before AddNode is called.
            if (!this.Initialised)
                Initialise();

            return this.Children.AddNode(childDataId, name, expanded);
        }

        /// <summary>
        /// Unlike the other overload, expanded defaults to false here.
        /// </summary>
        public TreeViewItem AddChild(string childDataId, string name, string hoverText, bool expanded = false)
        {
            TreeViewItem item = this.AddChild(childDataId, name, expanded);
            item.HoverText = hoverText;

            return item;
        }
    }
}
