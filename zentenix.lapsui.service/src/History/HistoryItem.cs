/*
 * Holds one parsed history record: the time text, the action, and the user and computer involved;
 * action numbers are fixed at 0 to 3.
 */
using System;

namespace zentenix.lapsui.service.History
{
    [Obsolete("Maintained for future use")]
    class HistoryItem
    {
        public string Time { get; set; }

        public HistoryAction Action { get; set; }

        public string Username { get; set; }

        public string Computer { get; set; }

        public enum HistoryAction
        {
            Read = 0,
            Reset = 1,
            Login = 2,
            Logout = 3
        }
    }
}
