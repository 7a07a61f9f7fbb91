/*
 * Common root of every message exchanged between endpoints. It acts as a JSON resource with CSRF
 * and login checks turned off and authorisation always granted. Messages are written and read with
 * a DataContractJsonSerializer rooted at this abstract type and given every concrete, non-obsolete
 * subclass in the executing assembly as known types. The JSON therefore carries a type hint, and
 * Deserialize returns the matching subclass for callers to test with is or as.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

using zentenix.http.DResource;
using zentenix.log;

namespace zentenix.lapsui.remote.common.DataTransfer
{
    [DataContract]
    public abstract class DataTransferBase : DynamicJSONResource
    {
        public DataTransferBase() : base() { }

        public override void Initialize()
        {
            RequiresCSRF = false;
            RequiresLoggedInUser = false;
            Result = false;
            Message = null;
        }

        public override bool Authorized()
        {
            return true;
        }

        public override void ProcessPreAuthInputs()
        {
            base.ProcessPreAuthInputs();
        }

        public override void ProcessPostAuthInputs()
        {
        }

        private static Type[] GetSubclasses()
        {
            // Found by reflection on each call. A message class is known only if it lives in this
            // assembly, is not abstract and has no Obsolete attribute; any other class cannot be
            // written or read.
            return System.Reflection.Assembly.GetExecutingAssembly().GetTypes().Where(type => type.IsSubclassOf(typeof(DataTransferBase)) && !type.IsAbstract && type.GetCustomAttribute(typeof(ObsoleteAttribute), false) == null).ToArray();
        }

        protected override string SerializeData()
        {
            try
            {
                using (MemoryStream memoryStream = new MemoryStream())
                {
                    // Serialise and Deserialize use the same root type and known types, so a type
                    // hint written here resolves when read back.
                    DataContractJsonSerializer jsonSerializer = new DataContractJsonSerializer(typeof(DataTransferBase), GetSubclasses());
                    jsonSerializer.WriteObject(memoryStream, this);

                    memoryStream.Position = 0;

                    using (StreamReader streamReader = new StreamReader(memoryStream, Encoding.UTF8))
                    {
                        return streamReader.ReadToEnd();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception serializing data.", ex);
                // Returns null instead of throwing, so the caller gets a null body.
                return null;
            }
        }

        public static DataTransferBase Deserialize(string data)
        {
            try
            {
                DataTransferBase resultObject = null;

                using (MemoryStream memoryStream = new MemoryStream(Encoding.UTF8.GetBytes(data)))
                {
                    resultObject = (DataTransferBase)new DataContractJsonSerializer(typeof(DataTransferBase), GetSubclasses()).ReadObject(memoryStream);
                }

                return resultObject;
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception reading serialized data.", ex);
                // Malformed JSON, an unknown type hint or a missing required member all end here
                // and give null.
                return null;
            }
        }
    }
}
