/*
 * Abstract, obsolete XML payload, serialized with DataContractSerializer and tagged with a
 * PayloadTypeValue. Serialize and Deserialize both pass every concrete subclass in this assembly
 * as a known type. This lets derived instances be written and read through the InnerPayload root.
 */
using zentenix.lapsui.configuration;
using zentenix.log;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace zentenix.lapsui.remote.client.InnerPayloads
{
    [DataContract(Namespace = "", Name = "Payload")]
    [Obsolete]
    public abstract class InnerPayload
    {
        #region properties
        [DataMember(EmitDefaultValue = true, IsRequired = true, Name = "Type")]
        public PayloadTypeValue PayloadType { get; set; }
        #endregion

        private static IEnumerable<Type> getKnownTypes()
        {
            // Found by reflection on each call, so a subclass defined in another assembly is not
            // among the known types.
            return Assembly.GetExecutingAssembly().GetTypes().Where(type => type.IsSubclassOf(typeof(InnerPayload)) && !type.IsAbstract).ToArray();
        }

        public string Serialize()
        {
            using (var ms = new MemoryStream())
            {
                var ser = new DataContractSerializer(typeof(InnerPayload), getKnownTypes());
                ser.WriteObject(ms, this);
                ms.Position = 0;

                using (var reader = new StreamReader(ms))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        public static InnerPayload Deserialize(string serializedData)
        {
            using (var ms = new MemoryStream())
            {
                // Encodes the text as UTF-8 to match the encoding the serializer's stream writer
                // uses by default.
                var dataBytes = Encoding.UTF8.GetBytes(serializedData);
                ms.Write(dataBytes, 0, dataBytes.Length);
                ms.Position = 0;

                var ser = new DataContractSerializer(typeof(InnerPayload), getKnownTypes());
                return ser.ReadObject(ms) as InnerPayload;
            }
        }
    }
}
