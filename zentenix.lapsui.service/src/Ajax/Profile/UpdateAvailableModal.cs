/*
 * Modal that tells the logged-in user a program update is available. It shows the version found by
 * the last update check and its release notes in a read-only text area, and writing the body
 * clears the user's pending update notification.
 */
using zentenix.http.Components;
using zentenix.http.Components.Forms;
using zentenix.lapsui.configuration;
using zentenix.resourcemanager;

namespace zentenix.lapsui.service.Ajax.Profile
{
    [DResourceAttr("update-available-notification.html")]
    internal class UpdateAvailableModal : DynamicBootstrapWindowEx
    {
        public UpdateAvailableModal() : base("update-available-notification", false)
        {
        }

        public override void Initialize()
        {
            base.Initialize();
            this.Title = Builder.GetLanguageString("programUpdate_UpdateAvailable");
            this.LargeModal = true;
        }

        protected override void WriteBody()
        {
            // The pending flag is cleared as soon as the body is written, so opening this window
            // counts as having seen the notice.
            UserObject.ClearPendingPatchNotification();

            using (HeaderText lblSoftwareUpdate = new HeaderText(Builder.HTMLContent, 5))
            {
                lblSoftwareUpdate.Append(string.Format(Builder.GetLanguageString("programUpdate_UpdateAvailable_Desc"), ProgramUpdate.LastUpdateCheckVersion));
            }

            using (FormGroup fg = new FormGroup(Builder.HTMLContent))
            {
                using (TextArea txtReleaseNotes = new TextArea(Builder.HTMLContent))
                {
                   txtReleaseNotes.Attributes.ReadOnly();
                   txtReleaseNotes.Rows = 15;
                   // Initialise is called after ReadOnly and Rows are set and before the notes are
                   // appended, so those settings are in place when the text area is written.
                   txtReleaseNotes.Initialise();
                   txtReleaseNotes.Append(ProgramUpdate.UpdateReleaseNotes);
                }
            }
        }
    }
}
