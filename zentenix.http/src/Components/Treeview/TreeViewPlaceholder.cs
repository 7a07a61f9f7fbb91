/*
 * Plain settable implementation of ITreeView; items read its checkbox and click-to-open settings.
 */
namespace zentenix.http.Components.Treeview
{
	public class TreeViewPlaceholder : ITreeView
	{
		public bool ShowCheckboxes { get; set; }
		public bool FocusThenSelect { get; set; }
		public string CheckboxName { get; set; }
		public bool DynamicExpand { get; set; }
		public string ClickToOpenMessage { get; set; }
	}
}
