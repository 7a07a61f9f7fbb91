/*
 * Applies host and web-server settings posted in a JSON request, guarded by the same SettingsHost
 * flag check as the other config resources. LoadData reads every field, normalises out-of-range or
 * empty values, and compares each with the current configuration. It writes and logs only the
 * values that differ. If anything changed, it records a history entry and reports saved. A restart
 * can be requested whether or not anything changed.
 */
using System;
using System.Text;
using zentenix.log;
using System.ServiceProcess;
using System.Threading;
using System.Runtime.Serialization;
using zentenix.system;
using zentenix.resourcemanager;
using zentenix.http;

using dbhistory = zentenix.lapsui.db.LAPSDB.History;
using WebHost = zentenix.lapsui.configuration.WebHost;

using zentenix.lapsui.configuration;

namespace zentenix.lapsui.service.JSON.Config
{
    [DResourceAttr("save-host-config.json")]
    [DataContract()]
    class HostSettingsSave : DynamicJSONResourceEx
    {
        public override bool Authorized()
        {
            if (!base.Authorized())
                return false;

            if ((UserObject.Settings & LAPSDB.ActiveDirectory.User.UserSetting.SettingsHost) != LAPSDB.ActiveDirectory.User.UserSetting.SettingsHost)
                return false;

            return true;
        }

        protected override void LoadData()
        {
            Result = false;

            // A flag is true only when the posted value is exactly 1; any other number gives
            // false.
            bool EnforceWIA = Builder.RequestData.GetInt32("ss-wia", 0) == 1;
            // Each GetInt32 call is given a second value, here 30 minutes, that stands in when the
            // field is not supplied.
            int SessionTimeout = Builder.RequestData.GetInt32("ss-sessiontimeout", 30);

            bool HTTP = (Builder.RequestData.GetInt32("wh-http", 0) == 1);
            bool HTTPS = (Builder.RequestData.GetInt32("wh-https", 0) == 1);
            string IPAddress = Builder.RequestData.GetString("wh-ipaddress", ExtensionMethods.FilterType.IPAddress);
            int HTTPPort = Builder.RequestData.GetInt32("wh-http-port", 80);
            int HTTPSPort = Builder.RequestData.GetInt32("wh-https-port", 443);
            int WhThreadLimit = Builder.RequestData.GetInt32("wh-threads", 64);
            int WhAjaxTimeout = Builder.RequestData.GetInt32("wh-ajaxtimeout", 120000);

            bool WhRestart = (Builder.RequestData.GetInt32("wh-restart", 0) == 1);

            // A blank address or the literal "all" is stored as null instead of as a specific IP.
            if (String.IsNullOrWhiteSpace(IPAddress) || IPAddress == "all")
                IPAddress = null;

            // At least one protocol stays enabled: if both are off, HTTP is switched on.
            if (HTTP == false && HTTPS == false)
                HTTP = true;

            // Valid range is 0 to 1440 minutes (one day); for example, 2000 falls back to 30.
            if (SessionTimeout < 0 || SessionTimeout > 1440)
                SessionTimeout = 30;

            // SaveChanged records whether any setting differed. It selects between the
            // history-and-message path and the no-change path.
            bool SaveChanged = false;

            if (Security.EnforceWIA != EnforceWIA)
            {
                Security.EnforceWIA = EnforceWIA;
                SaveChanged = true;
                Log.Write("Enforce WIA changed to {0}", LogCat.Log, EnforceWIA);
            }

            if (WebHost.SessionTimeoutMins != SessionTimeout)
            {
                WebHost.SessionTimeoutMins = SessionTimeout;
                // The new timeout is also pushed to the running http WebHost. The range check
                // above keeps it non-negative for the uint cast.
                zentenix.http.WebHost.SessionTimeoutMinutes = (uint)WebHost.SessionTimeoutMins;
                SaveChanged = true;
                Log.Write("Session Timeout changed to {0} mins.", LogCat.Log, WebHost.SessionTimeoutMins);
            }

            if (WebHost.HTTPEnabled != HTTP)
            {
                WebHost.HTTPEnabled = HTTP;
                SaveChanged = true;
                Log.Write("HTTP status changed to {0}", LogCat.Log, HTTP);
            }

            if (WebHost.HTTPSEnabled != HTTPS)
            {
                WebHost.HTTPSEnabled = HTTPS;
                SaveChanged = true;
                Log.Write("HTTPS status changed to {0}", LogCat.Log, HTTPS);
            }

            // Compared as strings, so a null address matching a stored null counts as unchanged.
            if (WebHost.HostIPAddress != IPAddress)
            {
                WebHost.HostIPAddress = IPAddress;
                SaveChanged = true;
                Log.Write("IP Address changed to {0}", LogCat.Log, IPAddress);
            }

            if (WebHost.HTTPPort != HTTPPort)
            {
                WebHost.HTTPPort = HTTPPort;
                SaveChanged = true;
                Log.Write("HTTP Port changed to {0}", LogCat.Log, HTTPPort);
            }

            if (WebHost.HTTPSPort != HTTPSPort)
            {
                WebHost.HTTPSPort = HTTPSPort;
                SaveChanged = true;
                Log.Write("HTTPS Port changed to {0}", LogCat.Log, HTTPSPort);
            }

            if (WebHost.ThreadLimit != WhThreadLimit)
            {
                WebHost.ThreadLimit = WhThreadLimit;
                SaveChanged = true;
                Log.Write("Thread Limit changed to {0}", LogCat.Log, WhThreadLimit);
            }

            if (WebHost.AjaxTimeoutInMs != WhAjaxTimeout)
            {
                WebHost.AjaxTimeoutInMs = WhAjaxTimeout;
                SaveChanged = true;
                Log.Write("Ajax Timeout changed to {0}ms", LogCat.Log, WhAjaxTimeout);
            }

            if (SaveChanged)
            {
                // The try covers the history write and the restart request; any exception there
                // turns the response into the Failed message with Result false.
                try
                {
                    Log.Write("Saved changes to Site Settings.", LogCat.Log);
                    dbhistory.HistoryLog.ModifyConfig(Builder.Session.UserID, Builder.GetLanguageString("historyLog_Event_Config_SavedHostConfig", true));

                    if (WhRestart)
                    {
                        Message = Builder.GetLanguageString("settings_Host_JSON_SavedWithRestart");
                        // Message is set before the restart is started.
                        Management.ManagementWorker.InitiateImmediateRestart();
                    }
                    else
                    {
                        Message = Builder.GetLanguageString("settings_Host_JSON_SavedWithoutRestart");
                    }

                    Result = true;
                }
                catch (Exception ex)
                {
                    Log.WriteException("Error saving Site Settings.", ex);
                    Result = false;
                    Message = Builder.GetLanguageString("settings_Host_JSON_Failed");
                }
            }
            else
            {
                // An unchanged save still reports success. Without a restart request, this branch
                // sets no Message.
                Result = true;

                if (WhRestart)
                {
                    Message = Builder.GetLanguageString("settings_Host_JSON_SavedWithRestart");
                    Management.ManagementWorker.InitiateImmediateRestart();
                }
            }
        }
    }
}
