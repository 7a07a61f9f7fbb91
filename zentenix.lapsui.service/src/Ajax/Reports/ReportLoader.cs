/*
 * Serves report-loader.html. After checking that the user is logged in and has the Reporting
 * setting, it reads the requested report id, creates that report through ReportBase.GetInstance,
 * and appends the report's built HTML to its own response. The inner report gets this request's
 * session and data, so its inputs come from the same posted fields.
 */
using zentenix.http;
using zentenix.http.DResource;
using zentenix.lapsui.db;
using zentenix.log;
using zentenix.resourcemanager;
using zentenix.system.ExtensionMethods;
using UserSettings = zentenix.lapsui.db.LAPSDB.ActiveDirectory.User.UserSetting;

namespace zentenix.lapsui.service.Ajax.Reports
{
    [DResourceAttr("report-loader.html", 1, 1)]
    internal class ReportLoader : AjaxResource
    {
        private string CurrentReport = null;

        /// <summary>
        /// Runs its own checks without calling the base authorisation. Each refusal is logged, and
        /// the username is included when the Reporting bit is missing.
        /// </summary>
        public override bool Authorized()
        {
            if (UserObject == null || Builder.Session == null || !Builder.Session.LoggedIn)
            {
                Log.Write("Attempt to access reports page when user not logged in. Sending them to the login page instead.");
                return false;
            }

            if ((UserObject.Settings & UserSettings.Reporting) != UserSettings.Reporting)
            {
                Log.Write("Attempt to access reports page by a non-autherised user: {0}", UserObject.SafeUsername);
                return false;
            }

            return true;
        }

        public override void ProcessPostAuthInputs()
        {
            base.ProcessPostAuthInputs();

            CurrentReport = Builder.RequestData.GetString("report",
                null,
                Request.PostDataType.POST,
                FilterType.StandardTextFilter,
                FilterFlags.NoHTMLScriptEmbed);
        }

        /// <summary>
        /// CSRF checking is turned off on the inner report before it receives this builder's
        /// session and request data and is built. A blank or unknown report id loads the first
        /// report by name.
        /// </summary>
        public override void BuildHTML()
        {
            var report = ReportBase.GetInstance(CurrentReport);
            report.DisableCSRFRequirement();
            report.InitializeBuilder(Builder.Session, Builder.RequestData);
            Builder.AppendHTML(report.Build());
        }
    }
}
