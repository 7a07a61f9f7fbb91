/*
 * Registration token handed to a new client: host public key, host URI and one-time password,
 * serialised and encrypted with a password into one byte array.
 * MessageChainHandler.InitialiseNewClient reads it back with Deserialize and the same password.
 */
using System.Runtime.Serialization;

using zentenix.system.ExtensionMethods;

namespace zentenix.lapsui.remote.common
{
    [DataContract(Name = "CRTOKEN", Namespace = "http://overlaps/v1/ClientRegistrationSpecification")]
    public class RegistrationInformation
    {
        [DataMember(Name = "HPUB")]
        public string HostPublicKey { get; set; }

        [DataMember(Name = "URL")]
        public string HostURI { get; set; }

        [DataMember(Name = "OTP")]
        public byte[] OneTimePassword { get; set; }

        public byte[] Serialize(string password)
        {
            return Serialization.SerializeAndEncrypt(this, password);
        }

        public static RegistrationInformation Deserialize(byte[] data, string password)
        {
            return Serialization.DecryptAndDeserialize<RegistrationInformation>(data, password);
        }
    }
}
