/*
 * Cancels a batch of authorisation requests whose ids arrive in the POST field "requests". Each id
 * is tried first as a request the caller submitted, then as one the caller is to respond to. For
 * callers with the Admin setting, it is finally deleted by id alone. The number of successful
 * deletes chooses the reply message.
 */
using zentenix.http;
using zentenix.lapsui.configuration;
using zentenix.lapsui.db.LAPSDB;
using zentenix.lapsui.db.LAPSDB.Security;
using zentenix.lapsui.email;
using zentenix.resourcemanager;
using zentenix.lapsui.language;
using zentenix.log;
using System.Runtime.Serialization;
using UserSettings = zentenix.lapsui.db.LAPSDB.ActiveDirectory.User.UserSetting;

namespace zentenix.lapsui.service.JSON.Authorisation
{
    /// <summary>
    /// Cancels a previously submitted authorisation request.
    /// </summary>
    [DResourceAttr("cancel-auth.json", 2, 1)]
    [DataContract]
    class AuthorisationCancel : DynamicJSONResourceEx
    {   
        /// <summary>
        /// Main logic
        /// </summary>
        protected override void LoadData()
        {
            long[] requests = Builder.RequestData.GetIntArray("requests", Request.PostDataType.POST);
            // A null or empty list returns early without setting Result, and nothing is deleted.
            if(requests == null || requests.Length == 0)
            {
                Message = Builder.GetLanguageString("authorisationRequest_JSON_NoRequestsSelected");
                return;
            }

            int cancelled = 0;

            foreach(long requestId in requests)
            {
                // A fresh instance per id keeps state loaded for one id from leaking into the
                // next.
                AuthorisationRequest request = new AuthorisationRequest();

                // First try as requestor
                if (request.LoadForRequestor(requestId, Builder.Session.UserID))
                {
                    if (request.Delete())
                        cancelled++;
                }
                else if (request.LoadForResponder(requestId, Builder.Session.UserID))  // then as authoriser
                {
                    if (request.Delete())
                        cancelled++;
                }
                else if ((UserObject.Settings & UserSettings.Admin) == UserSettings.Admin && AuthorisationRequest.Delete(requestId)) // As an admin, delete the request
                {
                    // Reached only when neither load succeeded, the caller has the Admin flag and
                    // the static delete returned true. The short-circuit keeps non-admins from
                    // ever calling it, and ids matching no path are skipped silently.
                    cancelled++;
                }                
            }

            // Result is true even when nothing was cancelled; only the message tells zero from
            // some.
            this.Result = true;

            if (cancelled == 0)
            {
                Message = Builder.GetLanguageString("authorisationRequest_JSON_NoRequestsCancelled");
                return;
            }

            // For example, three ids of which two were deleted give the format string the value 2.
            Message = string.Format(Builder.GetLanguageString("authorisationRequest_JSON_RequestsCancelled"), cancelled);
        }
    }
}
