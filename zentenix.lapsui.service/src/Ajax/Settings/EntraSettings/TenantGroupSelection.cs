/*
 * Administrator-only modal that wraps TenantGroupList to show an Entra tenant's group selection.
 * It reads tid, adds a disabled Save button only for a positive tenant ID, and relabels Cancel as
 * Close. Its body is produced by building a TenantGroupList against the same session and request
 * data and appending the result.
 */
using System;
using zentenix.http;
using zentenix.http.Components;
using zentenix.http.Components.Forms;
using zentenix.http.Components.Icons;
using zentenix.http.DResource;
using zentenix.lapsui.db.LAPSDB.ActiveDirectory;
using zentenix.resourcemanager;

namespace zentenix.lapsui.service.Ajax.Settings.EntraSettings
{
    [DResourceAttr("entra-config-group-select-modal.html", 1, 1)]
    class TenantGroupSelection : DynamicBootstrapWindowEx
    {
        /// <summary>
        /// Stays -1 without a tid input, which leaves the modal without a Save button.
        /// </summary>
        long _tenantId = -1;

        public TenantGroupSelection() : base("modal-entra-tenant-group-select-conf", true)
        {
        }

        public override void Initialize()
        {
            base.Initialize();
            Title = Builder.GetLanguageString("entraConfig_GroupConfig_Title");
        }

        protected override void SetupForm()
        {
            base.SetupForm();
            this.FormAttributes.ID = "frm-entra-conf-groups";
        }

        public override bool Authorized()
        {
            if (!base.Authorized())
            {
                return false;
            }
            if ((UserObject.Settings & User.UserSetting.Administrator) != User.UserSetting.Administrator)
            {
                return false;
            }
            return true;
        }

        protected override void InitButtons()
        {
            base.InitButtons();
            // The button depends on _tenantId, so Save appears only if inputs were processed
            // before the buttons are set up.
            if (_tenantId > 0)
            {
                var saveButton = new Button(null, new ComponentAttributes("entgrp-save"))
                {
                    Type = Button.ButtonType.button,
                    Text = Builder.GetLanguageString("button_SaveChanges"),
                    Style = Button.ButtonStyle.primary,
                    Icon = LineAwesomeIcon.SaveSolid
                };
                saveButton.Attributes.Disable();
                SetButton(ButtonSlot.Save, saveButton);
            }
            // Reads the Cancel slot directly, so the base InitButtons must have filled it.
            Buttons[ButtonSlot.Cancel].Text = Builder.GetLanguageString("button_Close");
        }

        public override void ProcessPostAuthInputs()
        {
            base.ProcessPostAuthInputs();
            if (Builder.RequestData.ContainsKey("tid"))
            {
                _tenantId = Builder.RequestData.GetInt64("tid");
            }
        }

        protected override void WriteBody()
        {
            Ajax.Settings.EntraSettings.TenantGroupList tgl = new Ajax.Settings.EntraSettings.TenantGroupList();
            // The nested resource is built here rather than requested separately, so its CSRF
            // requirement is switched off before it runs.
            tgl.DisableCSRFRequirement();
            // Sharing the request data lets the list see the same tid, start and search inputs as
            // this modal.
            tgl.InitializeBuilder(Builder.Session, Builder.RequestData);
            // The list's built output is appended as it is into this modal's body.
            Builder.HTMLContent.Append(tgl.Build());
        }
    }
}
