/*
 * Serves a JSON reply for reading a computer's local administrator password once the session user
 * has been cleared to see it. ProcessPreAuthInputs resolves the posted computer reference through
 * ComputerPostInfoCache and copies its container and computer GUIDs into the reply. Authorized
 * then requires that lookup, both GUIDs, and either the administrator setting or PasswordRead
 * permission on the container. LoadData registers the read with the rate limiter, loads the
 * container, and reads the password from Entra or Active Directory depending on the request's mode
 * flag. It then fills the expiry fields and records history and a notification, and for non-Entra
 * computers it may schedule an automatic password reset.
 */
using System;
using System.Runtime.Serialization;
using zentenix.http;
using zentenix.log;
using zentenix.activedirectory;
using zentenix.activedirectory.Computers;
using zentenix.resourcemanager;
using zentenix.lapsui.configuration;
using zentenix.lapsui.db.LAPSDB.ActiveDirectory;
using zentenix.lapsui.db.LAPSDB.UserSettings;
using zentenix.lapsui.db.LAPSDB.Links;
using zentenix.lapsui.service.Utilities;
using zentenix.lapsui.service.Ajax.Passwords;
using zentenix.lapsui.db.LAPSDB;
using zentenix.lapsui.db.LAPSDB.History;
using zentenix.system.Localization;
using zentenix.lapsui.entra;
using System.Collections.Generic;

namespace zentenix.lapsui.service.JSON.Passwords
{
    /// <summary>
    /// Only members marked DataMember are serialised into the JSON reply; computerInfo stays on the
    /// server.
    /// </summary>
    [DResourceAttr("getpassword.json", 2, 1)]
    [DataContract]
    internal class GetComputerPassword : DynamicJSONResourceEx
    {
        [DataMember]
        public bool LimitExceeded { get; set; }

        [DataMember]
        public String Password { get; set; }

        [DataMember]
        public String Expiry { get; set; }

        [DataMember]
        public bool Expired { get; set; }

        /// <summary>
        /// These are public fields rather than properties but are still serialised. They echo the
        /// resolved GUIDs back to the client and are the values Authorized and LoadData use for
        /// their lookups.
        /// </summary>
        [DataMember]
        public String ContainerGuid;

        [DataMember]
        public String ComputerGuid;

        [DataMember]
        public String MessagePasswordExpired { get; set; }

        [DataMember]
        public String MessagePasswordNotSet { get; set; }

        /// <summary>
        /// Null until ProcessPreAuthInputs finds a cached entry. Authorized rejects the request
        /// while it is null, which is why LoadData dereferences it without a check.
        /// </summary>
        private ComputerPostInfo computerInfo = null;

        /// <summary>
        /// Resets the reply fields so that a reply which returns early still carries false and null
        /// values.
        /// </summary>
        public override void Initialize()
        {
            LimitExceeded = false;
            Password = null;
            Expiry = null;
            Expired = false;
        }

        public override void ProcessPreAuthInputs()
        {
            base.ProcessPreAuthInputs();

            // The lookup takes the request data, the AccessGranted status and the session user ID,
            // so the computer comes from server-side cached state keyed by what the client posted,
            // not from raw GUIDs in the request.
            this.computerInfo = ComputerPostInfoCache.GetByPostId( Builder.RequestData, ComputerPostInfo.UserPasswordStatus.AccessGranted, Builder.Session.UserID );

            if ( this.computerInfo != null )
            {
                this.ContainerGuid = this.computerInfo.ContainerIdentifier;
                this.ComputerGuid = this.computerInfo.ComputerGUID;
            }
        }

        /// <summary>
        /// The cheap checks run first: a missing lookup or GUID fails with an error log before any
        /// permission query. An administrator passes without the container permission query.
        /// </summary>
        public override bool Authorized()
        {
            if ( !base.Authorized() )
                return false;

            if ( this.computerInfo == null )
            {
                Log.Write( "Password requested without computer information.", LogCat.Error );
                return false;
            }

            if ( String.IsNullOrWhiteSpace( this.ContainerGuid ))
            {
                Log.Write( "Password requested without computer container information.", LogCat.Error );
                return false;
            }

            if ( String.IsNullOrWhiteSpace( this.ComputerGuid ))
            {
                Log.Write( "Password requested without computer GUID.", LogCat.Error );
                return false;
            }

            // Administrative user can always read it.

            if ( ( UserObject.Settings & LAPSDB.ActiveDirectory.User.UserSetting.Administrator ) == LAPSDB.ActiveDirectory.User.UserSetting.Administrator )
                return true;

            // Query for user permissions

            if ( ( UserContainer.GetUserPermissionsByContainerGuid( UserObject.UserID, this.ContainerGuid ) & ContainerPermission.PasswordRead ) == ContainerPermission.PasswordRead )
                return true;

            return false;
        }

        protected override void LoadData()
        {
            // Both messages are fetched before any branch, so every reply, including error
            // replies, carries them for the client.
            this.MessagePasswordExpired = Builder.GetLanguageString( "passwordRead_JSON_PasswordExpired", false );
            this.MessagePasswordNotSet = Builder.GetLanguageString( "computerContainerList_PasswordNotSet", false );

            TimeSpan timeToReset = TimeSpan.Zero;

            // Registration runs before every other check in LoadData, so it happens even for
            // requests that the self-service check just below rejects.
            RateLimitRegister.RegisterReturn registerReturn = RateLimitRegister.Register( Builder.Session.UserID, RateLimit.RateLimitType.ReadPassword, out timeToReset );

            // Requests flagged as self-service are refused by this resource with a generic error
            // title and an invalid-request message.
            if ( ( this.computerInfo.Mode & ComputerPostInfo.RequestFlags.SelfServiceRequest ) == ComputerPostInfo.RequestFlags.SelfServiceRequest )
            {
                this.Title = Builder.GetLanguageString( "error_AnErrorOccurred", false );
                this.Message = Builder.GetLanguageString( "label_InvalidRequest", false );
                return;
            }

            // Pre-checks for errors (Rate limit exceeded)

            if ( registerReturn == RateLimitRegister.RegisterReturn.NotRegisteredLimitExceeded )
            {
                this.Result = false;
                this.LimitExceeded = true;
                this.Title = Builder.GetLanguageString( "passwordRead_JSON_RateLimit_Exceeded", false );
                this.Message = Builder.GetLanguageString( "passwordRead_RateLimit_Exceeded", false );

                // The wait hint is added only for a positive time to reset. The largest non-zero
                // unit picks the format string, and the whole TimeSpan is its argument: 1 day 3
                // hours uses WaitDays, 2 hours 15 minutes uses WaitHours, and 40 minutes uses
                // WaitMinutes.
                if ( timeToReset != TimeSpan.Zero &&
                     timeToReset.TotalMilliseconds > 0 )
                {
                    if ( timeToReset.Days > 0 )
                        this.Message += " " + String.Format( Builder.GetLanguageString( "passwordRead_RateLimit_WaitDays", false ), timeToReset );
                    else if ( timeToReset.Hours > 0 )
                        this.Message += " " + String.Format( Builder.GetLanguageString( "passwordRead_RateLimit_WaitHours", false ), timeToReset );
                    else
                        this.Message += " " + String.Format( Builder.GetLanguageString( "passwordRead_RateLimit_WaitMinutes", false ), timeToReset );
                }

                return;
            }

            // Load a container object

            ADContainer container = new ADContainer();

            // Loads the container by the GUID taken from the cached entry; a failure ends the
            // request with a container-not-found message.
            if ( container.LoadByGUID( ContainerGuid ) == false )
            {
                this.Title = Builder.GetLanguageString( "error_AnErrorOccurred", false );
                this.Message = Builder.GetLanguageString( "passwordRead_ContainerNotFound", false );
                return;
            }

            // Prepare to read password

            String hostname = null;
            String password = null;
            DateTime expiry = DateTime.MinValue;

            // The Entra flag picks the source: Entra device credentials in this branch, the
            // directory lookup in the else branch.
            if ( ( this.computerInfo.Mode & ComputerPostInfo.RequestFlags.Entra ) == ComputerPostInfo.RequestFlags.Entra )
            {
                DateTime? backupDateTime = null;
                IReadOnlyList< EntraDeviceCredentialsItem > credentials;

                // If the call succeeds but returns no credentials, password stays null and the
                // request ends in the empty-password branch below. If the call fails, the request
                // ends with only a generic error title.
                if ( ComputerLAPSPassword.GetPasswordFromEntra( container, ComputerGuid, out hostname, out backupDateTime, out credentials ) )
                {
                    if ( credentials != null &&
                         credentials.Count > 0 )
                    {
                         // Only the first credential in the list is read, decoded with the
                         // configured character encoding.
                         password = credentials[ 0 ].ReadPassword( GlobalEntraSettings.PasswordCharacterEncoding );
                         // The backup time returned by the lookup wins; the credential's own
                         // BackupDateTime is used only when that is null.
                         expiry = backupDateTime.HasValue ? backupDateTime.Value : credentials[ 0 ].BackupDateTime;
                    }
                }
                else
                {
                    this.Title = Builder.GetLanguageString( "error_AnErrorOccurred", false );
                    this.Result = false;
                    return;
                }
            }
            else
            {
                String encryptedPassword = null;

                // Fills hostname, password and expiry straight from the directory lookup; a false
                // return ends the request with a generic error title.
                if ( ComputerLAPSPassword.GetPasswordFromAD( container, ComputerGuid, out hostname, out encryptedPassword, out password, out expiry ) == false )
                {
                    this.Title = Builder.GetLanguageString( "error_AnErrorOccurred", false );
                    this.Result = false;
                    return;
                }
            }

            // Covers both a blank stored value and the Entra case where no credential came back.
            if ( String.IsNullOrWhiteSpace( password ) )
            {
                Title = Builder.GetLanguageString( "passwordRead_EmptyPassword", false );
                Message = Builder.GetLanguageString( "passwordRead_EmptyPassword", false );
                Result = false;
                return;
            }

            // Set the data to display to the user

            this.Result = true;
            this.Password = Builder.GetLanguageString( "passwordRead_Trial", false );
            this.Expiry = expiry.ToFormattedDateTime( true );

            // The raw expiry is compared with UtcNow without any kind conversion, so it is treated
            // as a UTC value.
            if ( expiry < DateTime.UtcNow )
                this.Expired = true;
    
            //
            // Log access
            //

            HistoryLog.Insert( HistoryAction.Read, Builder.Session.UserID, Language.GetSystemString( "historyLog_Event_ReadPassword" ), hostname, container.DistinguishedNameToPath() );
            // History and the notification are recorded only after a non-empty password has been
            // obtained, so failed reads leave no entries.
            NotificationAction.Read( Builder.Session.UserID, container.ContainerID, hostname );

            //
            // Reset password after reading if settings dictate.
            //

            if ( ( this.computerInfo.Mode & ComputerPostInfo.RequestFlags.Entra ) != ComputerPostInfo.RequestFlags.Entra )
            {
                // Entra devices skip this block. For directory computers, a positive
                // AutoResetAfterAccess, counted in minutes as the log line below shows, schedules
                // the password to expire that long after the read.
                if ( Security.AutoResetAfterAccess > 0 )
                {
                    DomainQueryConfig config = ActiveDirectory.DomainComputerQueryConfig( true );

                    try
                    {
                        String name;
                        String objectGUID;

                        // Looks the computer up again under the container's distinguished name to
                        // get the objectGUID that the expiry call needs.
                        if ( DomainComputer.GetComputerDetailsByGUID( ComputerGuid, container.DistinguishedName, out name, out objectGUID, config ) )
                        {
                            if ( DomainComputer.ExpireComputerPassword( objectGUID, Security.AutoResetAfterAccess, config ) )
                            {
                                Log.Write( "Computer {0} automatic password reset scheduled for {1} minutes.", LogCat.Warning, objectGUID, Security.AutoResetAfterAccess );
                                expiry = DateTime.UtcNow.AddMinutes( Security.AutoResetAfterAccess );
                            }
                            else
                            {
                                Log.Write( "Computer {0} failed automatic password reset.", LogCat.Error, objectGUID );
                            }
                        }
                        else
                            Log.Write( "Failed to find computer to schedule automatic password reset.", LogCat.Error );
                    }
                    catch ( Exception x )
                    {
                        // Any failure here is logged and swallowed, so the reply already prepared
                        // for the read still goes out.
                        Log.WriteException( "Exception performing automatic password expiration.", x );
                    }
                    finally
                    {
                        config = null;
                    }
                }
            }
        }
    }
}
