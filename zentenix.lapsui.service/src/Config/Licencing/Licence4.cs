/*
 * Reads, checks and saves a version 4 licence held as JSON. ReadLicenceFileData turns a JSON
 * element into a new licence, and VerifyLicenceHash rebuilds the signed text from that licence's
 * fields and checks its hex signature. Save writes the licence back under the same property names,
 * so LicenceBase.Load can read it again.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using zentenix.lapsui.service.Config.Licencing.Converters;
using zentenix.log;
using zentenix.system.ExtensionMethods;
using zentenix.system.Security;

namespace zentenix.lapsui.service.Config.Licencing
{
    /// <summary>
    /// A version 4 licence as the licence server sends it and as it is saved in the
    /// configuration folder. Its signature covers every other field.
    /// </summary>
    public class Licence4 : LicenceBase
    {
        /// <summary>
        /// LicenceBase.Load looks for this name in the configuration directory, and Save writes to
        /// it.
        /// </summary>
        internal const string LICENCE_FILENAME = "licence.json";

        [Flags]
        public enum LICENCE_FLAGS
        {
            None = 0,
            ReadOnly = 1
        }

        [JsonPropertyName("created")]
        [JsonConverter(typeof(NullableDateTimeConverter))]
        public DateTime? Created { get; set; }

        [JsonPropertyName("next-validation")]
        [JsonConverter(typeof(NullableDateTimeConverter))]
        public DateTime? NextValidation { get; set; }

        [JsonPropertyName("expiry")]
        [JsonConverter(typeof(NullableDateTimeConverter))]
        public DateTime? Expiry { get; set; }

        [JsonPropertyName("server-time")]
        [JsonConverter(typeof(DateTimeConverter))]
        public DateTime ServerTime { get; set; }

        [JsonPropertyName("flags")]
        public LICENCE_FLAGS Flags { get; set; }

        [JsonPropertyName("signature")]
        public string Signature { get; set; }

        /// <summary>
        /// The result goes into the out parameter, not into this instance. It returns false when
        /// the JSON cannot be turned into a licence, and any exception is logged rather than
        /// thrown.
        /// </summary>
        public bool ReadLicenceFileData(JsonElement data, out Licence4 licence)
        {
            licence = null;
            try
            {
                licence = JsonSerializer.Deserialize<Licence4>(data.GetRawText());
            }
            catch (Exception ex)
            {
                Log.WriteException("[LV4] Exception reading licence data.", ex);
            }
            return licence != null;
        }

        public bool VerifyLicenceHash(Licence4 licence)
        {
            if (licence == null || string.IsNullOrWhiteSpace(licence.Signature))
            {
                return false;
            }

            // Fields are joined with no separators, nulls become empty strings and Flags becomes
            // its number. For example, with Created and Expiry null and Flags set to ReadOnly, the
            // text ends in the next-validation time, the server time and "1". Any change to this
            // order or format stops existing signatures from verifying.
            string data = licence.CustomerReference + licence.InstallKey +
                (licence.Created?.ToIsoUtcString() ?? "") + (licence.NextValidation?.ToIsoUtcString() ?? "") +
                (licence.Expiry?.ToIsoUtcString() ?? "") + licence.ServerTime.ToIsoUtcString() + ((int)licence.Flags).ToString();

            return DataCommunicationSecurity.VerifyHashSignature(data.GetHash(), licence.Signature.HexToBytes());
        }

        public bool Save(string directory)
        {
            try
            {
                File.WriteAllText(Path.Combine(directory, LICENCE_FILENAME), JsonSerializer.Serialize(this));
                return true;
            }
            catch (Exception ex)
            {
                Log.WriteException("[LV4] Exception saving licence file.", ex);
                return false;
            }
        }
    }
}
