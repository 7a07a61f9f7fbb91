/*
 * Obsolete session response that reports the current session's ID through a serialized SessionID
 * member.
 */
using zentenix.http.DResource;

using System;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace zentenix.lapsui.remote.client.JSON
{
    [DataContract]
    [Obsolete]
    public class InitiateSessionResponse : EncryptedJSONResource
    {
        #region constructors

        public InitiateSessionResponse()
        {

        }

        #endregion constructors

        [DataMember]
        public string SessionID { get; set; }

        [DataMember]
        public string SessionIDSignature { get; set; }

        protected override void LoadData()
        {
            // Reads Builder.Session.SessionID, so a session must exist whenever LoadData runs;
            // with no session this line throws.
            SessionID = Builder.Session.SessionID;
        }



        public static InitiateSessionResponse Deserialize(string responseData, string clientPrivateKey, string hostPublicKey)
        {
            return null;
        }
    }
}
