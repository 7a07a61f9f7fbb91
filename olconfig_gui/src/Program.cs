/*
 * Starts the configuration tool: initialises logging and the service utility, then runs the main
 * configuration form's message loop until that form closes.
 */
using zentenix.lapsui.service.Utilities;
using zentenix.log;
using System;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

[assembly: InternalsVisibleTo("olconfig_gui.Tests")]

namespace olconfig_gui
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Log.Initialize("OVERLAPS", "olconfig.log");
            ServiceUtil.Initialise();
            Application.Run(new frmOLConfig());
        }
    }
}
