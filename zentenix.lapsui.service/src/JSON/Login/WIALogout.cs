/*
 * Handles wia-logout.json by refusing it during authorization. Authorized logs and throws
 * TerminateSessionException carrying the permission-denied text, so LoadData is never reached
 * through it. The resource requires a logged-in user but not a CSRF token, and AccessDenied
 * reports false.
 */
using zentenix.http;
using zentenix.log;
using zentenix.resourcemanager;
using System.Runtime.Serialization;

namespace zentenix.lapsui.service.JSON.Login
{
    [DResourceAttr("wia-logout.json", 2, 1)]
    [DataContract]
    internal class WIALogout : DynamicJSONResourceEx
    {
        public override bool Authorized()
        {
            Log.Write("Throwing exception to terminate session for WIA logout.");
            throw new zentenix.http.Http.TerminateSessionException(Builder.GetLanguageString("label_PermissionDenied"));
        }

        protected override bool AccessDenied()
        {
            Log.Write("Returning access denied for WIA logout.");
            return false;
        }

        protected override void LoadData()
        {
        }

        public override void Initialize()
        {
            RequiresLoggedInUser = true;
            RequiresCSRF = false;
        }
    }
}
