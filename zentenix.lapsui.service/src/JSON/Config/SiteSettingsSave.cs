/*
 * Handles the save request for the site settings page. A caller needs the EditSettings user flag.
 * LoadData then runs seven processInp methods, each reading its group of posted form fields and
 * comparing every value with the current setting in configuration classes reached by type name.
 * Each method assigns and logs only the values that differ and returns whether it changed
 * anything. The combined result picks the reply message and a history entry. An optional ss-rescan
 * field then queues an Active Directory structure refresh, through either the legacy worker or the
 * on-demand task manager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using zentenix.activedirectory;
using zentenix.http;
using zentenix.lapsui.configuration;
using zentenix.lapsui.db.LAPSDB;
using zentenix.lapsui.db.LAPSDB.ActiveDirectory;
using zentenix.lapsui.db.LAPSDB.History;
using zentenix.lapsui.service.Management;
using zentenix.lapsui.service.Management.ComputerManagement;
using zentenix.lapsui.service.Management.Workers;
using zentenix.log;
using zentenix.resourcemanager;
using zentenix.system;
using zentenix.system.Windows;

namespace zentenix.lapsui.service.JSON.Config
{
    /// <summary>
    /// Class SiteSettingsSave. Implements the <see cref="DynamicJSONResourceEx" />
    /// </summary>
    /// <seealso cref="DynamicJSONResourceEx" />
    [DResourceAttr("save-site-config.json", 2, 1)]
    [DataContract]
    internal class SiteSettingsSave : DynamicJSONResourceEx
    {
        /// <summary>
        /// Checks any criteria required for access to this resource. Derived classes
        /// should override this method and add any checks required access to the resource
        /// is to be granted.
        /// </summary>
        /// <returns><b>true</b> if access is authorized, <b>false</b> if not</returns>
        public override bool Authorized()
        {
            // The base checks run first. After that, every bit of EditSettings must be set in the
            // user's Settings flags, so a user without that permission is refused even when the
            // base class would grant access.
            if (!base.Authorized()) return false;
            if ((UserObject.Settings & User.UserSetting.EditSettings) != User.UserSetting.EditSettings) return false;

            return true;
        }

        /// <summary>
        /// Loads the data to be returned. Derived classes should override this
        /// method and load the resource data required.
        /// </summary>
        protected override void LoadData()
        {
            // Result starts as false, so the request only reads as successful once one of the
            // branches below sets it.
            base.Result = false;

            bool changesMade = false;
            // The sections are combined with |= rather than ||, so every processInp method runs
            // and applies its own changes even after an earlier one has reported a change. With ||
            // the later sections would be skipped as soon as one returned true.
            changesMade |= this.processInpSecurity();
            changesMade |= this.processInpPassReset();
            changesMade |= this.processInpLogging();
            changesMade |= this.processInpActiveDir();
            changesMade |= this.processInpCustomisation();
            changesMade |= this.processInpLAPSUser();
            changesMade |= this.processInpManagement();

            // This flag only chooses the reply text and the history entry. The settings were
            // already assigned inside the processInp methods above.
            if (changesMade)
            {
                // The try covers the log write and the history record. If either throws, the reply
                // reports failure, but nothing here undoes the assignments the processInp methods
                // already made.
                try
                {
                    Log.Write("Saved changes to Site Settings.", LogCat.Message);
                    HistoryLog.ModifyConfig(Builder.Session.UserID, Builder.GetLanguageString("historyLog_Event_Config_SavedSiteConfig", true));
                    this.Result = true;
                    this.Message = this.Builder.GetLanguageString("settings_Site_JSON_Success", false);
                }
                catch (Exception ex)
                {
                    Log.WriteException("Error saving Site Settings.", ex);
                    this.Result = false;
                    this.Message = this.Builder.GetLanguageString("settings_Site_JSON_Failed", false);
                }
            }
            else
            {
                // Saving with nothing changed still counts as a success, with its own message.
                this.Result = true;
                this.Message = this.Builder.GetLanguageString("settings_Site_JSON_NoChange", false);
            }

            // A rescan is queued only when Result is true, the ss-rescan key exists and its posted
            // value is 1. ContainsKey keeps an absent field from being read at all.
            if (this.Result && base.Builder.RequestData.ContainsKey("ss-rescan") && base.Builder.RequestData.GetInt16("ss-rescan", 0, Request.PostDataType.PostData) == 1)
            {
                // The global worker switch picks the path. The legacy manager gets a container
                // refresh trigger. Otherwise a new ActiveDirectoryStructureUpdate task is marked
                // with ForceRun before it is handed to the on-demand manager.
                if (lapsui.configuration.Worker.EnableLegacyWorkerSystem)
                {
                    lapsui.service.Management.ManagementWorker.TriggerADContainerRefresh();
                }
                else
                {
                    ActiveDirectoryStructureUpdate task = new ActiveDirectoryStructureUpdate();
                    task.ForceRun();
                    lapsui.service.Management.OnDemandWorkerManager.AddOnDemandTask(task);
                }

                // The refresh gets its own history entry, so a save that also changed settings
                // records two entries.
                HistoryLog.ModifyConfig(Builder.Session.UserID, Builder.GetLanguageString("historyLog_Event_Config_ActiveDirRefresh", true));

                // The reply message is replaced with one that mentions the refresh, chosen by
                // whether any setting changed.
                if (!changesMade)
                {
                    this.Result = true;
                    this.Message = this.Builder.GetLanguageString("settings_Site_JSON_WithADRefresh_NoChange", false);
                }
                else
                {
                    if (this.Result)
                    {
                        this.Message = this.Builder.GetLanguageString("settings_Site_JSON_WithADRefresh_Success", false);
                    }
                    else
                    {
                        this.Message = this.Builder.GetLanguageString("settings_Site_JSON_WithADRefresh_Failed", false);
                    }
                }
            }
        }
        #region PROCESSING
        /// <summary>
        /// Reads the security, authorisation request, two factor, login screen and self-service
        /// cleanup fields, and applies each one that differs from its stored value. Returns true if
        /// any did. Integer checkboxes count as on only when they equal 1.
        /// </summary>
        private bool processInpSecurity()
        {
            bool saveChanges = false;
            // With a default of 0, an absent checkbox turns the setting off rather than leaving it
            // as it was.
            bool hideBreadcrumbsOnPermissionDenied = Builder.RequestData.GetInt32("ss-hidebread", 0, Request.PostDataType.PostData) == 1;
            if (configuration.Security.HideBreadcrumbsOnPermissionDenied != hideBreadcrumbsOnPermissionDenied)
            {
                configuration.Security.HideBreadcrumbsOnPermissionDenied = hideBreadcrumbsOnPermissionDenied;
                saveChanges = true;
                Log.Write("Hide breadcrumbs on permission denied changed to {0}", LogCat.Debug, hideBreadcrumbsOnPermissionDenied);
            }

            bool viewHistoryRequiredForNotifications = Builder.RequestData.GetInt32("ss-notreqhist", 0, Request.PostDataType.PostData) == 1;
            if (configuration.Security.ViewHistoryRequiredForNotifications != viewHistoryRequiredForNotifications)
            {
                configuration.Security.ViewHistoryRequiredForNotifications = viewHistoryRequiredForNotifications;
                saveChanges = true;
                Log.Write("Notifications require View History permission changed to {0}", LogCat.Debug, viewHistoryRequiredForNotifications);
            }

            int authReqExpirationMins = Builder.RequestData.GetInt32("ss-authexp", 0, Request.PostDataType.PostData);
            // Negative minutes are clamped, so -5 is stored as 0.
            if (authReqExpirationMins < 0) authReqExpirationMins = 0;
            if (configuration.Security.RequestAuthorisationExpiresAfterMins != authReqExpirationMins)
            {
                configuration.Security.RequestAuthorisationExpiresAfterMins = authReqExpirationMins;
                saveChanges = true;
                Log.Write("Auth Request Expiry changed to {0} mins", LogCat.Debug, authReqExpirationMins);
            }
            
            int authReqMaxAge = Builder.RequestData.GetInt32("ss-authmaxage", 0, Request.PostDataType.PostData);
            // Only negative values become 1440 minutes. A missing field yields the default 0, and
            // 0 is stored as is.
            if (authReqMaxAge < 0) authReqMaxAge = 1440; // default to 1 day
            if (configuration.Security.AuthorisationRequestMaxAgeMins != authReqMaxAge)
            {
                configuration.Security.AuthorisationRequestMaxAgeMins = authReqMaxAge;
                saveChanges = true;
                Log.Write("Auth Request Max Age changed to {0} mins", LogCat.Debug, authReqMaxAge);
            }

            string copyAuthReqToAddress = Builder.RequestData.GetString("ss-copyauthemail", null, Request.PostDataType.PostData, ExtensionMethods.FilterType.SanitizeEmail, ExtensionMethods.FilterFlags.None);
            // The compare ignores case, so a change only in letter case is not saved. A null input
            // against a null stored address counts as equal. A null input against a stored address
            // replaces it with null.
            if (string.Compare(copyAuthReqToAddress, configuration.Security.SendACopyOfAuthRequestToAddress, true) != 0)
            {
                configuration.Security.SendACopyOfAuthRequestToAddress = copyAuthReqToAddress;
                saveChanges = true;
                Log.Write("Auth Request Copy Email Address changed to {0}.", LogCat.Debug, copyAuthReqToAddress);
            }

            // This field is read as a 16-bit integer, and any value other than 1 means off.
            bool preventEmailToAuthorisors = Builder.RequestData.GetInt16("ss-auth-premail", 0, Request.PostDataType.PostData) == 1;
            if (preventEmailToAuthorisors != configuration.Security.PreventEmailsToAuthorisors)
            {
                configuration.Security.PreventEmailsToAuthorisors = preventEmailToAuthorisors;
                saveChanges = true;
                Log.Write("Preventing Authorisation Request emails changed to {0}.", LogCat.Debug, preventEmailToAuthorisors);
            }

            // This setting lives in UserSettings, not configuration.Security, and a missing field
            // reads as false.
            bool preventSelfAuth = Builder.RequestData.GetBoolean("ss-auth-noself", false, Request.PostDataType.PostData);
            if (preventSelfAuth != UserSettings.PreventSelfAuthorising)
            {
                UserSettings.PreventSelfAuthorising = preventSelfAuth;
                saveChanges = true;
                Log.Write("Preventing Self-Authorisation of Authorisation Requests changed to {0}.", LogCat.Debug, preventSelfAuth);
            }

            // A missing field falls back to VanillaHTML, so omitting it switches any other stored
            // format back to that one.
            Security.AuthorisationEmailFormatType authReqEmailFormat = Builder.RequestData.GetEnumFromInt<Security.AuthorisationEmailFormatType>("ss-auth-email-format", Security.AuthorisationEmailFormatType.VanillaHTML, Request.PostDataType.PostData);
            if (authReqEmailFormat != Security.AuthorisationEmailFormat)
            {
                Security.AuthorisationEmailFormat = authReqEmailFormat;
                saveChanges = true;
                Log.Write("Authorisation Request Email Format changed to {0}.", LogCat.Debug, authReqEmailFormat);
            }

            // The default is the current value, so a missing field changes nothing. Values outside
            // 0 to 1000 inclusive are ignored rather than clamped; for example, 1500 leaves the
            // stored count as is.
            int authReqMinChars = Builder.RequestData.GetInt32("ss-auth-min-chars", Security.AuthorisationRequestMinChars, Request.PostDataType.PostData);
            if (authReqMinChars >= 0 && authReqMinChars <= 1000 && authReqMinChars != Security.AuthorisationRequestMinChars)
            {
                Security.AuthorisationRequestMinChars = authReqMinChars;
                saveChanges = true;
                Log.Write("Authorisation Request Minimum Characters changed to {0}.", LogCat.Debug, authReqMinChars);
            }

            string tfaGoogleIdentifier = Builder.RequestData.GetString("ss-tfa-ident", null, Request.PostDataType.PostData, ExtensionMethods.FilterType.StripTags, ExtensionMethods.FilterFlags.Hyphen | ExtensionMethods.FilterFlags.Period | ExtensionMethods.FilterFlags.Underscore);
            // A blank identifier is skipped, so this setting cannot be cleared here. The
            // comparison runs before truncation, so an input longer than 100 characters counts as
            // a change and is cut to its first 100.
            if (!string.IsNullOrWhiteSpace(tfaGoogleIdentifier) && Security.GoogleAuthenticationIdentifier != tfaGoogleIdentifier)
            {
                if (tfaGoogleIdentifier.Length > 100) tfaGoogleIdentifier = tfaGoogleIdentifier.Substring(0, 100);
                Security.GoogleAuthenticationIdentifier = tfaGoogleIdentifier;
                saveChanges = true;
                Log.Write("Two Factor Authentication Identifier changed to \"{0}\".", LogCat.Debug, tfaGoogleIdentifier);
            }

            bool tfaEnforce = Builder.RequestData.GetInt16("ss-tfa-enforce", 0, Request.PostDataType.PostData) == 1;
            if (tfaEnforce != Security.EnforceTwoFactorAuthentication)
            {
                Security.EnforceTwoFactorAuthentication = tfaEnforce;
                saveChanges = true;
                Log.Write("Enforce Two Factor Authentication changed to \"{0}\".", LogCat.Debug, tfaEnforce);
            }

            // Defaults to 30 days. Only 0 to 365 inclusive is accepted, so 400 is ignored and the
            // stored age is kept.
            int tfaDeviceCacheMaxAgeDays = Builder.RequestData.GetInt32("ss-tfa-maxcacheage", 30, Request.PostDataType.PostData, true);
            if (tfaDeviceCacheMaxAgeDays >= 0 && tfaDeviceCacheMaxAgeDays <= 365 && tfaDeviceCacheMaxAgeDays != Security.MaxTwoFactorAuthenticationCacheDays)
            {
                Security.MaxTwoFactorAuthenticationCacheDays = tfaDeviceCacheMaxAgeDays;
                saveChanges = true;
                Log.Write("Two Factor Authentication Maximum Device Cache Age changed to \"{0}\" days.", LogCat.Debug, tfaDeviceCacheMaxAgeDays);
            }

            int networkDelay = Builder.RequestData.GetInt32("ss-tfa-networkdelay", 0, Request.PostDataType.PostData, true);
            // Only the previous-window value is compared, but a change writes the same number to
            // both the previous and the future window.
            if (networkDelay != Security.TwoFactorNetworkDelayPrevious)
            {
                Security.TwoFactorNetworkDelayPrevious = networkDelay;
                Security.TwoFactorNetworkDelayFuture = networkDelay;
                saveChanges = true;
                Log.Write("Two Factor Authentication Network Delay changed to {0}.", LogCat.Debug, networkDelay);
            }

            // Each authenticator app is toggled through processAuthenticatorDisplay. The results
            // are combined with |=, so all four apps are evaluated.
            bool tfaGoogleEnable = Builder.RequestData.GetBoolean("ss-tfa-auth-google", false, Request.PostDataType.PostData);
            bool tfaLastPassEnable = Builder.RequestData.GetBoolean("ss-tfa-auth-lastpass", false, Request.PostDataType.PostData);
            bool tfaMicrosoftEnable = Builder.RequestData.GetBoolean("ss-tfa-auth-microsoft", false, Request.PostDataType.PostData);
            bool tfaSophosEnable = Builder.RequestData.GetBoolean("ss-tfa-auth-sophos", false, Request.PostDataType.PostData);

            saveChanges |= this.processAuthenticatorDisplay(Security.AuthenticatorApps.GoogleAuthenticator, tfaGoogleEnable);
            saveChanges |= this.processAuthenticatorDisplay(Security.AuthenticatorApps.LastPass, tfaLastPassEnable);
            saveChanges |= this.processAuthenticatorDisplay(Security.AuthenticatorApps.Microsoft, tfaMicrosoftEnable);
            saveChanges |= this.processAuthenticatorDisplay(Security.AuthenticatorApps.Sophos, tfaSophosEnable);

            string tfaCustomName = Builder.RequestData.GetString("ss-tfa-auth-cust-name", null, Request.PostDataType.PostData, ExtensionMethods.FilterType.StripTags, ExtensionMethods.FilterFlags.Space);
            string tfaCustomAppleUrl = Builder.RequestData.GetString("ss-tfa-auth-cust-apple-url", null, Request.PostDataType.PostData, ExtensionMethods.FilterType.SanitizeURL, ExtensionMethods.FilterFlags.None);
            string tfaCustomGoogleUrl = Builder.RequestData.GetString("ss-tfa-auth-cust-google-url", null, Request.PostDataType.PostData, ExtensionMethods.FilterType.SanitizeURL, ExtensionMethods.FilterFlags.None);
            // A blank custom name switches the custom authenticator off by setting only its name
            // to null. The stored store URLs are not touched in that branch.
            if (string.IsNullOrWhiteSpace(tfaCustomName))
            {
                if (!string.IsNullOrWhiteSpace(Security.CustomAuthenticatorName))
                {
                    Security.CustomAuthenticatorName = null;
                    saveChanges = true;

                    Log.Write("Custom Two Factor Authenticator has been disabled.", LogCat.Debug);
                }
            }
            else
            {
                // This compare is case-sensitive, so a change only in letter case is saved.
                if (string.Compare(tfaCustomName, Security.CustomAuthenticatorName, false) != 0)
                {
                    Log.Write("Custom Two Factor Authenticator name changed from '{0}' to '{1}'.", LogCat.Debug, Security.CustomAuthenticatorName, tfaCustomName);
                    Security.CustomAuthenticatorName = tfaCustomName;
                    saveChanges = true;
                }

                // URLs are only compared while a custom name is present. A null URL input replaces
                // a stored URL with null.
                if (string.Compare(tfaCustomAppleUrl, Security.CustomAuthenticatorURL_Apple, false) != 0)
                {
                    Log.Write("Custom Two Factor Authenticator Apple App Store URL changed from '{0}' to '{1}'.", LogCat.Debug, Security.CustomAuthenticatorURL_Apple, tfaCustomAppleUrl);
                    Security.CustomAuthenticatorURL_Apple = tfaCustomAppleUrl;
                    saveChanges = true;
                }

                if (string.Compare(tfaCustomGoogleUrl, Security.CustomAuthenticatorURL_Google, false) != 0)
                {
                    Log.Write("Custom Two Factor Authenticator Google Play Store URL changed from '{0}' to '{1}'.", LogCat.Debug, Security.CustomAuthenticatorURL_Google, tfaCustomGoogleUrl);
                    Security.CustomAuthenticatorURL_Google = tfaCustomGoogleUrl;
                    saveChanges = true;
                }
            }

            string tempStr = Builder.RequestData.GetString("ss-login-default-domain", null, Request.PostDataType.PostData, ExtensionMethods.FilterType.StripTags, ExtensionMethods.FilterFlags.Hyphen | ExtensionMethods.FilterFlags.Period);
            // This sentinel text, in any letter case, stands for "no default domain" and becomes
            // null before the comparison.
            if (string.Compare(tempStr, "OVERLAPSDLDNOTSET", true) == 0) tempStr = null;
            // Compared with the stored domain ignoring case. Null on both sides counts as equal,
            // so nothing is saved.
            if (string.Compare(Security.DefaultLoginDomain, tempStr, true) != 0)
            {
                Log.Write("Default Login Domain changed from '{0}' to '{1}'.", LogCat.Debug, Security.DefaultLoginDomain ?? "NULL", tempStr ?? "NULL");
                Security.DefaultLoginDomain = tempStr;
                saveChanges = true;
            }

            bool loginShowWIA = Builder.RequestData.GetBoolean("ss-login-show-wia", false, Request.PostDataType.PostData);
            if (loginShowWIA != Security.ShowWIALoginOption)
            {
                Log.Write("Changed Show WIA on Login Screen to {0}.", LogCat.Debug, loginShowWIA);
                Security.ShowWIALoginOption = loginShowWIA;
                saveChanges = true;
            }

            bool loginShowForm = Builder.RequestData.GetBoolean("ss-login-show-form", false, Request.PostDataType.PostData);
            if (loginShowForm != Security.ShowLoginForm)
            {
                Log.Write("Changed Show Form on Login Screen to {0}.", LogCat.Debug, loginShowForm);
                Security.ShowLoginForm = loginShowForm;
                saveChanges = true;
            }

            // The cleanup mode is built from two checkboxes. Both ticked gives ComputerGroup_Moved
            // | ComputerGroup_Renamed, and neither gives None. Unlike the other settings in this
            // method, this change is not logged.
            bool sscMoveGroups = Builder.RequestData.GetBoolean("ss-self-service-cleanup-moved", false, Request.PostDataType.PostData);
            bool sscRenameGroups = Builder.RequestData.GetBoolean("ss-self-service-cleanup-renamed", false, Request.PostDataType.PostData);
            UserSettings.SelfServiceCleanupModeValue sscCleanupModeValue = UserSettings.SelfServiceCleanupModeValue.None;
            if (sscMoveGroups) sscCleanupModeValue |= UserSettings.SelfServiceCleanupModeValue.ComputerGroup_Moved;
            if (sscRenameGroups) sscCleanupModeValue |= UserSettings.SelfServiceCleanupModeValue.ComputerGroup_Renamed;
            if (UserSettings.SelfServiceCleanupMode != sscCleanupModeValue)
            {
                UserSettings.SelfServiceCleanupMode = sscCleanupModeValue;
                saveChanges = true;
            }

            return saveChanges;
        }

        /// <summary>
        /// Applies one checkbox to the DisplayAuthenticatorApps flags. It clears the app's bit when
        /// the bit is set but the box is unticked, sets it when the bit is clear but the box is
        /// ticked, and returns true only in those two cases. For example, with Google and Microsoft
        /// shown and Google unticked, only Google's bit is removed.
        /// </summary>
        private bool processAuthenticatorDisplay(Security.AuthenticatorApps authApp, bool enabled)
        {
            // det if enabled
            if ((Security.DisplayAuthenticatorApps & authApp) == authApp && !enabled)
            {
                // is set to be enabled but shouldn't be
                Log.Write("Disabling Two Factor Authenticator: {0}.", LogCat.Debug, authApp.ToString());
                // ANDing with the complement removes this app's bit and leaves every other app's
                // bit as it was.
                Security.DisplayAuthenticatorApps &= ~authApp;
                return true;
            }
            else if ((Security.DisplayAuthenticatorApps & authApp) != authApp && enabled)
            {
                // currently disabled but should be enabled
                Log.Write("Enabling Two Factor Authenticator: {0}.", LogCat.Debug, authApp.ToString());
                // ORing adds only this app's bit.
                Security.DisplayAuthenticatorApps |= authApp;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Reads the auto-reset timers and the password expiry date/time options. Negative minute
        /// and day values are clamped to 0, so -10 is stored as 0. Returns true if any value
        /// changed.
        /// </summary>
        private bool processInpPassReset()
        {
            bool saveChanges = false;
            int autoResetAfterAccessMins = Builder.RequestData.GetInt32("ss-auto-reset", 0, Request.PostDataType.PostData);
            if (autoResetAfterAccessMins < 0) autoResetAfterAccessMins = 0;
            if (configuration.Security.AutoResetAfterAccess != autoResetAfterAccessMins)
            {
                configuration.Security.AutoResetAfterAccess = autoResetAfterAccessMins;
                saveChanges = true;
                Log.Write("Auto Reset changed to {0}", LogCat.Debug, autoResetAfterAccessMins);
            }

            int autoResetAfterAccessMinsForSelfService = Builder.RequestData.GetInt32("ss-auto-reset-ss", 0, Request.PostDataType.PostData);
            if (autoResetAfterAccessMinsForSelfService < 0) autoResetAfterAccessMinsForSelfService = 0;
            if (configuration.Security.AutoResetAfterAccessSelfService != autoResetAfterAccessMinsForSelfService)
            {
                configuration.Security.AutoResetAfterAccessSelfService = autoResetAfterAccessMinsForSelfService;
                saveChanges = true;
                Log.Write("Auto Reset Self Service changed to {0}", LogCat.Debug, autoResetAfterAccessMinsForSelfService);
            }

            // This global switch is stored on configuration.ActiveDirectory, not on Security like
            // the reset timers above.
            bool enableExpiryDateTime = Builder.RequestData.GetInt32("ss-reset-datetime", 0, Request.PostDataType.PostData) == 1;
            if (enableExpiryDateTime != configuration.ActiveDirectory.GlobalAllowExpiryTime)
            {
                configuration.ActiveDirectory.GlobalAllowExpiryTime = enableExpiryDateTime;
                saveChanges = true;
                Log.Write("Globally Allow Password Reset Date/Time changed to {0}", LogCat.Debug, enableExpiryDateTime);
            }

            int maxPasswordResetExpiryDays = Builder.RequestData.GetInt32("ss-reset-maxage", 0, Request.PostDataType.PostData);
            if (maxPasswordResetExpiryDays < 0) maxPasswordResetExpiryDays = 0;
            if (maxPasswordResetExpiryDays != configuration.ActiveDirectory.MaximumExpiryDays)
            {
                configuration.ActiveDirectory.MaximumExpiryDays = maxPasswordResetExpiryDays;
                saveChanges = true;
                Log.Write("Password Reset Date/Time Max Age changed to {0} days.", LogCat.Debug, maxPasswordResetExpiryDays);
            }

            return saveChanges;
        }

        /// <summary>
        /// Reads the log level, history retention, Windows Event Log selections and password cache
        /// mode. Log level and event log changes are also pushed to the running Log and HistoryLog,
        /// so they take effect at once rather than only in the stored configuration.
        /// </summary>
        private bool processInpLogging()
        {
            // When missing, the log level defaults to 2 and the history age to 30 days. The
            // history age is stored as posted, with no range check.
            int logLevelInt = Builder.RequestData.GetInt32("ss-loglevel", 2, Request.PostDataType.PostData);
            int maxHistoryDays = Builder.RequestData.GetInt32("ss-history", 30, Request.PostDataType.PostData);
            // Every selected value is ORed into one HistoryAction mask; for example, selections 1
            // and 4 give a mask with both bits set. A null or empty array leaves None.
            long[] winEvtLogArray = Builder.RequestData.GetIntArray("ss-winevt", Request.PostDataType.PostData, true);
            HistoryAction winEvtLogSelections = HistoryAction.None;

            if (winEvtLogArray != null && winEvtLogArray.Length > 0)
            {
                foreach (long winEvtLogValue in winEvtLogArray)
                {
                    winEvtLogSelections |= (HistoryAction)winEvtLogValue;
                }
            }

            int passwordCacheMode = Builder.RequestData.GetInt32("ss-pass-cache", 0, Request.PostDataType.PostData);

            LogCat logLevel = LogCat.None;
            // A level that fails to parse becomes None. None is never stored, so an unparseable
            // value leaves the current level in place.
            if (!LogCat.TryParse(logLevelInt.ToString(), out logLevel)) logLevel = LogCat.None;
            bool changesMade = false;

            if (logLevel != LogCat.None && logLevel != lapsui.configuration.LogSettings.LogLevel)
            {
                lapsui.configuration.LogSettings.LogLevel = logLevel;
                // The new level is applied to Log before this message is written, so the message
                // is filtered by the new level.
                Log.SetLogLevel(logLevel);
                changesMade = true;
                Log.Write("Log Level changed to {0}", LogCat.Information, logLevel);
            }

            if (lapsui.configuration.LogSettings.HistoryFileMaxAgeDays != maxHistoryDays)
            {
                lapsui.configuration.LogSettings.HistoryFileMaxAgeDays = maxHistoryDays;
                changesMade = true;
                Log.Write("History Max Age changed to {0} days", LogCat.Information, maxHistoryDays);
            }

            // Clearing every selection disables event log output, but only if it was enabled
            // before. None against a stored None is not a change.
            if (winEvtLogSelections == HistoryAction.None &&
                lapsui.configuration.LogSettings.LogActionsToWindowsEventLog != HistoryAction.None)
            {
                lapsui.configuration.LogSettings.LogActionsToWindowsEventLog = winEvtLogSelections;
                // Both the stored setting and the live HistoryLog mask are updated, so history
                // writing follows the new choice at once.
                HistoryLog.LogToWindowsEventLog = winEvtLogSelections;
                changesMade = true;
                Log.Write("Writing History Logs to the Windows Event Log has been disabled.", LogCat.Information);
            }
            else if (winEvtLogSelections != HistoryAction.None &&
                lapsui.configuration.LogSettings.LogActionsToWindowsEventLog != winEvtLogSelections)
            {
                // An event source is created before output is enabled. If that fails, neither the
                // configuration nor HistoryLog changes and no change is reported.
                if (!WindowsEventLog.CreateSource())
                {
                    Log.Write("Failed to enable writing History Logs to the Windwos Event Log: could not create an Event Source.", LogCat.Error);
                }
                else
                {
                    lapsui.configuration.LogSettings.LogActionsToWindowsEventLog = winEvtLogSelections;
                    HistoryLog.LogToWindowsEventLog = winEvtLogSelections;
                    changesMade = true;
                    Log.Write("Writing History Logs to the Windows Event Log has been modified/enabled.", LogCat.Information);
                }
            }

            // The cache mode is compared and stored as a plain integer, without a range check.
            if (passwordCacheMode != configuration.ActiveDirectory.CacheDevicePasswords)
            {
                Log.Write("Password caching changed from {0} to {1}.", LogCat.Information,
                    configuration.ActiveDirectory.CacheDevicePasswords, passwordCacheMode);
                configuration.ActiveDirectory.CacheDevicePasswords = passwordCacheMode;
                changesMade = true;
            }

            return changesMade;
        }

        /// <summary>
        /// Reads the AD refresh timers, connection flags, multi-forest switch, enabled domains,
        /// snapshot options, DC caching, performance measuring, BitLocker access and the search
        /// restriction. Minute inputs are converted to seconds before they are compared with the
        /// stored second-based settings.
        /// </summary>
        private bool processInpActiveDir()
        {
            int updateTimerInMins = Builder.RequestData.GetInt32("ss-adupd", 0, Request.PostDataType.PostData);
            bool updateOnStart = Builder.RequestData.GetInt32("ss-startscan", 0, Request.PostDataType.PostData) == 1;
            int groupUpdateTimerInMins = Builder.RequestData.GetInt32("ss-groupupd", 0, Request.PostDataType.PostData);
            bool queuedMembersRefresh = Builder.RequestData.GetInt32("ss-queuedgroupref", 0, Request.PostDataType.PostData) == 1;

            // A negative interval falls back to the default frequency, while 0 means the structure
            // update is disabled. A group interval of 0 (also what a missing field gives) or less
            // becomes 60 minutes.
            if (updateTimerInMins < 0) updateTimerInMins = configuration.ActiveDirectory.UpdateFrequencyDefault;
            if (groupUpdateTimerInMins <= 0) groupUpdateTimerInMins = 60;

            // The overnight check has to use the minute value, before the conversion to seconds
            // below; after it, the value would no longer match.
            bool onlyOvernight = updateTimerInMins == Ajax.Settings.Sections.Settings.SectionSiteSettings.AD_UPDATE_INTERVAL_24_OVERNIGHT;
            bool structUpdateDisabled = updateTimerInMins == 0;
            // For example, 30 minutes becomes 1800 seconds, and the 60-minute group fallback
            // becomes 3600 seconds.
            updateTimerInMins *= 60; // convert to seconds
            groupUpdateTimerInMins *= 60; // convert to seconds

            bool changesMade = false;

            if (configuration.Worker.DisableInternalActiveDirectoryStructureUpdate != structUpdateDisabled)
            {
                // An interval of 0 sets the internal structure update to disabled; any other
                // interval enables it.
                configuration.Worker.DisableInternalActiveDirectoryStructureUpdate = structUpdateDisabled;
                changesMade = true;

                Log.Write("AD Update worker state changed to: {0}", LogCat.Debug, structUpdateDisabled ? "Disabled" : "Enabled");
            }

            // An interval of 0 is not stored, so the previous frequency stays in the
            // configuration. OnlyUpdateOvernight is only written together with a frequency change.
            if (configuration.ActiveDirectory.UpdateFrequencyInSeconds != updateTimerInMins && updateTimerInMins > 0)
            {
                configuration.ActiveDirectory.UpdateFrequencyInSeconds = updateTimerInMins;
                configuration.ActiveDirectory.OnlyUpdateOvernight = onlyOvernight;
                changesMade = true;
                Log.Write("AD Update Frequency changed to {0} seconds (only overnight: {1})", LogCat.Debug, updateTimerInMins, onlyOvernight);
            }

            if (updateOnStart != configuration.ActiveDirectory.UpdateOnServiceStart)
            {
                configuration.ActiveDirectory.UpdateOnServiceStart = updateOnStart;
                changesMade = true;
                Log.Write("AD Update On Startup changed to {0}", LogCat.Debug, updateOnStart);
            }

            if (configuration.ActiveDirectory.GroupUpdateFrequencyInSeconds != groupUpdateTimerInMins)
            {
                configuration.ActiveDirectory.GroupUpdateFrequencyInSeconds = groupUpdateTimerInMins;
                changesMade = true;
                Log.Write("AD Group Update Frequency changed to {0} seconds", LogCat.Debug, groupUpdateTimerInMins);
            }

            if (configuration.ActiveDirectory.QueuedGroupMembersCheckEnabled != queuedMembersRefresh)
            {
                configuration.ActiveDirectory.QueuedGroupMembersCheckEnabled = queuedMembersRefresh;
                changesMade = true;
                Log.Write("AD Group Update changed to {0}.", LogCat.Debug, queuedMembersRefresh ? "QUEUED" : "THREAD LOCKED");
            }

            // Users, groups and computers each have a primary and a backup domain flag. Missing
            // fields read as NONE.
            DomainFlags userFirstFlags = Builder.RequestData.GetEnumFromInt<DomainFlags>("ss-ad-conn-user-first", DomainFlags.NONE, Request.PostDataType.PostData);
            DomainFlags userBackupFlags = Builder.RequestData.GetEnumFromInt<DomainFlags>("ss-ad-conn-user-backup", DomainFlags.NONE, Request.PostDataType.PostData);
            DomainFlags groupFirstFlags = Builder.RequestData.GetEnumFromInt<DomainFlags>("ss-ad-conn-group-first", DomainFlags.NONE, Request.PostDataType.PostData);
            DomainFlags groupBackupFlags = Builder.RequestData.GetEnumFromInt<DomainFlags>("ss-ad-conn-group-backup", DomainFlags.NONE, Request.PostDataType.PostData);
            DomainFlags computerFirstFlags = Builder.RequestData.GetEnumFromInt<DomainFlags>("ss-ad-conn-computer-first", DomainFlags.NONE, Request.PostDataType.PostData);
            DomainFlags computerBackupFlags = Builder.RequestData.GetEnumFromInt<DomainFlags>("ss-ad-conn-computer-backup", DomainFlags.NONE, Request.PostDataType.PostData);

            // Fall back to default
            if (userFirstFlags == DomainFlags.NONE) userFirstFlags = DomainFlags.CLOSEST_DC;
            // The backup is dropped if it equals the primary, after the primary has fallen back to
            // CLOSEST_DC. So primary NONE with backup CLOSEST_DC ends up as CLOSEST_DC alone.
            if (userFirstFlags == userBackupFlags) userBackupFlags = DomainFlags.NONE;

            if (groupFirstFlags == DomainFlags.NONE) groupFirstFlags = DomainFlags.CLOSEST_DC;
            if (groupFirstFlags == groupBackupFlags) groupBackupFlags = DomainFlags.NONE;

            if (computerFirstFlags == DomainFlags.NONE) computerFirstFlags = DomainFlags.CLOSEST_DC;
            if (computerFirstFlags == computerBackupFlags) computerBackupFlags = DomainFlags.NONE;

            // The stored value is the OR of both choices, so a primary and a different backup are
            // saved together as one flags value.
            DomainFlags userSelectedFlags = userFirstFlags | userBackupFlags;
            DomainFlags groupSelectedFlags = groupFirstFlags | groupBackupFlags;
            DomainFlags computerSelectedFlags = computerFirstFlags | computerBackupFlags;

            if (lapsui.configuration.ActiveDirectory.UserFlags != userSelectedFlags)
            {
                Log.Write("User Domain Flags changed from {0} to {1}.", LogCat.Information,
                    lapsui.configuration.ActiveDirectory.UserFlags, userSelectedFlags);
                lapsui.configuration.ActiveDirectory.UserFlags = userSelectedFlags;
                changesMade = true;
            }

            if (lapsui.configuration.ActiveDirectory.GroupFlags != groupSelectedFlags)
            {
                Log.Write("Group Domain Flags changed from {0} to {1}.", LogCat.Information,
                    lapsui.configuration.ActiveDirectory.GroupFlags, groupSelectedFlags);
                lapsui.configuration.ActiveDirectory.GroupFlags = groupSelectedFlags;
                changesMade = true;
            }

            if (lapsui.configuration.ActiveDirectory.ComputerFlags != computerSelectedFlags)
            {
                Log.Write("Computer Domain Flags changed from {0} to {1}.", LogCat.Information,
                    lapsui.configuration.ActiveDirectory.ComputerFlags, computerSelectedFlags);
                lapsui.configuration.ActiveDirectory.ComputerFlags = computerSelectedFlags;
                changesMade = true;
            }

            // Any value other than 1, including a missing field, disables multi-forest
            // authentication.
            bool multiForestEnable = Builder.RequestData.GetInt32("ss-multi-forest", 0, Request.PostDataType.PostData) == 1;
            if (multiForestEnable != lapsui.configuration.ActiveDirectory.EnableMultiForestAuthentication)
            {
                lapsui.configuration.ActiveDirectory.EnableMultiForestAuthentication = multiForestEnable;
                changesMade = true;
                Log.Write("Multi-Forest Authentication status changed to {0}.", LogCat.Debug,
                    multiForestEnable ? "Enabled" : "Disabled");
            }

            string[] enabledDomainData = Builder.RequestData.GetArray("cb-domain-en", Request.PostDataType.PostData, ExtensionMethods.FilterType.StripTags, ExtensionMethods.FilterFlags.Hyphen | ExtensionMethods.FilterFlags.Period);

            if (enabledDomainData != null && enabledDomainData.Length > 0)
            {
                Dictionary<string, bool> enabledDomainDictionary = new Dictionary<string, bool>();
                foreach (string s in enabledDomainData)
                {
                    // The last two characters of each entry are cut off to get the GUID, which is
                    // then lower-cased. The entry counts as enabled when its final character is 1.
                    string domainGuid = s.Substring(0, s.Length - 2).ToLowerInvariant();
                    bool domainEnabled = s.EndsWith("1");

                    // Duplicate GUIDs keep the state of the first entry; later duplicates are only
                    // logged.
                    if (!enabledDomainDictionary.ContainsKey(domainGuid))
                    {
                        enabledDomainDictionary.Add(domainGuid, domainEnabled);
                    }
                    else
                    {
                        Log.Write("Duplicate domain GUID when saving enabled/disabled status: {0}.", LogCat.Error, domainGuid);
                    }
                }

                // The whole dictionary is passed on whenever any entries were posted. This call
                // does not set the method's returned change flag.
                lapsui.configuration.ActiveDirectory.SetEnabledDomains(enabledDomainDictionary);
            }

            bool snapNames = Builder.RequestData.GetBoolean("ss-snap-names", false, Request.PostDataType.PostData);
            bool snapDestr = Builder.RequestData.GetBoolean("ss-snap-destr", false, Request.PostDataType.PostData);
            bool snapNightly = Builder.RequestData.GetBoolean("ss-snap-nightly", false, Request.PostDataType.PostData);
            // The snapshot age defaults to 7 days and is stored without a range check.
            int snapNightlyAge = Builder.RequestData.GetInt32("ss-snap-nightly-age", 7, Request.PostDataType.PostData, true);

            if (snapNames != lapsui.configuration.ActiveDirectory.SnapshotContainerDisplayNames)
            {
                lapsui.configuration.ActiveDirectory.SnapshotContainerDisplayNames = snapNames;
                changesMade = true;
                Log.Write("Snapshot Container Display Names setting changed to {0}.", LogCat.Debug,
                    lapsui.configuration.ActiveDirectory.SnapshotContainerDisplayNames);
            }

            if (snapDestr != lapsui.configuration.ActiveDirectory.RestoreContainerDisplayNamesDestructively)
            {
                lapsui.configuration.ActiveDirectory.RestoreContainerDisplayNamesDestructively = snapDestr;
                changesMade = true;
                Log.Write("Restore Container Display Names Destructively setting changed to {0}.", LogCat.Debug,
                    lapsui.configuration.ActiveDirectory.RestoreContainerDisplayNamesDestructively);
            }

            if (snapNightly != lapsui.configuration.ActiveDirectory.SnapshotContainersOvernight)
            {
                lapsui.configuration.ActiveDirectory.SnapshotContainersOvernight = snapNightly;
                changesMade = true;
                Log.Write("Automatic Overnight Permissions Snapshot setting changed to {0}.", LogCat.Debug,
                    lapsui.configuration.ActiveDirectory.SnapshotContainersOvernight);
            }

            if (snapNightlyAge != lapsui.configuration.ActiveDirectory.AutomaticSnapshotMaxAgeDays)
            {
                lapsui.configuration.ActiveDirectory.AutomaticSnapshotMaxAgeDays = snapNightlyAge;
                changesMade = true;
                Log.Write("Automatic Snapshot Maximum Age setting changed to {0} days.", LogCat.Debug, snapNightlyAge);
            }

            bool dcCacheEnable = Builder.RequestData.GetBoolean("ss-ad-dc-caching", false, Request.PostDataType.PostData);
            // The health check mode falls back to Disabled when the field is missing.
            ActiveDirectory.DCHealthCheckStatus dcCacheStatus = Builder.RequestData.GetEnumFromInt<ActiveDirectory.DCHealthCheckStatus>("ss-ad-dc-health", ActiveDirectory.DCHealthCheckStatus.Disabled, Request.PostDataType.PostData);

            if (dcCacheEnable != lapsui.configuration.ActiveDirectory.EnableDCCaching)
            {
                lapsui.configuration.ActiveDirectory.EnableDCCaching = dcCacheEnable;
                changesMade = true;
                Log.Write("Domain Controller Caching setting changed to {0}.", LogCat.Debug, lapsui.configuration.ActiveDirectory.EnableDCCaching);
            }

            // The health check is compared as an enum value, so switching between non-disabled
            // modes also counts as a change.
            if (dcCacheStatus != lapsui.configuration.ActiveDirectory.EnableDCHealthCheck)
            {
                lapsui.configuration.ActiveDirectory.EnableDCHealthCheck = dcCacheStatus;
                changesMade = true;
                Log.Write("Domain Controller Health Check setting changed to {0}.", LogCat.Debug, lapsui.configuration.ActiveDirectory.EnableDCHealthCheck);
            }

            bool perfMeasureEnable = Builder.RequestData.GetInt32("ss-measureperf", 0, Request.PostDataType.PostData) == 1;
            if (perfMeasureEnable != lapsui.configuration.ActiveDirectory.MeasurePerformance)
            {
                lapsui.configuration.ActiveDirectory.MeasurePerformance = perfMeasureEnable;
                changesMade = true;
                Log.Write("Active Directory performance measuring status changed to {0}.", LogCat.Debug,
                    perfMeasureEnable ? "Enabled" : "Disabled");
            }

            // Any value other than 1 turns off user access to BitLocker recovery keys.
            bool bitLockerAllowRead = Builder.RequestData.GetInt32("ss-bitlocker", 0, Request.PostDataType.PostData) == 1;
            if (bitLockerAllowRead != lapsui.configuration.ActiveDirectory.AllowUsersToReadBitlockerRecoveryKey)
            {
                lapsui.configuration.ActiveDirectory.AllowUsersToReadBitlockerRecoveryKey = bitLockerAllowRead;
                changesMade = true;
                Log.Write("Allow Users to Access Bitlocker Recovery Keys status changed to {0}.", LogCat.Debug,
                    bitLockerAllowRead ? "Enabled" : "Disabled");
            }

            //
            // Search Restrictions
            //
            long searchLimit = Builder.RequestData.GetInt64("ss-search-limit-id", 0, Request.PostDataType.PostData);

            // An ID of 0 or less clears a stored container. A positive ID is only looked up when
            // no container is stored yet. If one is already stored, a different ID leaves it as
            // is.
            if (searchLimit <= 0 && !string.IsNullOrWhiteSpace(configuration.ActiveDirectory.LimitComputerSearchOU))
            {
                configuration.ActiveDirectory.LimitComputerSearchOU = null;
                changesMade = true;
                Log.Write("Cleared default search container.", LogCat.Debug);
            }
            else if (searchLimit > 0 && string.IsNullOrWhiteSpace(configuration.ActiveDirectory.LimitComputerSearchOU))
            {
                ADContainer container = new ADContainer();
                if (container.LoadByID(searchLimit, false, false))
                {
                    // The container's distinguished name is stored, not its numeric ID. If the
                    // lookup fails, only an error is logged and nothing changes.
                    configuration.ActiveDirectory.LimitComputerSearchOU =  container.DistinguishedName;
                    changesMade = true;
                    Log.Write("Default search container set to '{0}'.", LogCat.Debug, container.DistinguishedName);
                }
                else
                {
                    Log.Write("Failed to set default search container: container not found.", LogCat.Error);
                }
            }

            return changesMade;
        }

        /// <summary>
        /// Reads the site titles, phonetic alphabet, password modal size, system language, date
        /// format and local time option. Returns true if any of them changed.
        /// </summary>
        private bool processInpCustomisation()
        {
            bool hasChanges = false;
            // The titles are read with PostDataType.Both, while the other fields in this method
            // read post data only.
            string inpTitle = Builder.RequestData.GetString("ss-title", null, Request.PostDataType.Both, ExtensionMethods.FilterType.StripTags, ExtensionMethods.FilterFlags.Space);
            string inpLongTitle = Builder.RequestData.GetString("ss-title-long", null, Request.PostDataType.Both, ExtensionMethods.FilterType.StripTags, ExtensionMethods.FilterFlags.Space);

            // Blank titles become null, and longer ones are cut; a 60-character short title keeps
            // its first 50 characters. Truncation runs before the comparison, so re-posting an
            // over-long title matches the cut version already stored.
            if (string.IsNullOrWhiteSpace(inpTitle))
            {
                inpTitle = null;
            }
            else if (inpTitle.Length > 50)
            {
                inpTitle = inpTitle.Substring(0, 50);
            }

            // check if it is zero length
            if (string.IsNullOrWhiteSpace(inpLongTitle))
            {
                inpLongTitle = null;
            }
            else if (inpLongTitle.Length > 200)
            {
                inpLongTitle = inpLongTitle.Substring(0, 200);
            }

            // String != compares by value and case, so a change only in letter case is saved.
            if (lapsui.configuration.Customisation.ShortPageTitle != inpTitle)
            {
                lapsui.configuration.Customisation.ShortPageTitle = inpTitle;
                hasChanges = true;
                Log.Write("Site title changed to {0}", LogCat.Debug, inpTitle);
            }

            if (lapsui.configuration.Customisation.LongPageTitle != inpLongTitle)
            {
                lapsui.configuration.Customisation.LongPageTitle = inpLongTitle;
                hasChanges = true;
                Log.Write("Site long title changed to {0}", LogCat.Debug, inpLongTitle);
            }

            string inpPhonetic = Builder.RequestData.GetString("ss-phonetic", null, Request.PostDataType.PostData, ExtensionMethods.FilterType.StripTags, ExtensionMethods.FilterFlags.None);

            // A blank value or "none", in any letter case, disables the alphabet, but only when
            // one is currently set. Other names are compared ignoring case.
            if (string.IsNullOrWhiteSpace(inpPhonetic) || string.Compare(inpPhonetic, "none", true) == 0)
            {
                if (!string.IsNullOrWhiteSpace(lapsui.configuration.Customisation.PhoneticAlphabetSet))
                {
                    lapsui.configuration.Customisation.SetPhoneticAlphabet("none");
                    hasChanges = true;
                    Log.Write("Phonetic Alphabet disabled", LogCat.Debug);
                }
            }
            else if (string.Compare(lapsui.configuration.Customisation.PhoneticAlphabetSet, inpPhonetic, true) != 0)
            {
                lapsui.configuration.Customisation.SetPhoneticAlphabet(inpPhonetic);
                hasChanges = true;
                Log.Write("Phonetic Alphabet changed to {0}", LogCat.Debug, inpPhonetic);
            }

            int inpLargePWInt = Builder.RequestData.GetInt16("ss-large-pw", 0, Request.PostDataType.PostData);
            bool inpLargePW = inpLargePWInt == 1;
            if (lapsui.configuration.Customisation.UseLargePasswordModal != inpLargePW)
            {
                lapsui.configuration.Customisation.UseLargePasswordModal = inpLargePW;
                hasChanges = true;
                Log.Write("Use Large Password Modal changed to {0}.", LogCat.Debug, inpLargePW);
            }

            string lcidCode = Builder.RequestData.GetString("ss-sys-language", null, Request.PostDataType.PostData, ExtensionMethods.FilterType.StripTags, ExtensionMethods.FilterFlags.None);
            // Compared exactly with the current system language. A blank input keeps the current
            // language.
            if (!string.IsNullOrWhiteSpace(lcidCode) && lcidCode != zentenix.system.Localization.Language.GetCurrentSystemLanguage())
            {
                zentenix.system.Localization.Language.SetSystemLanguageCode(lcidCode);
                hasChanges = true;
                Log.Write("System Language changed to {0}.", LogCat.Debug, lcidCode);
            }

            string siteDateFormat = Builder.RequestData.GetString("ss-date-format", null, Request.PostDataType.PostData, ExtensionMethods.FilterType.StripTags, ExtensionMethods.FilterFlags.None);

            // Blank input and "custom" are skipped. Any other value that differs from the stored
            // format must pass IsValidDateFormat, and then Log.SetDateFormat applies it to logging
            // at once.
            if (!string.IsNullOrWhiteSpace(siteDateFormat) && 
                string.Compare(siteDateFormat, "custom", true) != 0 && 
                lapsui.configuration.Customisation.DateFormat != siteDateFormat)
            {
                if (lapsui.configuration.Customisation.IsValidDateFormat(siteDateFormat))
                {
                    lapsui.configuration.Customisation.DateFormat = siteDateFormat;
                    hasChanges = true;
                    Log.SetDateFormat(siteDateFormat);
                    Log.Write("Date Format changed to {0}", LogCat.Debug, siteDateFormat);
                }
                else
                {
                    Log.Write("Invalid date format encountered: {0}. Couldn't save change.", LogCat.Error, siteDateFormat);
                }
            }


            bool localTime = false;

            // Local time is off when the key is absent. When the key exists but no post value can
            // be read, the default of 1 turns it on.
            if (Builder.RequestData.ContainsKey("ss-date-local-time"))
            {
                localTime = Builder.RequestData.GetInt32("ss-date-local-time", 1, Request.PostDataType.PostData) == 1;
            }

            if (localTime != lapsui.configuration.Customisation.LocalTime)
            {
                lapsui.configuration.Customisation.LocalTime = localTime;
                hasChanges = true;
                Log.Write("Use local time changed to {0}", LogCat.Debug, localTime);
            }

            return hasChanges;
        }

        /// <summary>
        /// Applies the LDAP credentials. If the enable toggle is anything other than 1, both values
        /// become null and the stored credentials are cleared.
        /// </summary>
        private bool processInpLAPSUser()
        {
            bool hasChanges = false;

            string username = Builder.RequestData.GetString("ss-ad-lapsu", null, Request.PostDataType.PostData);
            string password = Builder.RequestData.GetString("ss-ad-lapsp", null, Request.PostDataType.PostData);

            int ldapUserEnabled = Builder.RequestData.GetInt16("ss-ad-lapsu-enabled", 0, Request.PostDataType.PostData);

            if (ldapUserEnabled != 1)
            {
                username = null;
                password = null;
            }

            // A missing username or password, including the disabled-toggle case, clears the
            // credentials. This reports a change on every such save, whether or not credentials
            // were stored.
            if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
            {
                Log.Write("Clearing LDAP credentials.", LogCat.Debug);
                ActiveDirectory.ClearLAPSUsernameAndPassword();
                hasChanges = true;
                Log.Write("LDAP credentials cleared", LogCat.Debug);
            }
            else if (password == "This is a placeholder for the LAPS Password field")
            {
                Log.Write("Ignoring LDAP credentials.", LogCat.Debug);
            }
            else
            {
                Log.Write("Changing LDAP credentials.", LogCat.Debug);
                // The username and password are passed on as posted, with no filter type applied
                // when they are read.
                ActiveDirectory.SetLDAPCredentials(username, password);
                hasChanges = true;
                Log.Write("LDAP credentials changed", LogCat.Debug);
            }

            return hasChanges;
        }

        /// <summary>
        /// Reads the computer management thread limit, local admin options, per-task enable flags
        /// and report emailer settings. Returns true if any value changed.
        /// </summary>
        private bool processInpManagement()
        {
            bool changesMade = false;
            int maxThreads = Builder.RequestData.GetInt32("ss-cmg-maxthreads", 16, Request.PostDataType.PostData);
            // The default is 16. Only values from 1 to 63 are accepted, so 0 or 64 leaves the
            // stored limit as is.
            if (maxThreads > 0 && maxThreads < 64 && configuration.ComputerManagement.MaxThreads != maxThreads)
            {
                configuration.ComputerManagement.MaxThreads = maxThreads;
                changesMade = true;
            }

            bool useLocalAdmin = Builder.RequestData.GetBoolean("ss-cmt-localadmin", false, Request.PostDataType.PostData);
            string localAdminUsername = Builder.RequestData.GetString(
                "ss-cmt-localadmin-name", "administrator", Request.PostDataType.PostData,
                ExtensionMethods.FilterType.StripTags, ExtensionMethods.FilterFlags.Backslash
            );

            if (useLocalAdmin != configuration.ComputerManagement.UseLocalAdminCredentials)
            {
                configuration.ComputerManagement.UseLocalAdminCredentials = useLocalAdmin;
                changesMade = true;
            }

            // A blank name is ignored, and the compare ignores case, so a change only in letter
            // case is not saved.
            if (!string.IsNullOrWhiteSpace(localAdminUsername) && string.Compare(localAdminUsername, configuration.ComputerManagement.LocalAdminUsername, true) != 0)
            {
                configuration.ComputerManagement.LocalAdminUsername = localAdminUsername;
                changesMade = true;
            }

            // Each registered task is read from the field "ss-" plus its lower-cased NameString;
            // for example, a task named "WinUpdate" would be read from "ss-winupdate".
            foreach (ComputerManagementTask.CMTInfo task in ComputerManagementTask.GetAllTasks())
            {
                // Any value other than 1, including a missing field, means the task is disabled.
                bool enabled = Builder.RequestData.GetInt32("ss-" + task.NameString.ToLowerInvariant(), 0, Request.PostDataType.PostData) == 1;
                bool alreadyEnabled = configuration.ComputerManagement.TaskIsEnabled(task.GUID);

                if (enabled != alreadyEnabled)
                {
                    changesMade = true;
                    if (enabled)
                    {
                        // Tasks are enabled and disabled by GUID, not by name.
                        configuration.ComputerManagement.EnableTask(task.GUID);
                    }
                    else
                    {
                        configuration.ComputerManagement.DisableTask(task.GUID);
                    }
                }
            }

            // Reporting
            string reportEmailEntryPoint = Builder.RequestData.GetString("ss-report-entry-point", "", Request.PostDataType.PostData);
            int reportEmailFrequencyMins = Builder.RequestData.GetInt32("ss-report-frequency", 0, Request.PostDataType.PostData, true);
            long[] reportSelect = Builder.RequestData.GetIntArray("ss-report-selection", Request.PostDataType.PostData, true);
            string reportToAddress = Builder.RequestData.GetString("ss-report-address", "", Request.PostDataType.PostData);
            int reportMaxResults = Builder.RequestData.GetInt32("ss-report-max-results", 0, Request.PostDataType.PostData, true);

            // sanity check
            if (string.IsNullOrWhiteSpace(reportEmailEntryPoint)) reportEmailEntryPoint = "";
            // Intervals under 10 minutes disable the emailer, so 5 becomes 0 while 15 stays 15.
            if (reportEmailFrequencyMins < 10) reportEmailFrequencyMins = 0; // disabled
            if (!string.IsNullOrWhiteSpace(reportToAddress))
            {
                string[] reportToAddresses = reportToAddress.Split(new char[] { ';' });
                if (reportToAddresses.Length == 0)
                {
                    reportToAddress = "";
                }
                else
                {
                    List<string> sanitizeAddresses = new List<string>();
                    foreach (string address in reportToAddresses)
                    {
                        string sanitizedAddress = ExtensionMethods.StringExtensions.SanitizeEmail(address);
                        if (!string.IsNullOrWhiteSpace(sanitizedAddress) && sanitizedAddress.Contains("@"))
                        {
                            sanitizeAddresses.Add(sanitizedAddress);
                        }
                    }

                    // If no address survives, the join gives "" and that is what gets stored.
                    reportToAddress = string.Join(";", sanitizeAddresses);
                }
            }
            else
            {
                reportToAddress = "";
            }

            // save
            Worker.ReportEmailerReportSelect reportSelectV = Worker.ReportEmailerReportSelect.None;
            // Posted values 1, 2, 4 and 8 map to the four report flags, and any other value is
            // ignored; for example, [1, 4] gives Expiring | AuthRequests.
            if (reportSelect != null && reportSelect.Contains(1))
            {
                reportSelectV |= Worker.ReportEmailerReportSelect.Expiring;
            }
            if (reportSelect != null && reportSelect.Contains(2))
            {
                reportSelectV |= Worker.ReportEmailerReportSelect.Expired;
            }
            if (reportSelect != null && reportSelect.Contains(4))
            {
                reportSelectV |= Worker.ReportEmailerReportSelect.AuthRequests;
            }
            if (reportSelect != null && reportSelect.Contains(8))
            {
                reportSelectV |= Worker.ReportEmailerReportSelect.LAPSWANNY;
            }

            // The entry point is stored as posted, and a blank value is stored as "".
            if (configuration.Worker.ReportEmailerEntryPoint != reportEmailEntryPoint)
            {
                configuration.Worker.ReportEmailerEntryPoint = reportEmailEntryPoint;
                changesMade = true;
            }

            if (configuration.Worker.ReportEmailerCheckFrequencyMins != reportEmailFrequencyMins)
            {
                configuration.Worker.ReportEmailerCheckFrequencyMins = reportEmailFrequencyMins;
                changesMade = true;
            }

            if (configuration.Worker.ReportEmailReports != reportSelectV)
            {
                configuration.Worker.ReportEmailReports = reportSelectV;
                changesMade = true;
            }

            // The address list is compared as one whole string, so the same addresses in a
            // different order count as a change.
            if (configuration.Worker.ReportEmailerToAddresses != reportToAddress)
            {
                configuration.Worker.ReportEmailerToAddresses = reportToAddress;
                changesMade = true;
            }

            // The maximum result count is stored as posted, with no range check.
            if (configuration.Worker.ReportEmailMaxResults != reportMaxResults)
            {
                configuration.Worker.ReportEmailMaxResults = reportMaxResults;
                changesMade = true;
            }

            return changesMade;
        }
        #endregion

    }
}
