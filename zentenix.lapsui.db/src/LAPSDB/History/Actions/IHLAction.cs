/*
 * Exposes a history entry's HistoryAction, message and metadata strings.
 */
namespace zentenix.lapsui.db.LAPSDB.History.Actions
{
    public interface IHLAction
    {
        HistoryAction GetAction();
        string GetMessage();
        string GetMetaData();
    }
}
