namespace impsscsv
{
    /// <summary>
    /// A progress report from DataImporter: the count done so far in the current stage, its text
    /// and, when the stage starts, its total (0 when not given).
    /// </summary>
    class ProgressMsg
    {
        public int Progress { get; private set; }
        public string Message { get; private set; }
        public int Maximum { get; private set; }

        public ProgressMsg(int progress, string message, int maximum = 0)
        {
            Progress = progress;
            Message = message;
            Maximum = maximum;
        }
    }
}
