using zentenix.http;
using zentenix.http.Request;
using zentenix.lapsui.configuration;
using zentenix.lapsui.remote.client.JSON;
using zentenix.system;
using zentenix.system.Security;
using ExtensionMethods = zentenix.system.ExtensionMethods;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Runtime.Serialization;

namespace zentenix.lapsui.remote.client.ServerRequest
{
    [DataContract]
    [Obsolete]
    public abstract class DataPackageHandler
    {
        #region members

        protected abstract string TargetResource { get; }

        /// <summary>
        /// The <see cref="UserSession"/> corresponding to this request.
        /// </summary>
        protected UserSession Session { get; private set; }

        protected HttpListenerRequest Request { get; private set; }

        #endregion members

        #region constructors

        /// <summary>
        /// Creates a new DataPackageHandler that will be sent to the remote host.
        /// </summary>
        public DataPackageHandler(UserSession session)
        {
            Session = session;
        }

        /// <summary>
        /// Creates a new DataPackageHander from a remote request.
        /// </summary>
        /// <param name="session"></param>
        /// <param name="request"></param>
        public DataPackageHandler(UserSession session, HttpListenerRequest request)
        {
            Session = session;
            Request = request;
        }

        #endregion

        protected abstract void ProcessResponse(string reponseData, string hostPublicKey);

        protected abstract void PreDeserialization(RequestData requestData, string privateKey);

        protected abstract void PostDeserialization(DataPackageHandler requestData, string privateKey);

        protected abstract void PrepareResponse(out EncryptedJSONResource response, string privateKey);

        protected virtual Dictionary<string, string> GetAdditionalPostVariables()
        {
            return null;
        }

        public void SendRequest(string privateKey)
        {
            // Sign the outgoing object.
            var signedPackage = new SerializedDataPackage(SerializeRequest());

            // Encrypt the signed package.
            var sharedKey = Session.GetSessionProperty<byte[]>("sharedkey");
            var encryptedPackage = signedPackage.SerializeAndEncrypt(sharedKey);

            // Create the request to send to the remote host.
            var request = (HttpWebRequest)HttpWebRequest.Create(RemoteManagementClient.RemoteURI.TrimEnd('/') + "/" + TargetResource);
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";
            request.AllowAutoRedirect = true;
            request.UserAgent = "OVERLAPS Remote Management Client";

            var postString = string.Format("msg={0}", Uri.EscapeDataString(encryptedPackage));

            // Add any additional post variables.
            var additionalPostVariables = GetAdditionalPostVariables();
            if (additionalPostVariables != null && additionalPostVariables.Count > 0)
            {
                foreach (var item in additionalPostVariables)
                {
                    postString += string.Format("&{0}={1}", item.Key, Uri.EscapeDataString(item.Value));
                }
            }

            // Send the request.
            var postData = Encryption.StringToBytes(postString);
            using (var requestStream = request.GetRequestStream())
            {
                requestStream.Write(postData, 0, postData.Length);
            }

            using (var responseStream = request.GetResponse().GetResponseStream())
            {
                using (var responseReader = new StreamReader(responseStream))
                {
                    var responseData = responseReader.ReadToEnd();
                    ProcessResponse(responseData, null);
                }
            }
        }

        public string ProcessRequestAndGetResponse(string privateKey)
        {
            var data = new RequestData(Request);

            PreDeserialization(data, privateKey);

            var sharedKey = Session.GetSessionProperty<byte[]>("sharedkey");
            var request = SerializedDataPackage.DecryptAndDeserialize(
                data.GetString("msg", null, PostDataType.UNKNOWN, ExtensionMethods.FilterType.HTTP), sharedKey);

            var innerData = this.deserializeRequest(request.SerializedData);

            PostDeserialization(innerData, privateKey);

            // verify the signature.
            var clientPublicKey = Session.GetSessionProperty<string>("clientkey");
            if (!request.VerifySignature(clientPublicKey))
            {
                throw new InvalidOperationException("Request signature could not be verified.");
            }

            // Set the response.
            EncryptedJSONResource response = null;
            PrepareResponse(out response, privateKey);

            var serializedResponse = new SerializedDataPackage(response.Build());
            return serializedResponse.SerializeAndEncrypt(sharedKey);
        }

        /// <summary>
        /// Serializes a request for sending to a remote host.
        /// </summary>
        /// <returns></returns>
        protected string SerializeRequest()
        {
            using (var ms = new MemoryStream())
            {
                var ser = new System.Runtime.Serialization.DataContractSerializer(this.GetType());
                ser.WriteObject(ms, this);
                ms.Seek(0, SeekOrigin.Begin);

                using (var reader = new StreamReader(ms))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        private DataPackageHandler deserializeRequest(string message)
        {
            using (var ms = new MemoryStream(Encryption.StringToBytes(message)))
            {
                ms.Seek(0, SeekOrigin.Begin);

                var ser = new System.Runtime.Serialization.DataContractSerializer(this.GetType());
                return ser.ReadObject(ms) as DataPackageHandler;
            }
        }
    }

    /// <summary>
    /// A data package that can be serialized an sent to a remote host.
    /// </summary>
    [DataContract]
    [Obsolete]
    public class SerializedDataPackage
    {
        /// <summary>
        /// Gets or sets the signature of the serialized container.
        /// </summary>
        [DataMember]
        public string Signature { get; set; }

        /// <summary>
        /// Gets or sets the serialized data.
        /// </summary>
        [DataMember]
        public string SerializedData { get; set; }

        #region constructors

        public SerializedDataPackage()
        {

        }

        /// <summary>
        /// Creates a new <see cref="SerializedDataPackage"/> from a serialized container that will be sent to a remote host.
        /// </summary>
        /// <param name="serializedData"></param>
        public SerializedDataPackage(string serializedData)
        {
            SerializedData = serializedData;
            Signature = PublicKeyInfrastructure.SignMessage(serializedData, RemoteManagementClient.ClientPrivateKey);
        }

        #endregion constructors

        /// <summary>
        /// Serializes this package and bundles it in an encrypted container for transport.
        /// </summary>
        /// <param name="encryptionKey"></param>
        /// <returns></returns>
        public string SerializeAndEncrypt(byte[] encryptionKey)
        {
            string serialized = null;

            using (var ms = new MemoryStream())
            {
                var ser = new System.Runtime.Serialization.DataContractSerializer(typeof(SerializedDataPackage));
                ser.WriteObject(ms, this);
                ms.Seek(0, SeekOrigin.Begin);

                using (var reader = new StreamReader(ms))
                {
                    serialized = reader.ReadToEnd();
                }
            }

            return AESLib.Encrypt(Encryption.StringToBytes(serialized), encryptionKey, true).BytesToBase64String();
        }

        /// <summary>
        /// Decrypts an encrypted <see cref="SerializedDataPackage"/> container and returns the deserialized package.
        /// </summary>
        /// <param name="encryptedData"></param>
        /// <param name="encryptionKey"></param>
        /// <returns></returns>
        public static SerializedDataPackage DecryptAndDeserialize(string encryptedData, byte[] encryptionKey)
        {
            using (var ms = new MemoryStream(AESLib.Decrypt(Encryption.Base64StringToBytes(encryptedData), encryptionKey, true)))
            {
                var ser = new System.Runtime.Serialization.DataContractSerializer(typeof(SerializedDataPackage));
                return ser.ReadObject(ms) as SerializedDataPackage;
            }
        }

        /// <summary>
        /// Verifies the signature contained in this container using the public key that is supposedly represented in the data.
        /// </summary>
        /// <returns></returns>
        public bool VerifySignature(string publicKey)
        {
            return PublicKeyInfrastructure.VerifySignature(this.SerializedData, this.Signature, publicKey);
        }
    }

}
