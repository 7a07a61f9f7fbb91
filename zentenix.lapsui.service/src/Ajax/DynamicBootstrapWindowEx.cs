/*
 * Base class for the Bootstrap modal windows that need the session's user. Initialize loads the
 * user named by the session's user ID. Authorized refuses a window that requires a logged-in user
 * when no user with a positive ID was loaded. Derived windows call base.Initialize first, so
 * UserObject is available to their button and body code.
 */
using zentenix.http.DResource;
using zentenix.lapsui.db.LAPSDB.ActiveDirectory;
using System.Runtime.Serialization;

namespace zentenix.lapsui.service.Ajax
{
    [DataContract]
    internal abstract class DynamicBootstrapWindowEx : DynamicBootstrapWindow
    {
        protected User UserObject { get; set; }

        public DynamicBootstrapWindowEx(string id, bool largeModal = false) : base(id, largeModal)
        {

        }

        public override void Initialize()
        {
            if (this.Builder.Session != null && this.Builder.Session.UserID > 0)
            {
                UserObject = new User();
                if (!UserObject.LoadByID(this.Builder.Session.UserID))
                {
                    // Unlike AjaxResource, a failed lookup is not logged here; the object is
                    // simply dropped, so the window behaves as if no one is logged in.
                    UserObject = null;
                }
            }
        }

        public override bool Authorized()
        {
            // Only windows that set RequiresLoggedInUser are checked; the others pass even with a
            // null UserObject.
            if (this.RequiresLoggedInUser)
            {
                if (this.UserObject == null || this.UserObject.UserID <= 0)
                {
                    return false;
                }
            }

            return true;
        }

        public override void ProcessPreAuthInputs()
        {
        }

        public override void ProcessPostAuthInputs()
        {
        }
    }
}
