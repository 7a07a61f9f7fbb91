/*
 * Modal for logged-in audit users that lists every report from ReportBase.GetAllReports as a radio
 * group and submits the choice. The optional "report" request value, read in
 * ProcessPostAuthInputs, decides which radio starts checked. WriteBody then adds one radio per
 * report with its localized name and an optional description. Authorized adds a check of the
 * AuditUser flag on top of the base checks.
 */
using zentenix.http;
using zentenix.http.Components;
using zentenix.http.Components.Bootstrap;
using zentenix.http.Components.Forms;
using static zentenix.http.Components.Forms.Button;
using zentenix.http.Components.Icons;
using zentenix.http.DResource;
using DynamicBootstrapWindow = zentenix.http.DResource.DynamicBootstrapWindow;
using zentenix.http.Request;
using zentenix.lapsui.db;
using zentenix.system;
using zentenix.system.ExtensionMethods;
using zentenix.system.Localization;
using System;
using System.Linq;
using zentenix.resourcemanager;
using System.Collections.Generic;
using UserSettings = zentenix.lapsui.db.LAPSDB.ActiveDirectory.User.UserSetting;
using zentenix.lapsui.service.Ajax.Reports;

namespace zentenix.lapsui.service.Ajax
{
    [DResourceAttr("select-report.html", 1, 1)]
    internal class ReportSelectModal : DynamicBootstrapWindowEx 
    {
        /// <summary>
        /// Unique ID of the report to preselect. It is null when no report value was sent; in that
        /// case the case-insensitive comparison never returns zero and no radio is checked.
        /// </summary>
        private string currentReport;

        public ReportSelectModal() : base("select-report", false)
        {
            RequiresLoggedInUser = true;
        }

        public override void Initialize()
        {
            base.Initialize();
            Title = Builder.GetLanguageString("selectReport_Title");
        }

        protected override void InitButtons()
        {
            base.InitButtons();
            // Submit-type button in the primary slot, labelled with the button_Submit string,
            // added after the base buttons are set up.
            SetButton(ButtonSlot.Primary, new Button(Builder.HTMLContent, new ComponentAttributes("select-report-submit", null))
            {
                Type = ButtonType.Submit,
                Icon = LineAwesomeIcon.PaperPlaneSolid,
                Style = ButtonStyle.Primary,
                Text = this.Builder.GetLanguageString("button_Submit")
            });
        }

        public override bool Authorized()
        {
            if (!base.Authorized()) { return false; }
            // Settings is a bit mask and the AuditUser bit must be set. A user without that bit is
            // refused even when the base check passed.
            if ((UserObject.Settings & UserSettings.AuditUser) != UserSettings.AuditUser) { return false; }
            return true;
        }

        public override void ProcessPostAuthInputs()
        {
            base.ProcessPostAuthInputs();

            //not manditory here.
            currentReport = Builder.RequestData.GetString("report", null, PostDataType.Any, FilterType.OnlyAlphaNumeric, FilterFlags.NoMoreThanOneSpace);
        }

        protected override void WriteBody()
        {
            using(new http.Components.Div(Builder.HTMLContent))
            {
                IReadOnlyList<ReportBase.ReportInstance> list = ReportBase.GetAllReports();

                using(RadioGroup group = new RadioGroup(Builder.HTMLContent, new ComponentAttributes("select-report-id", "select-report-id")))
                {
                    foreach(ReportBase.ReportInstance instance in list) 
                    {
                        // The radio value is the report's UniqueID. A blank DescriptionString
                        // passes null instead of looking up a string. The radio is checked when
                        // currentReport equals the ID, ignoring case.
                        group.AddRadio(instance.UniqueID, Builder.GetLanguageString(instance.NameString), string.IsNullOrWhiteSpace(instance.DescriptionString) ? null : Builder.GetLanguageString(instance.DescriptionString), string.Compare(currentReport, instance.UniqueID, true) == 0);
                    }
                }
            }
        }
    }    
}
