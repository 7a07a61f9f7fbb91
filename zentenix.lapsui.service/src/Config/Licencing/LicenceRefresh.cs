/*
 * Fetches a fresh licence from the licensing server and accepts it only after several checks on
 * the response. RefreshLicence posts a JSON body to the endpoint for the customer reference,
 * authenticated with the install key. The body holds a new request ID, the current UTC time, this
 * machine's UUID and the creation time of the current licence. The response must carry a
 * signature, echo the request ID and, if it has a timestamp, be within 60 seconds of the local
 * clock. Its signature, made over the success flag, the raw payload, the request ID and API_NONCE,
 * must verify before the payload is parsed, hash-checked, saved and cached. The machine UUID is
 * kept in protected form in machine.uuid in the configuration directory.
 */
using System.Text.Json;
using zentenix.log;
using zentenix.lapsui.configuration;
using zentenix.system.Network;
using zentenix.system.Security;
using zentenix.system.ExtensionMethods;
using System;
using System.IO;
using zentenix.system;

namespace zentenix.lapsui.service.Config.Licencing
{
    class LicenceRefresh
    {

        /// <summary>
        /// The customer reference and a trailing slash are appended to this base to form the
        /// request URL.
        /// </summary>
        private const string LICENCE_KEY_ENDPOINT = "https://licensing.example/api/validate-licence/";
        /// <summary>
        /// Appended last to the text whose hash VerifyMessageHash checks, so any change to it
        /// changes the hash for every response.
        /// </summary>
        private const string API_NONCE = "API_NONCE_PLACEHOLDER";
        private const int API_VERSION = 1;

        /// <summary>
        /// The number of seconds we consider the response to be in time.
        /// </summary>
        private const int RESPONSE_MAX_AGE_SECONDS = 60;

        /// <summary>
        /// Generate and store a new Machine UUID.
        /// </summary>
        /// <param name="uuidFile">The path to the uuid file.</param>
        /// <returns>The UUID.</returns>
        private string generateNewMachineUuid(string uuidFile)
        {
            // The UUID is random salt from Encryption.GenerateSalt, as Base64. Only the protected
            // form is written, replacing any earlier file. A write failure throws to the caller,
            // and inside RefreshLicence that ends in the outer catch with false.
            string newUuid = Encryption.BytesToBase64String(Encryption.GenerateSalt(128));
            string encryptedUuid = Encryption.Protect(newUuid, System.Security.Cryptography.DataProtectionScope.LocalMachine);
            File.WriteAllText(uuidFile, encryptedUuid);
            return newUuid;
        }

        /// <summary>
        /// Get (or generate) the Machine UUID.
        /// </summary>
        /// <returns>String</returns>
        private string getMachineUUID()
        {
            string UUIDFile = Path.Combine(
                    Common.GetConfigurationDirectory(), "machine.uuid"
            );
            // A missing file, a blank file or content that cannot be unprotected each produce a
            // new UUID and overwrite the file, so the next request reports a different uuid to the
            // server.
            if (File.Exists(UUIDFile))
            {
                string UUID = File.ReadAllText(UUIDFile).Trim();
                if (string.IsNullOrWhiteSpace(UUID))
                {
                    return generateNewMachineUuid(UUIDFile);
                }
                else
                {
                    try
                    {
                        return Encryption.UnProtect(UUID, System.Security.Cryptography.DataProtectionScope.LocalMachine);
                    }
                    catch
                    {
                        return generateNewMachineUuid(UUIDFile);
                    }
                }
            }
            else
            {
                return generateNewMachineUuid(UUIDFile);
            }
        }

        private string GetStandardPostDataJson(string requestId, DateTime? currentLicCreated)
        {
            string ts = DateTime.UtcNow.ToIsoUtcString();
            string machineUUID = this.getMachineUUID();
            // Doubled braces are literal braces for string.Format. The values go in as raw text,
            // without JSON escaping; they are a GUID, ISO timestamps and a Base64 string, none of
            // which contain quotes or backslashes. current-created is an empty string when no
            // current licence date is given.
            string json = @"{{""version"": {0}, ""id"": ""{1}"", ""timestamp"": ""{2}"", ""uuid"": ""{3}"", ""current-created"": ""{4}""}}";

            json = string.Format(json, API_VERSION, requestId, ts, machineUUID, currentLicCreated != null ? ((DateTime)currentLicCreated).ToIsoUtcString() : string.Empty);

            return json;
        }

        /// <summary>
        /// Returns false when any check fails or any exception is thrown; the failure reason goes
        /// to the log, not to the caller.
        /// </summary>
        public bool RefreshLicence(string crn, string installKey, DateTime? currentLicCreated = null)
        {
            string configDir = Common.GetConfigurationDirectory();
            Licence4 licence = new Licence4();
            licence.InstallKey = installKey;
            licence.CustomerReference = crn;

            try
            {
                Log.Write("[LV4] Refreshing licence information.", LogCat.DEBUG);
                // A fresh GUID for each call ties the response to this request: it must come back
                // in request_id and it is part of the signed text.
                string requestId = Guid.NewGuid().ToString();
                string postDataJson = GetStandardPostDataJson(requestId, currentLicCreated);
              
                var jsonResponseRaw = WebHandler.GetJson(
                    LICENCE_KEY_ENDPOINT + licence.CustomerReference + "/",
                    licence.InstallKey,
                    postDataJson
                );
                // A null result or an empty one is treated as no response at all.
                if (jsonResponseRaw == null || !jsonResponseRaw.HasValue)
                {
                    Log.Write("[LV4] No valid response from API server. Refresh process failed.", LogCat.WARNING);
                    return false;
                }

                bool success = false;
                string message = "No further information provided.";
                string signature = null;
                JsonElement? payload = null;

                // A missing success flag stays false, but the signature is still checked before a
                // failure is reported.
                if (jsonResponseRaw.Value.TryGetProperty("success", out var jsonSuccess))
                { 
                    success = jsonSuccess.GetBoolean();
                }

                if (jsonResponseRaw.Value.TryGetProperty("message", out var jsonMessage))
                {
                    string msg = jsonMessage.GetString();
                    if(!string.IsNullOrWhiteSpace(msg))
                    {
                        message = msg;
                    }
                }

                if (jsonResponseRaw.Value.TryGetProperty("msg_sig", out var jsonMsgSig))
                {
                    signature = jsonMsgSig.GetString();
                }

                // No signature means nothing in the response can be trusted, so the process stops
                // before any other field is used; the unsigned message appears only in the log.
                if(string.IsNullOrWhiteSpace(signature))
                {
                    Log.Write($"[LV4] Failed to authenticate licence: the response had no signature ({message}).", LogCat.ERROR);
                    return false;
                }

                if (jsonResponseRaw.Value.TryGetProperty("request_id", out var jsonRequestId))
                {
                    string rid = jsonRequestId.GetString();
                    // The comparison ignores case, so an echoed GUID in upper case still matches.
                    if (!string.IsNullOrWhiteSpace(rid) && rid.Equals(requestId, StringComparison.InvariantCultureIgnoreCase))
                    {
                        // all goes
                    }
                    else
                    {
                        Log.Write($"[LV4] Failed to authenticate licence: the response ID did not match the request ({message}).", LogCat.ERROR);
                        return false;
                    }
                }
                else
                {
                    Log.Write($"[LV4] Failed to authenticate licence: the response ID not found ({message}).", LogCat.ERROR);
                    return false;
                }

                // If the timestamp property is absent, this freshness check is skipped; if
                // present, it must be non-blank and parse as ISO UTC, otherwise the response is
                // rejected.
                if (jsonResponseRaw.Value.TryGetProperty("timestamp", out var jsonTimeStamp))
                {
                    string ts = jsonTimeStamp.GetString();
                    if (string.IsNullOrWhiteSpace(ts))
                    {
                        Log.Write($"[LV4] Failed to authenticate licence: the response timestamp could not be read ({message}).", LogCat.ERROR);
                        return false;
                    }
                    else
                    {
                        if (!DateTimeExtensions.TryParseIsoUtc(ts, out DateTime tsDate))
                        {
                            Log.Write($"[LV4] Failed to authenticate licence: the response timestamp could not be parsed: {ts} ({message}).", LogCat.ERROR);
                            return false;
                        }
                        else
                        {
                            DateTime serverTime = DateTime.UtcNow;
                            TimeSpan responseTime = tsDate - serverTime;
                            // The check works in both directions because of Math.Abs. For example,
                            // a timestamp 75 seconds behind the local clock gives |-75| = 75 > 60
                            // and is rejected, while one 30 seconds ahead passes.
                            if ((int)Math.Abs(responseTime.TotalSeconds) > RESPONSE_MAX_AGE_SECONDS)
                            {
                                Log.Write($"[LV4] Failed to authenticate licence: the response was not received in time (timeout) ({message}).", LogCat.ERROR);
                                return false;
                            }
                        }
                    }
                }

                string data = "";
                if (jsonResponseRaw.Value.TryGetProperty("payload", out var jsonPayload))
                {
                    payload = jsonPayload;
                    // GetRawText returns the payload exactly as the server sent it, so the hash
                    // covers the same text the server signed; with no payload, the signed text is
                    // just the flag, the request ID and the nonce.
                    data = payload.Value.GetRawText();
                }

                // The signature is verified before the success flag is acted on, so a forged
                // "false" is also treated as unauthenticated.
                if(!VerifyMessageHash(success, data, signature, requestId))
                {
                    Log.Write("[LV4] Failed to authenticate licence: the response message's signature was invalid.", LogCat.ERROR);
                    return false;
                }

                if (success == false)
                {
                    Log.Write($"[LV4] Failed to authenticate licence: server reported failure ({message})", LogCat.ERROR);
                    return false;
                }

                if (payload != null)
                {
                    Licence4 serverLicence = new Licence4();

                    // The out parameter replaces the Licence4 created just above; the licence read
                    // from the payload is checked and saved.
                    if (licence.ReadLicenceFileData(payload.Value, out serverLicence))
                    {
                        if (!serverLicence.VerifyLicenceHash(serverLicence))
                        {
                            Log.Write($"[LV4] Failed to authenticate licence: response did not contain a valid signature ({message}).", LogCat.ERROR);
                            return false;
                        }

                        // The check is one-sided: a ServerTime more than 28 hours older than the
                        // local UTC time is rejected. For example, a ServerTime 30 hours behind
                        // fails, while one ahead of the local clock gives a negative difference
                        // and passes.
                        if(DateTime.UtcNow - serverLicence.ServerTime > TimeSpan.FromHours(28))
                        {
                            Log.Write("[LV4] Warning: host time differs from local time by more than 28 hours. This may indicate that the local server time may be inaccurate. The licence cannot be validated.", LogCat.WARNING);
                            return false;
                        }

                        if (serverLicence.Save(configDir))
                        {
                            Log.Write("[LV4] Licence from server authenticated and implemented.", LogCat.INFORMATION);
                            // The licence is cached only after it has been saved, so the cache
                            // never holds a licence that failed to reach disk.
                            LicenceBase.CacheLicence(serverLicence);
                            return true;
                        }
                        else
                        {
                            Log.Write("[LV4] Authenticated licence from server, but failed to save it.", LogCat.WARNING);
                            return false;
                        }
                    }
                }
                else
                {
                    Log.Write($"[LV4] Failed to authenticate licence: no data returned from the server ({message}).", LogCat.ERROR);
                    return false;
                }

                return true;
            }
            catch (Exception e)
            {
                Log.WriteException("[LV4] Exception validating licence.", e);
                return false;
            }
        }

        /// <summary>
        /// Rebuilds the signed text as "1" or "0", then the raw payload JSON, the request ID and
        /// API_NONCE, hashes it with GetHash and checks it against the hex-decoded signature. For
        /// example, success true with payload {"a":1} and request ID abc hashes "1{"a":1}abc"
        /// followed by the nonce.
        /// </summary>
        private bool VerifyMessageHash(bool success, string jsonData, string signature, string requestId)
        {
            byte[] bytes = ((success ? "1" : "0") + jsonData + requestId + API_NONCE).GetHash();
            byte[] sigBytes = signature.HexToBytes();
            if (DataCommunicationSecurity.VerifyHashSignature(bytes, sigBytes))
            {
                return true;
            }
            return false;
        }

    }
}
