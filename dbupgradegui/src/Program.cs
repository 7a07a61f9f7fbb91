/*
 * Starts the Windows Forms app: enables visual styles, builds the upgrade form and passes the
 * command-line arguments to it before the message loop runs.
 */
using System;
using System.Windows.Forms;

namespace dbupgrade_gui
{
    static class Program
    {
        /// <summary>
        ///  The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {            
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            frmdbupgradegui form = new frmdbupgradegui();
            form.SetArguments(args);
            Application.Run(form);
        }
    }    
}
