/*
 * Common base for the configuration form's tab handlers: it holds the form whose controls they
 * bind, the flag each handler sets when a change needs a service restart, empty Initialize and
 * BeforeClose hooks to override, and a please-wait overlay. Subclasses must supply event
 * registration and Refresh.
 */
using System.Windows.Forms;
using System.Drawing;

namespace olconfig_gui.Handlers
{
    internal abstract class BaseConfigHandler
    {
        protected frmOLConfig ConfigForm;
        public bool ServiceRestartRequired { get; set; } = false;

        public BaseConfigHandler(frmOLConfig configForm)
        {
            ConfigForm = configForm;
        }

        public virtual void Initialize()
        {
            
        }

        public virtual void BeforeClose()
        {

        }

        public void ShowPleaseWait(string message)
        {
            ConfigForm.lblPleaseWait.Text = message;
            ConfigForm.lblPleaseWait.Location = new Point(ConfigForm.tcConfig.Location.X, ConfigForm.tcConfig.Location.Y);
            ConfigForm.lblPleaseWait.Size = new Size(ConfigForm.tcConfig.Size.Width, ConfigForm.tcConfig.Size.Height);
            ConfigForm.lblPleaseWait.Visible = true;
            ConfigForm.lblPleaseWait.BringToFront();
            ConfigForm.lblPleaseWait.Invalidate();
            ConfigForm.lblPleaseWait.Update();
            // DoEvents lets the form paint the overlay label before the caller carries on with
            // work on the UI thread.
            Application.DoEvents();
        }

        public void HidePleaseWait()
        {
            ConfigForm.lblPleaseWait.Visible = false;
        }

        public abstract void RegisterEventHandlers();
        public abstract void UnRegisterEventHandlers();
        public abstract void Refresh();
    }
}
