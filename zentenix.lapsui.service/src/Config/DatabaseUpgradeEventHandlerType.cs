namespace zentenix.lapsui.service.Config
{
    /// <summary>
    /// Progress values passed to DatabaseEx.DatabaseUpgradeEventHandler with a message.
    /// </summary>
    internal static class DatabaseUpgradeEventHandlerType
    {
        public const int Information = 10;
    }
}
