/*
 * Base class for AJAX HTML resources that act for the session's user. Initialize loads the user
 * whose ID the session holds. Authorized then rejects the request when the resource requires a
 * logged-in user and no user was loaded. Initialize must run before Authorized, because UserObject
 * stays null until it does.
 */
using zentenix.http.DResource;
using zentenix.lapsui.db.LAPSDB.ActiveDirectory;
using zentenix.log;

namespace zentenix.lapsui.service.Ajax
{
    internal abstract class AjaxResource : DynamicHTMLResource
    {
        protected User UserObject { get; set; }

        public override void Initialize()
        {
            // A missing session or a user ID of zero or below skips the lookup, so UserObject
            // stays null and the request counts as anonymous.
            if (this.Builder.Session != null && this.Builder.Session.UserID > 0)
            {
                UserObject = new User();
                if (!UserObject.LoadByID(this.Builder.Session.UserID))
                {
                    Log.Write($"Failed to load user object from ID given be session: {this.Builder.Session.UserID}.", LogCat.WARNING);
                    // A failed lookup is logged and the object discarded, so a partly loaded user
                    // is never treated as logged in.
                    UserObject = null;
                }
            }
        }

        public override bool Authorized()
        {
            if (this.RequiresLoggedInUser)
            {
                if (UserObject == null || UserObject.UserID <= 0)
                {
                    return false;
                }
            }

            return true;
        }

        public override void ProcessPreAuthInputs() { }

        public override void ProcessPostAuthInputs() { }
    }
}
