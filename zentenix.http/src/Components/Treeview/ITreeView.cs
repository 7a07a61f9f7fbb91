/*
 * Read-write tree view settings: checkbox display and name, focus-then-select, dynamic expansion
 * and a click-to-open message.
 */
namespace zentenix.http.Components.Treeview
{
    public interface ITreeView
    {
        bool ShowCheckboxes { get; set; }
        bool FocusThenSelect { get; set; }
        string CheckboxName { get; set; }
        bool DynamicExpand { get; set; }
        string ClickToOpenMessage { get; set; }
    }
}
