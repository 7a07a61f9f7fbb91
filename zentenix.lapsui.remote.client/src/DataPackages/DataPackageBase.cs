/*
 * Defines the JSON envelope exchanged with the remote host. It carries a required message code, an
 * optional session ID and an optional encrypted payload, written under the wire names CODE, SID
 * and DATA1. SerializeJSON writes the instance to a memory stream and reads it back as text, and
 * DeserializeJSON turns a UTF-8 string back into an envelope.
 */
using System.Text;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace zentenix.lapsui.remote.client.DataPackages
{
    [DataContract(Namespace = "", Name = "Package")]
    internal class DataPackageBase
    {
        /// <summary>
        /// The message code identifying the package.
        /// </summary>
        [DataMember(IsRequired = true, Name = "CODE")]
        public string MessageCode { get; set; }

        /// <summary>
        /// Unique session ID obtained by handshake.
        /// </summary>
        [DataMember(EmitDefaultValue = false, IsRequired = false, Name = "SID")]
        public string SessionID { get; set; }

        /// <summary>
        /// A null payload is left out of the JSON because EmitDefaultValue is false, so a package
        /// without DATA1 reads back with Payload null.
        /// </summary>
        [DataMember(EmitDefaultValue = false, IsRequired = false, Name = "DATA1")]
        public EncryptedDataPackagePayload Payload { get; set; }

        public DataPackageBase()
        {

        }

        public string SerializeJSON()
        {
            using (var ms = new MemoryStream())
            {
                // Uses the runtime type as the root, so a derived package writes its own data
                // members as well.
                DataContractJsonSerializer ser = new DataContractJsonSerializer(this.GetType());
                ser.WriteObject(ms, this);
                // Rewinds after writing; without this, ReadToEnd would start at the end of the
                // stream and return an empty string.
                ms.Position = 0;
                using (var reader = new StreamReader(ms))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        public static DataPackageBase DeserializeJSON(string json)
        {
            using (var ms = new MemoryStream())
            {
                var dataBytes = Encoding.UTF8.GetBytes(json);
                ms.Write(dataBytes, 0, dataBytes.Length);
                ms.Position = 0;

                // Reads into DataPackageBase rather than any subclass, and the as cast yields null
                // instead of throwing if the result is not one.
                DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(DataPackageBase));
                return ser.ReadObject(ms) as DataPackageBase;
            }
        }
    }
}
