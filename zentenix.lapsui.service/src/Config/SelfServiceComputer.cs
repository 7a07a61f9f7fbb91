/*
 * Serializable entry for one computer that holds its name, the distinguished name of its container
 * and its GUID as text.
 */
using System.Runtime.Serialization;

namespace zentenix.lapsui.service.Config
{
    [DataContract(Name = "Computer")]
    internal class SelfServiceComputer
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string ContainerDistinguishedName { get; set; }

        [DataMember]
        public string GUID { get; set; }
    }
}
