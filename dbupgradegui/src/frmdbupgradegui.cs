/*
 * Shows a small window that runs a database update on a BackgroundWorker and ends the process with
 * an exit code taken from ResultCode. SetArguments picks the mode: with /apply the worker starts
 * at once, otherwise the user presses Start. The worker reports text and percentages, which the
 * ProgressChanged handler writes to the status label, details list and progress bar on the UI
 * thread. RunWorkerCompleted calls Exit in automatic modes. Mode, Result and AllowClose are shared
 * by all handlers, the form refuses to close until AllowClose is set, and Exit ends the process
 * through Environment.Exit.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using zentenix.log;
using zentenix.lapsui.service.Utilities;
using System.Drawing;

namespace dbupgrade_gui
{
    public class frmdbupgradegui : Form
    {
        /// <summary>
        /// Form heights with the details list shown and hidden; btnDetails_Click switches between
        /// them, and the hidden height is also the MinimumSize.
        /// </summary>
        private const int HEIGHT_WITH_DETAILS = 231;
        private const int HEIGHT_WITHOUT_DETAILS = 148;

        /// <summary>
        /// Checked by the FormClosing handler; while false, closing the window is cancelled.
        /// </summary>
        private bool AllowClose;
        private bool Expanded = false;
        private readonly System.Windows.Forms.Timer shutdownTimer;
        private readonly BackgroundWorker worker;
        /// <summary>
        /// Automatic and AutomaticWithPause come from /apply, and the worker, the timer and the
        /// Exit button change it later.
        /// </summary>
        private InstallMode Mode = InstallMode.UserPrompted;
        /// <summary>
        /// Cast to int and passed to Environment.Exit as the process exit code.
        /// </summary>
        private ResultCode Result = ResultCode.NoActionTaken;

        private IContainer components = null;
        private Label lblDivider;
        private Label lblStatus;
        private ProgressBar pbProgress;
        private ListBox lbDetails;
        private Button btnDetails;
        private Button btnStart;
        private Button btnExit;

        public frmdbupgradegui()
        {
            InitializeComponent();
            // Unhandled exceptions anywhere in the AppDomain are logged and then routed to Exit.
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
            FormClosing += Frmdbupgradegui_FormClosing;
            zentenix.log.Log.Initialize("OVERLAPS", "dbupgrade.log");
            zentenix.log.Log.Write("Logging enabled.", LogCat.Debug);
            Log.Flush();

            // Interval is in milliseconds, so 3000 gives the three-second pause that Exit uses in
            // AutomaticWithPause after a failure.
            shutdownTimer = new System.Windows.Forms.Timer(){ Interval = 3000 };
            shutdownTimer.Tick += ShutdownTimer_Tick;

            // Cancellation is off, so once started the update always runs to its end.
            worker = new BackgroundWorker() { WorkerReportsProgress = true, WorkerSupportsCancellation = false };
            worker.DoWork += Worker_DoWork;
            worker.ProgressChanged += Worker_ProgressChanged;
            worker.RunWorkerCompleted += Worker_RunWorkerCompleted;
        }

        private void Frmdbupgradegui_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (!AllowClose)
                e.Cancel = true;
        }

        private void ShutdownTimer_Tick(object sender, EventArgs e)
        {
            Mode = InstallMode.Automatic;
            shutdownTimer.Stop();
            Exit();
        }

        private enum InstallMode
        {
            UserPrompted = 0,
            Automatic = 1,
            AutomaticWithPause = 2
        }

        /// <summary>
        /// Success, NoActionTaken and FailedButContinue share the value 0, so a comparison with
        /// Success also matches the other two. Only GenericFailed (1) and Exception (2) are
        /// non-zero.
        /// </summary>
        private enum ResultCode
        {
            Success = 0,
            NoActionTaken = 0,
            FailedButContinue = 0,
            GenericFailed = 1,
            Exception = 2
        }

        /// <summary>
        /// Example: in AutomaticWithPause with Result GenericFailed, Exit starts the three-second
        /// timer instead of exiting. On the tick, Mode becomes Automatic, so the second Exit call
        /// ends the process with code 1. Every other case exits at once.
        /// </summary>
        private void Exit()
        {
            AllowClose = true;
            if (Mode == InstallMode.AutomaticWithPause && Result != ResultCode.Success)
            {
                shutdownTimer.Start();
                return;
            }
            Log.Write("Process ending with return code {0}.", LogCat.Info, new object[] { (int)Result });
            Log.Flush();
            Environment.Exit((int)Result);
        }

        /// <summary>
        /// In UserPrompted mode the user's answer sets the code: Yes gives Exception (2) and No
        /// gives Success (0). Both branches call Exit, so the process ends either way. In automatic
        /// modes the current Result is kept.
        /// </summary>
        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            zentenix.log.Log.WriteException("Unhandled exception.", (Exception)e.ExceptionObject);
            Log.Flush();

            lblStatus.Text = "An error occurred. See details for information.";
            lbDetails.Items.Add((e.ExceptionObject as Exception).Message);
            if (Mode == InstallMode.UserPrompted)
            {
                if (MessageBox.Show("Error '" + (e.ExceptionObject as Exception).Message + "' occurred. Do you want to exit the install? (If you select No, the install will continue but you may lose some configuration data)", "Error", MessageBoxButtons.YesNo) == DialogResult.Yes)
                {
                    Result = ResultCode.Exception;
                    Exit();
                }
                else
                {
                    Result = ResultCode.Success;
                    Exit();
                }
            }
            else
            {
                Exit();
            }
        }

        /// <summary>
        /// Main calls this before Application.Run, so in automatic modes the worker is already
        /// running when the message loop starts. /pause counts only together with /apply.
        /// </summary>
        public void SetArguments(string[] args)
        {
            zentenix.system.Windows.CmdLine cl = new zentenix.system.Windows.CmdLine();
            cl.AddSwitch("/apply", null);
            cl.AddSwitch("/pause", null);
            cl.Parse(args);

            if (cl["/apply"].IsSet)
            {
                Mode = InstallMode.Automatic;
                if (cl["/pause"].IsSet)
                    Mode = InstallMode.AutomaticWithPause;
            }

            if (Mode == InstallMode.Automatic || Mode == InstallMode.AutomaticWithPause)
            {
                lblStatus.Text = "Updating your OVERLAPS database...";
                btnStart.Enabled = false;
                btnExit.Enabled = false;
                worker.RunWorkerAsync();
                AllowClose = false;
            }
            else
                AllowClose = true;
        }

        /// <summary>
        /// When collapsed, MaximumSize pins the height at 148, so the window cannot be dragged
        /// taller; when expanded, it may grow to 1000. Toggling also stops a pending shutdown
        /// timer. In AutomaticWithPause after a failure, the window then stays open until the user
        /// closes it, which is allowed because Exit already set AllowClose.
        /// </summary>
        private void btnDetails_Click(object sender, EventArgs e)
        {
            if (Expanded)
            {
                MaximumSize = new System.Drawing.Size(Size.Width, HEIGHT_WITHOUT_DETAILS);
                Size = new System.Drawing.Size(Size.Width, HEIGHT_WITHOUT_DETAILS);
                SizeGripStyle = SizeGripStyle.Hide;
                lbDetails.Visible = false;
                Expanded = false;
            }
            else
            {
                MaximumSize = new System.Drawing.Size(Size.Width, 1000);
                Size = new System.Drawing.Size(Size.Width, HEIGHT_WITH_DETAILS);
                SizeGripStyle = SizeGripStyle.Auto;
                lbDetails.Visible = true;
                Expanded = true;
            }

            if (shutdownTimer.Enabled)
                shutdownTimer.Stop();
        }

        /// <summary>
        /// Start is never enabled again, so the update runs at most once per window. Exit is
        /// enabled again only when the worker completes.
        /// </summary>
        private void btnStart_Click(object sender, EventArgs e)
        {
            btnStart.Enabled = false;
            btnExit.Enabled = false;
            worker.RunWorkerAsync();
            AllowClose = false;
        }

        /// <summary>
        /// Also reached with Esc through CancelButton. Setting UserPrompted skips the pause branch
        /// of Exit, so the process ends at once with the current Result.
        /// </summary>
        private void btnExit_Click(object sender, EventArgs e)
        {
            Mode = InstallMode.UserPrompted;
            Exit();
        }

        /// <summary>
        /// Runs on a worker thread, so all UI text goes through ReportProgress. Result starts at
        /// Success and is changed only on a failed update or an exception.
        /// </summary>
        private void Worker_DoWork(object sender, DoWorkEventArgs e)
        {
            Result = ResultCode.Success;

            if (Mode == InstallMode.Automatic || Mode == InstallMode.AutomaticWithPause)
            {
                worker.ReportProgress(0, "Starting automatic database update...");
            }

            try
            {
                // A running service is stopped first. If the stop fails, this is reported and the
                // update continues anyway.
                if(ServiceUtil.ServiceExistsAndIsRunning())
                {
                    worker.ReportProgress(0, new string[] { "Stopping OVERLAPS service...", "OVERLAPS service found to be running. Stopping it to prevent file lock or database conflicts." });
                    if(ServiceUtil.StopService())
                    {
                        worker.ReportProgress(0, new string[] { "Stopped OVERLAPS service.", "Service stopped. If you are running dbupgrade manually, remember to start the service again manually on completion." });
                    }
                    else
                    {
                        worker.ReportProgress(0, new string[] { "Failed to stop OVERLAPS service.", "Failed to stop the OVERLAPS service. Setup will continue but may fail if a file lock is encountered." });
                    }
                }

                // The handler is subscribed before the update call, so the update's own progress
                // messages reach the form.
                DatabaseEx.DatabaseUpgradeEvent += DatabaseEx_DatabaseUpgradeEvent;
                DatabaseEx.DatabaseUpdateResult result = DatabaseEx.DoDatabaseUpdate();
                if(result == DatabaseEx.DatabaseUpdateResult.Failed)
                {
                    Result = ResultCode.GenericFailed;
                    worker.ReportProgress(100, "Update failed.");
                }
                else if(result == DatabaseEx.DatabaseUpdateResult.NoActionTaken)
                {
                    Result = ResultCode.Success;
                    if(Mode == InstallMode.Automatic || Mode == InstallMode.AutomaticWithPause)
                    {
                        worker.ReportProgress(100, "Database update was not required.");
                        Mode = InstallMode.Automatic;
                    }
                    else
                    {
                        worker.ReportProgress(100, "Database update was not required. You may now close this window.");
                    }
                }
                else
                {
                    Result = ResultCode.Success;
                    if (Mode == InstallMode.Automatic)
                    {
                        worker.ReportProgress(100, "Update completed.");
                    }
                    else if(Mode == InstallMode.AutomaticWithPause)
                    {
                        worker.ReportProgress(100, "Update completed. This window will automatically close in a few seconds...");
                    }
                    else
                    {
                        worker.ReportProgress(100, "Update completed. You may now close this window.");
                    }
                }
            } 
            catch(Exception ex)
            {
                Log.WriteException("Exception during database upgrade (GUI).", ex);
                Log.Flush();

                // The exception is caught here, so the worker still completes normally and
                // RunWorkerCompleted sees Result as 2.
                Result = ResultCode.Exception;
                worker.ReportProgress(100, new string[] { "An error occured. See the details panel for more information.", "An error occurred: " + ex.Message });
            }
        }

        /// <summary>
        /// Called while DoDatabaseUpdate runs on the worker thread; ReportProgress passes the
        /// values to the UI thread.
        /// </summary>
        private void DatabaseEx_DatabaseUpgradeEvent(int progress, string message)
        {
            worker.ReportProgress(progress, message);
        }

        /// <summary>
        /// UserState may be a string[] whose first item is the status line and whose remaining
        /// items go to the details list. It may also be a single string, used for both. Any other
        /// value only moves the bar. A percentage outside the bar's default 0–100 range would make
        /// the Value setter throw.
        /// </summary>
        private void Worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (e.UserState != null)
            {
                if (e.UserState is string[])
                {
                    string[] sa = e.UserState as string[];
                    lblStatus.Text = sa[0];
                    for (int i = 1; i < sa.Length; i++)
                        lbDetails.Items.Add(sa[i]);
                }
                else if (e.UserState is string)
                {
                    lblStatus.Text = e.UserState as string;
                    lbDetails.Items.Add(e.UserState as string);
                }
            }

            pbProgress.Value = e.ProgressPercentage;
        }

        /// <summary>
        /// Runs on the UI thread after DoWork returns, including after a caught exception. In
        /// UserPrompted mode the process keeps running until the user presses Exit.
        /// </summary>
        private void Worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            pbProgress.Value = 100;
            btnExit.Enabled = true;
            Log.Write("Database ugrade completed.", LogCat.Info);

            if (Mode == InstallMode.Automatic || Mode == InstallMode.AutomaticWithPause)
                Exit();
        }

        /// <summary>
        /// Releases the designer-held components before the base form disposes itself.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the controls. Enter maps to Start and Esc maps to Exit, and the form opens at the
        /// collapsed height with the details list hidden.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(frmdbupgradegui));
            lblDivider = new Label();
            lblStatus = new Label();
            pbProgress = new ProgressBar();
            lbDetails = new ListBox();
            btnDetails = new Button();
            btnStart = new Button();
            btnExit = new Button();
            SuspendLayout();

            lblDivider.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            lblDivider.BorderStyle = BorderStyle.Fixed3D;
            lblDivider.Location = new Point(0, 62);
            lblDivider.Name = "lblDivider";
            lblDivider.Size = new System.Drawing.Size(478, 2);
            lblDivider.TabIndex = 0;

            lblStatus.AutoSize = true;
            lblStatus.Location = new Point(12, 9);
            lblStatus.Name = "lblStatus";
            lblStatus.Size = new System.Drawing.Size(337, 13);
            lblStatus.TabIndex = 1;
            lblStatus.Text = "Press the \"Start\" button to begin updating your OVERLAPS database.";

            pbProgress.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            pbProgress.Location = new Point(12, 25);
            pbProgress.Name = "pbProgress";
            pbProgress.Size = new System.Drawing.Size(453, 23);
            pbProgress.Step = 1;
            pbProgress.TabIndex = 2;

            lbDetails.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            lbDetails.FormattingEnabled = true;
            lbDetails.Location = new Point(12, 54);
            lbDetails.Name = "lbDetails";
            lbDetails.Size = new System.Drawing.Size(453, 4);
            lbDetails.TabIndex = 3;
            lbDetails.Visible = false;

            btnDetails.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            btnDetails.Location = new Point(12, 74);
            btnDetails.Name = "btnDetails";
            btnDetails.Size = new System.Drawing.Size(92, 23);
            btnDetails.TabIndex = 4;
            btnDetails.Text = "Show Output";
            btnDetails.UseVisualStyleBackColor = true;
            btnDetails.Click += btnDetails_Click;

            btnStart.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btnStart.Location = new Point(309, 74);
            btnStart.Name = "btnStart";
            btnStart.Size = new System.Drawing.Size(75, 23);
            btnStart.TabIndex = 5;
            btnStart.Text = "Start";
            btnStart.UseVisualStyleBackColor = true;
            btnStart.Click += btnStart_Click;

            btnExit.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btnExit.DialogResult = DialogResult.Cancel;
            btnExit.Location = new Point(390, 74);
            btnExit.Name = "btnExit";
            btnExit.Size = new System.Drawing.Size(75, 23);
            btnExit.TabIndex = 6;
            btnExit.Text = "Exit";
            btnExit.UseVisualStyleBackColor = true;
            btnExit.Click += btnExit_Click;

            AcceptButton = btnStart;
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            CancelButton = btnExit;
            ClientSize = new System.Drawing.Size(477, 109);
            Controls.Add(btnExit);
            Controls.Add(btnStart);
            Controls.Add(btnDetails);
            Controls.Add(lbDetails);
            Controls.Add(pbProgress);
            Controls.Add(lblStatus);
            Controls.Add(lblDivider);
            Icon = (Icon)resources.GetObject("$this.Icon");
            MaximizeBox = false;
            MaximumSize = new System.Drawing.Size(493, 1000);
            MinimizeBox = false;
            MinimumSize = new System.Drawing.Size(493, HEIGHT_WITHOUT_DETAILS);
            Name = "frmdbupgradegui";
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            Text = "OVERLAPS Database Upgrade Utility";
            TopMost = true;
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
