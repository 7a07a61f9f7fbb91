/*
 * Base for JSON endpoints that need the signed-in user: it requires CSRF protection on every
 * request, starts with a failed result, loads the session's user record before authorisation, and
 * rejects the request when a logged-in user is required but none could be loaded. Authorized reads
 * UserObject, which only ProcessPreAuthInputs fills, so that step must run first.
 */
using zentenix.http;
using zentenix.http.DResource;
using zentenix.lapsui.db.LAPSDB;
using zentenix.lapsui.entra;
using System.DirectoryServices;
using System.Runtime.Serialization;

namespace zentenix.lapsui.service.JSON
{
    [DataContract]
    internal abstract class DynamicJSONResourceEx : DynamicJSONResource
    {
        /// <summary>
        /// Stays null when the session has no user ID above zero or when LoadByID fails.
        /// </summary>
        protected zentenix.lapsui.db.LAPSDB.ActiveDirectory.User UserObject { get; set; } = null;


        public DynamicJSONResourceEx() { }

        public override void Initialize()
        {
            this.RequiresCSRF = true;
            this.Result = false;
            this.Message = null;
        }

        public override void ProcessPreAuthInputs()
        {
            base.ProcessPreAuthInputs();

            if ((this.Builder != null) && (this.Builder.Session != null) && (this.Builder.Session.UserID > 0))
            {
                this.UserObject = new zentenix.lapsui.db.LAPSDB.ActiveDirectory.User();
                if (this.UserObject.LoadByID(this.Builder.Session.UserID) == false)
                {
                    this.UserObject = null;
                }
            }
        }

        public override void ProcessPostAuthInputs() { }


        public override bool Authorized()
        {
            if (this.RequiresLoggedInUser == true)
            {
                if ((this.UserObject == null) || (this.UserObject.UserID <= 0))
                {
                    this.Message = this.Builder.GetLanguageString("json_FailedToLoadUserAccount");
                    return false;
                }
            }

            return true;
        }
    }
}
