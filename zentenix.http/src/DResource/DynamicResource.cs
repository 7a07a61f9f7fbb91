/*
 * The request pipeline shared by HTML and JSON resources. A caller first supplies a session and
 * request data through InitializeBuilder, then calls Build. SetSession must come before
 * SetRequestData and SetRequestHeaders, which throw when there is no Builder. Build runs
 * Initialize, checks login and CSRF, processes pre-authorisation inputs, asks Authorized, and then
 * processes post-authorisation inputs. Each failure calls a hook, and its return value chooses
 * between returning the HTML built so far and carrying on with input processing switched off.
 */
using zentenix.http.Request;
using zentenix.log;
using System;
using System.Collections.Specialized;
using System.Net;
using System.Runtime.Serialization;
using System.Web;

namespace zentenix.http.DResource
{
    [DataContract]
    public abstract class DynamicResource : IDynamicResource
    {
        public ResourceBuilder Builder { get; set; }
        /// <summary>
        /// Setting the code also refreshes StatusMessage with the standard description for that
        /// number; for example, 404 gives "Not Found".
        /// </summary>
        public HttpStatusCode StatusCode
        {
            get
            {
                return _statusCode;
            }
            set
            {
                _statusCode = value;
                StatusMessage = HttpWorkerRequest.GetStatusDescription((int)_statusCode);
            }
        }
        public string StatusMessage { get; set; }

        // Flags to control authentication process.
        private HttpStatusCode _statusCode = HttpStatusCode.OK;
        /// <summary>
        /// Login is required by default. CSRF checking starts off; subclasses may turn it on, and
        /// DisableCSRFRequirement turns it off again from outside.
        /// </summary>
        protected bool RequiresLoggedInUser { get; set; } = true;
        protected bool RequiresCSRF { get; set; }

        public DynamicResource()
        {
            this.StatusCode = HttpStatusCode.OK;
            this.StatusMessage = "OK";
        }

        public void InitializeBuilder(UserSession session, RequestData requestData)
        {
            // Order matters: SetRequestData needs the Builder that SetSession creates.
            SetSession(session);
            SetRequestData(requestData);
        }

        public void DisableCSRFRequirement()
        {
            RequiresCSRF = false;
        }

        /// <summary>
        /// Keeps an existing Builder and swaps only its session, so request data already on it
        /// survives.
        /// </summary>
        public virtual void SetSession(UserSession session)
        {
            if (this.Builder == null)
            {
                this.Builder = new ResourceBuilder(session);
            }
            else
            {
                this.Builder.Session = session;
            }
        }
        public void SetRequestData(RequestData requestData)
        {
            if (Builder == null) { throw new NullReferenceException("Initialize session first."); }
            Builder.RequestData = requestData;
        }

        public void SetRequestHeaders(NameValueCollection headers)
        {
            if (Builder == null) { throw new NullReferenceException("Initialize session first."); }
            Builder.RequestHeaders = headers;
        }

        /// <summary>
        /// Fails when the csrf field is absent, when there is no session, or when the session
        /// rejects the token.
        /// </summary>
        private bool ValidateCSRF()
        {
            if (!this.Builder.RequestData.ContainsKey("csrf")) { return false; }
            string csrf = this.Builder.RequestData.GetString("csrf", "");
            if (this.Builder.Session == null || !this.Builder.Session.VerifyCSRFToken(csrf)) { return false; }
            return true;
        }

        public abstract void Initialize();
        public abstract void ProcessPreAuthInputs();
        protected abstract bool AccessDenied();
        protected abstract bool CSRFFailed();
        public abstract void ProcessPostAuthInputs();

        public virtual string Build()
        {
            if (Builder == null) { throw new NullReferenceException("Build called before Builder intialized."); }
            Initialize();

            bool doProcessInputs = true;
            if (RequiresLoggedInUser)
            {
                // A missing session counts as not logged in.
                if (Builder.Session == null || !Builder.Session.LoggedIn)
                {
                    zentenix.log.Log.Write("Resource {0} requires a logged in user, but request was made by a non-logged in user.", zentenix.log.LogCat.controlFailure, this.GetType().Name);
                    // A hook that returns false ends the build at once with whatever HTML exists;
                    // one that returns true lets the build continue with input processing
                    // disabled.
                    if (!AccessDenied())
                    {
                        return Builder.GetHTML();
                    }
                    else
                    {
                        doProcessInputs = false;
                    }
                }
            }

            // Runs even after a failed login check, so a logged-out request without a valid token
            // triggers both hooks.
            if(RequiresCSRF)
            {
                if(!this.ValidateCSRF())
                {
                    Log.Write("User CSRF check failed.", LogCat.debug);
                    if(!CSRFFailed())
                    {
                        return Builder.GetHTML();
                    }
                    else
                    {
                        doProcessInputs = false;
                    }
                }
            }

            if (doProcessInputs)
            {
                // Runs before Authorized, so anything it reads from the request is already
                // available when authorisation is decided.
                ProcessPreAuthInputs();
            }

            // Skipped once an earlier check has failed.
            if(doProcessInputs && !Authorized())
            {
                Log.Write("Resource {0} not authorised for the current user.", LogCat.debug, this.GetType().Name);
                if (!AccessDenied())
                {
                    return Builder.GetHTML();
                }
                else
                {
                    doProcessInputs = false;
                }
            }

            if (doProcessInputs)
            {
                ProcessPostAuthInputs();
            }

            return Builder.GetHTML();
        }

        public abstract bool Authorized();
    }
}
