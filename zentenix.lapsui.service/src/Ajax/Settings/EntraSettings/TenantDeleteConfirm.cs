/*
 * Renders an admin-only confirmation modal for deleting one Entra tenant. ProcessPostAuthInputs
 * loads the tenant from a positive tid, and both InitButtons and WriteBody depend on that load.
 * The confirm button and hidden tid appear only when a tenant was found. Otherwise the modal shows
 * a not-found message and Cancel only.
 */
using zentenix.http;
using zentenix.http.Components;
using zentenix.http.Components.Forms;
using zentenix.http.Components.Icons;
using DynamicBootstrapWindow = zentenix.http.DResource.DynamicBootstrapWindow;
using zentenix.http.Request;
using zentenix.lapsui.db.LAPSDB.Entra;
using zentenix.resourcemanager;
using System;
using System.Linq;


namespace zentenix.lapsui.service.Ajax.Settings.EntraSettings
{
    [DResourceAttr("entra-config-tenant-delete-modal.html")]
    internal class TenantDeleteConfirm : DynamicBootstrapWindowEx
    {
        #region Member Variables
        private EntraTenant _tenant = null;
        #endregion

        #region Construction
        public TenantDeleteConfirm() : base("modal-entra-tenant-del-conf", false)
        {

        }

        public override void Initialize()
        {
            // Set up the Dynamic Bootstrap Window...
            base.Initialize();
            base.Title = Builder.GetLanguageString("entraConfig_DeleteTenant_Title");
        }

        protected override void SetupForm()
        {
            base.SetupForm();
            FormAttributes.ID = "frm-entra-del-tenant";
        }

        /// <summary>
        /// As in the edit form, the user must pass the base check and have the Administrator bit
        /// set in their settings.
        /// </summary>
        public override bool Authorized()
        {
            if (!base.Authorized())
                return false;

            // Admin only!
            if ((UserObject.Settings & LAPSDB.ActiveDirectory.User.UserSetting.Administrator) != LAPSDB.ActiveDirectory.User.UserSetting.Administrator)
                return false;

            return true;
        }

        public override void ProcessPostAuthInputs()
        {
            base.ProcessPostAuthInputs();

            if (Builder.RequestData.ContainsKey("tid"))
            {
                // A zero, negative or missing tid, with -1 as the default, leaves _tenant null.
                long nTenantId = Builder.RequestData.GetInt64("tid", -1, PostDataType.Internal);
                if (nTenantId > 0)
                {
                    _tenant = EntraTenant.GetById(nTenantId);
                }
            }
        }

        protected override void InitButtons()
        {
            base.InitButtons();

            // Without a loaded tenant no submit button is added, so the dialog cannot be
            // confirmed. This relies on ProcessPostAuthInputs having already run.
            if (_tenant != null)
            {
                // Add the delete button...
                var btn = new Button
                {
                    Type = Button.ButtonType.SUBMIT,
                    Text = Builder.GetLanguageString("button_Confirm"),
                    Style = Button.ButtonStyle.DANGER,
                    Icon = LineAwesomeIcon.ExclamationTriangleSolid
                };
                SetButton(ButtonSlot.SubmitPrimary, btn);
            }
            Buttons[ButtonSlot.Cancel].Text = Builder.GetLanguageString("action_Cancel");
        }

        #endregion

        protected override void WriteBody()
        {
            if (_tenant == null)
            {
                // No tenant!!! ???
                using (var divNotFound = new Div(Builder.HTMLContent))
                {
                    divNotFound.Append(Builder.GetLanguageString("entraConfig_TenantConfig_NotFound"));
                }
                // Returning here leaves out the hidden tid, so nothing identifies a record to
                // delete.
                return;
            }

            // The hidden field posts the tenant's TID under the tid key that ProcessPostAuthInputs
            // reads.
            using (var tid = new Input(Builder.HTMLContent, Input.InputType.HIDDEN, new ComponentAttributes("del-tenant-tid", "tid")))
            {
                tid.Value = _tenant.TID.ToString();
            }

            using (var divConfirm = new Div(Builder.HTMLContent))
            {
                // The language string is a format pattern, and the tenant's display name fills its
                // first placeholder.
                divConfirm.AppendFormat(Builder.GetLanguageString("entraConfig_TenantDelete_ConfirmDelete"), _tenant.DisplayName);
            }
        }
    }
}
