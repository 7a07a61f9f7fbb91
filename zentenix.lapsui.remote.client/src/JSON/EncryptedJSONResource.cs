/*
 * Base JSON resource for the remote management exchange, holding the local and remote endpoints
 * assigned by SetEndpoints. Initialize turns off the CSRF and logged-in-user requirements and
 * resets the result. Authorized then requires remote management to be enabled, a session, and a
 * matching domain and username when those are configured. Serialization uses every concrete,
 * non-obsolete subclass as a known type; errors are logged and returned as null.
 */
using zentenix.http.DResource;
using zentenix.lapsui.configuration;
using zentenix.lapsui.remote.client.Endpoints;
using zentenix.log;
using zentenix.system;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace zentenix.lapsui.remote.client.JSON
{
    [DataContract]
    public abstract class EncryptedJSONResource : DynamicJSONResource
    {
        #region properties

        protected LocalEndpoint LocalEndpoint { get; set; }

        protected RemoteEndpoint RemoteEndpoint { get; set; }

        #endregion properties

        #region constructors

        public EncryptedJSONResource()
        {

        }

        #endregion constructors

        public void SetEndpoints(LocalEndpoint local, RemoteEndpoint remote)
        {
            LocalEndpoint = local;
            RemoteEndpoint = remote;
        }

        public override void Initialize()
        {
            // Both checks are switched off here, which leaves Authorized as the gate for these
            // resources.
            RequiresCSRF = false;
            RequiresLoggedInUser = false;
            Result = false;
            Message = null;
        }

        public override void ProcessPreAuthInputs()
        {
            base.ProcessPreAuthInputs();
        }

        public override void ProcessPostAuthInputs()
        {
        }

        public override bool Authorized()
        {
            if (!RemoteManagementClient.RemoteManagementEnabled)
            {
                return false;
            }
            if (Builder.Session == null)
            {
                return false;
            }
            // A blank configured domain accepts any session. Otherwise the comparison ignores
            // case, so "example" matches "EXAMPLE".
            if (!string.IsNullOrWhiteSpace(RemoteManagementClient.RemoteDomain)
                && string.Compare(RemoteManagementClient.RemoteDomain, Builder.Session.Domain, true) != 0)
            {
                return false;
            }
            // The username follows the same rule: blank configuration skips the check.
            if (!string.IsNullOrWhiteSpace(RemoteManagementClient.RemoteUsername)
                && string.Compare(RemoteManagementClient.RemoteUsername, Builder.Session.Username, true) != 0)
            {
                return false;
            }
            return true;
        }

        private static Type[] GetSubclasses()
        {
            // Obsolete subclasses such as InitiateSessionResponse are excluded, so Deserialize
            // cannot produce them.
            return Assembly.GetExecutingAssembly().GetTypes().Where(type => type.IsSubclassOf(typeof(EncryptedJSONResource))
                && !type.IsAbstract && type.GetCustomAttribute(typeof(ObsoleteAttribute), false) == null).ToArray();
        }

        protected override string SerializeData()
        {
            try
            {
                using (var ms = new MemoryStream())
                {
                    var ser = new DataContractJsonSerializer(this.GetType(), GetSubclasses());
                    ser.WriteObject(ms, this);
                    ms.Position = 0;

                    using (var reader = new StreamReader(ms, Encoding.UTF8))
                    {
                        return reader.ReadToEnd();
                    }
                }                
            }
            catch (Exception ex_outer)
            {
                Log.WriteException("Exception serializing data.", ex_outer);
                // Null tells the caller that serialization failed; the exception is only logged.
                return null;
            }

        }

        public static EncryptedJSONResource Deserialize(string data)
        {
            try
            {
                EncryptedJSONResource response = null;

                using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(data)))
                {
                    // The root is the abstract base, so the concrete subclass is chosen from the
                    // known types. A result that is not an EncryptedJSONResource becomes null
                    // through the as cast.
                    response = new DataContractJsonSerializer(typeof(EncryptedJSONResource), GetSubclasses()).ReadObject(ms) as EncryptedJSONResource;
                }

                return response;
            }
            catch (Exception ex_outer)
            {
                Log.WriteException("Exception reading serialized data.", ex_outer);
                return null;
            }
        }
    }
}
