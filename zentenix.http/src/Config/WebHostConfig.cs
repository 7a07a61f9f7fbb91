/*
 * Web host settings loaded through a data contract, with defaults set by the parameterless
 * constructor. After deserialisation, ValidateValues replaces any missing or out-of-range value
 * with its default and sets ChangedAfterLoad. DataContractSerializer doesn't run constructors, so
 * members absent from the input arrive as zero, false or null, and that check fixes them.
 * HostAddressList and UsingWildcard are not data members.
 */
using zentenix.log;
using System;
using System.Collections.Generic;
using System.Net;
using System.Runtime.Serialization;

namespace zentenix.http.Config
{
    [DataContract(Name = "WebHost")]
    public class WebHostConfig
    {
        [DataMember]
        public string SessionCookieName { get; set; }

        [DataMember]
        public int SemaphoreTimeout { get; set; }

        [DataMember]
        public int ThreadLimit { get; set; }

        [DataMember]
        public int HTTPPort { get; set; }

        [DataMember]
        public int HTTPSPort { get; set; }

        [DataMember]
        public bool HTTPEnabled { get; set; }

        [DataMember]
        public bool HTTPSEnabled { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = true)]
        public string HostIPAddress { get; set; }

        /// <summary>
        /// Assigned only by the list constructor, and null when the object comes from the
        /// parameterless constructor or from deserialisation.
        /// </summary>
        public readonly List<string> HostAddressList;
        public bool UsingWildcard { get; set; }

        /// <summary>
        /// Becomes true once any value has been replaced, and nothing here resets it.
        /// </summary>
        public bool ChangedAfterLoad { get; private set; }

        public WebHostConfig()
        {
            SessionCookieName   = "sessionid";
            SemaphoreTimeout    = 30000;
            ThreadLimit         = 64;
            HTTPPort            = 80;
            HTTPSPort           = 443;
            HTTPEnabled         = true;
            HTTPSEnabled        = false;
            HostIPAddress       = null;
        }

        /// <summary>
        /// Doesn't chain to the parameterless constructor, so every setting starts at its type
        /// default until ValidateValues runs. That call then yields "sessionid", 30000, 64, 80 and
        /// 443, with HTTP enabled and HTTPS still off.
        /// </summary>
        public WebHostConfig(List<string> hostAddressList)
        {
            this.HostAddressList = hostAddressList;
        }

        public void ValidateValues()
        {
            if (string.IsNullOrWhiteSpace(SessionCookieName))
            {
                SessionCookieName   = "sessionid";
                ChangedAfterLoad    = true;
            }

            // E.g. a timeout of 500, or a missing one read as 0, becomes 30000.
            if (SemaphoreTimeout < 1000 || SemaphoreTimeout > 300000)
            {
                SemaphoreTimeout    = 30000;
                ChangedAfterLoad    = true;
            }

            if (ThreadLimit < 1 || ThreadLimit > 256)
            {
                ThreadLimit         = 64;
                ChangedAfterLoad    = true;
            }

            if (HTTPPort < 1 || HTTPPort > 65536)
            {
                HTTPPort            = 80;
                ChangedAfterLoad    = true;
            }

            if (HTTPSPort< 1 || HTTPSPort > 65536)
            {
                HTTPSPort           = 443;
                ChangedAfterLoad    = true;
            }

            // At least one protocol stays on: if both are off, HTTP is switched on.
            if (!HTTPEnabled && !HTTPSEnabled)
            {
                HTTPEnabled         = true;
                ChangedAfterLoad    = true;
            }

            // A blank address becomes null without setting ChangedAfterLoad. An unparsable one is
            // logged, cleared and flagged. A valid one is kept as written, not normalised.
            if (string.IsNullOrWhiteSpace(HostIPAddress))
                HostIPAddress = null;
            else
            {
                try
                {
                    IPAddress ipAddress;
                    if (IPAddress.TryParse(HostIPAddress, out ipAddress) == false)
                    {
                        Log.Write("Failed to parse Host IP Address from Web Host Config: {0}", LogCat.Attention, HostIPAddress);

                        HostIPAddress = null;
                        ChangedAfterLoad = true;
                    }
                    else
                    {
                        Log.Write("Host IP Address set to {0}.", LogCat.Operational, ipAddress.ToString());
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteException("Exception parsing Host IP Address from Web Host Config.", ex);

                    HostIPAddress = null;
                    ChangedAfterLoad = true;
                }
            }
        }

        /// <summary>
        /// Runs after DataContractSerializer fills the members, so every loaded config passes
        /// through ValidateValues.
        /// </summary>
        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            ValidateValues();
        }

        public void DumpToLog()
        {
            Log.Write("Web Host Configuration", LogCat.Operational);
            Log.Write("  SessionCookieName: {0}", LogCat.Operational, SessionCookieName);
            Log.Write("  SemaphoreTimeout: {0}", LogCat.Operational, SemaphoreTimeout);
            Log.Write("  ThreadLimit: {0}", LogCat.Operational, ThreadLimit);
            Log.Write("  HTTPPort: {0}", LogCat.Operational, HTTPPort);
            Log.Write("  HTTPSPort: {0}", LogCat.Operational, HTTPSPort);
            Log.Write("  HTTPEnabled: {0}", LogCat.Operational, HTTPEnabled);
            Log.Write("  HTTPSEnabled: {0}", LogCat.Operational, HTTPSEnabled);
            Log.Write("  HostIPAddress: {0}", LogCat.Operational, HostIPAddress);
            Log.Write("  UsingWildcard: {0}", LogCat.Operational, UsingWildcard);
        }
    }
}
