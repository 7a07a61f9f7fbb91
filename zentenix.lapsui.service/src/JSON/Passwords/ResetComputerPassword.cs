/*
 * Expires a computer's password in Active Directory, either immediately or at a time the user
 * picks. ProcessPreAuthInputs resolves the posted computer through ComputerPostInfoCache. When a
 * global or per-user setting allows it, ProcessPostAuthInputs parses an optional local date and
 * timezone offset into a bounded UTC expiry. LoadData loads the container and confirms the
 * computer still exists under it with the same hostname. It then calls ExpireComputerPassword with
 * the date or with zero, and on success records history and a notification before setting the
 * reply message.
 */
using System;
using System.Text;
using System.Runtime.Serialization;
using System.Text.Json;
using zentenix.log;
using zentenix.http;
using zentenix.system;
using zentenix.system.ExtensionMethods;
using zentenix.activedirectory;
using zentenix.activedirectory.Computers;
using zentenix.resourcemanager;
using zentenix.system.Localization;
using zentenix.lapsui.configuration;
using zentenix.lapsui.db.LAPSDB.ActiveDirectory;
using zentenix.lapsui.db.LAPSDB.UserSettings;
using zentenix.lapsui.db.LAPSDB.Links;
using zentenix.lapsui.db.LAPSDB.History;
using zentenix.lapsui.service.Utilities;
using zentenix.lapsui.entra;
using zentenix.lapsui.service.Ajax.Passwords;

namespace zentenix.lapsui.service.JSON.Passwords
{
    [DResourceAttr("expirepassword.json", 2, 1)]
    [DataContract]
    internal class ResetComputerPassword : DynamicJSONResourceEx
    {
        [DataMember]
        public bool LimitExceeded { get; set; }

        [DataMember]
        public bool RequiresAuthorisation { get; set; }

        /// <summary>
        /// computerInfo stays null until the cache lookup succeeds. expiryDateUnadjusted keeps the
        /// time as typed, for the reply message, while expiryDate is its UTC form; a null
        /// expiryDate means expire now.
        /// </summary>
        private ComputerPostInfo computerInfo = null;
        private DateTime? expiryDateUnadjusted = null;
        private DateTime? expiryDate = null;

        public override void Initialize()
        {
            LimitExceeded = false;
            RequiresAuthorisation = false;
        }

        public override void ProcessPreAuthInputs()
        {
            base.ProcessPreAuthInputs();

            this.computerInfo = ComputerPostInfoCache.GetByPostId( Builder.RequestData, ComputerPostInfo.UserPasswordStatus.AccessGranted, Builder.Session.UserID );
        }

        /// <summary>
        /// Passes whenever base authorisation succeeds and computerInfo was resolved. LoadData
        /// relies on this, because it dereferences computerInfo without a check.
        /// </summary>
        public override bool Authorized()
        {
            if ( !base.Authorized() )
                return false;

            if ( this.computerInfo == null )
                return false;

            if ( ( UserObject.Settings & LAPSDB.ActiveDirectory.User.UserSetting.Administrator ) == LAPSDB.ActiveDirectory.User.UserSetting.Administrator )
                return true;

            return true;
        }

        public override void ProcessPostAuthInputs()
        {
            base.ProcessPostAuthInputs();

            // If the user has a persmission setting to allow for time/data expiry setting the get the date if it is passed in 

            if ( ActiveDirectory.GlobalAllowExpiryTime || 
                 ( UserObject.Settings & LAPSDB.ActiveDirectory.User.UserSetting.AllowExpiryTime ) == LAPSDB.ActiveDirectory.User.UserSetting.AllowExpiryTime )
            {
                // Without a datetime key, both dates stay null and the password expires
                // immediately.
                if ( Builder.RequestData.ContainsKey( "datetime" ) )
                {
                    // A missing timezone defaults to 0, so the entered time is read as UTC.
                    Int32 timezoneOffsetMinutes = Builder.RequestData.GetInt32( "timezone", 0 );
                    String isoDateTime = Builder.RequestData.GetString( "datetime", FilterType.Anything );

                    if ( String.IsNullOrWhiteSpace( isoDateTime ) == false )
                    {
                        try
                        {
                            // Only the exact form yyyy/MM/dd HH:mm is accepted. Anything else
                            // throws, is logged, and leaves both dates null.
                            expiryDateUnadjusted = DateTime.ParseExact( isoDateTime, "yyyy/MM/dd HH:mm", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None );
                            // DateTimeOffset's constructor throws for a Utc-kind value with a
                            // non-zero offset; Unspecified kind lets any offset be applied.
                            expiryDateUnadjusted = DateTime.SpecifyKind( expiryDateUnadjusted.Value, DateTimeKind.Unspecified );

                            // The posted offset has the opposite sign to the UTC offset, hence the
                            // negation: timezone -60 gives +01:00, so 10:00 entered becomes 09:00
                            // UTC.
                            TimeSpan offset = TimeSpan.FromMinutes( -timezoneOffsetMinutes );
                            DateTimeOffset localOffset = new DateTimeOffset( expiryDateUnadjusted.Value, offset );
                            expiryDate = localOffset.UtcDateTime;
                        }
                        catch ( Exception x )
                        {
                            Log.WriteException( "Exception parsing expiration date: {0} {1}", x, isoDateTime, timezoneOffsetMinutes );

                            expiryDateUnadjusted = null;
                            expiryDate = null;
                        }
                    }

                    if ( expiryDateUnadjusted != null && expiryDate != null )
                    {
                        this.expiryDate = this.expiryDate.Value.ToUniversalTime();

                        // A time that is past or current falls back to immediate expiry instead of
                        // rejecting the request.
                        if ( this.expiryDate <= DateTime.UtcNow )
                        {
                            Log.Write( "Expiry date {0} is in the past. Expiring immediately instead.", LogCat.Warning, this.expiryDate.Value.ToFormattedDateTime() );
                            this.expiryDate = null;
                        }
                        else if ( ( this.expiryDate.Value - DateTime.UtcNow ).TotalDays > ActiveDirectory.MaximumExpiryDays )
                        {
                            // A time too far ahead is capped at now plus MaximumExpiryDays instead
                            // of being rejected.
                            Log.Write( "Expiry date {0} is too far in the future (beyond the {1} day limit). Resetting to limit.", LogCat.Warning, this.expiryDate.Value.ToFormattedDateTime(), ActiveDirectory.MaximumExpiryDays );
                            this.expiryDate = DateTime.UtcNow.AddDays( ActiveDirectory.MaximumExpiryDays );
                        }
                    }
                }
            }
        }

        protected override void LoadData()
        {
            // Load the container

            ADContainer container = new ADContainer();

            // The container comes from the cached computer entry, not from a GUID posted with this
            // request.
            if ( container.LoadByGUID( this.computerInfo.ContainerIdentifier ) == false )
            {
                this.Message = Builder.GetLanguageString( "passwordReset_JSON_ComputerContainerNotFound" );
                return;
            }

            // Check the computer still exists

            String computerObjectGUID = null;

            DomainQueryConfig config = ActiveDirectory.DomainComputerQueryConfig( true );

            try
            {            
                String hostname;

                // The computerObjectGUID returned here, not the cached ComputerGUID, is what the
                // expiry call receives.
                if ( DomainComputer.GetComputerDetailsByGUID( this.computerInfo.ComputerGUID, container.DistinguishedName, out hostname, out computerObjectGUID, config ) == false )
                {
                    this.Message = Builder.GetLanguageString( "passwordReset_JSON_ComputerNotFound" );
                    return;
                }

                // Check the hostname hasn't changed. If this has changed, ComputerGUID may have been changed to a different computer by an attacker.

                if ( String.Equals( hostname, this.computerInfo.Hostname, StringComparison.InvariantCultureIgnoreCase ) == false )
                {
                    Log.Write( "Hostname mismatch when trying to expire password. Expected: " + this.computerInfo.Hostname + ", Found: " + hostname + ". The request was rejected.", LogCat.Error );

                    this.Message = Builder.GetLanguageString( "passwordReset_JSON_ComputerNotFound" );
                    return;
                }

                // Reset the password

                if ( this.expiryDate != null )
                    this.Result = DomainComputer.ExpireComputerPassword( computerObjectGUID, this.expiryDate.Value, config );
                else
                {
                    // Zero goes to the integer overload, the one GetComputerPassword calls with a
                    // minute count. This is the immediate-expiry case that the warning in
                    // ProcessPostAuthInputs refers to.
                    Int32 expireNow = 0;
                    this.Result = DomainComputer.ExpireComputerPassword( computerObjectGUID, expireNow, config );
                }
            }
            finally
            {
                config = null;
            }

            if ( this.Result )
            {
                // History and the notification record the cached hostname, which the check above
                // has matched to the directory's name.
                HistoryLog.Insert( HistoryAction.Reset, Builder.Session.UserID, Language.GetSystemString( "historyLog_Event_ResetPassword" ), this.computerInfo.Hostname, container.DistinguishedNameToPath() );
                NotificationAction.Reset( Builder.Session.UserID, container.ContainerID, this.computerInfo.Hostname );

                if ( this.expiryDate != null )
                {
                    // The message shows the time as the user entered it, in their own zone, not
                    // the UTC value sent to the directory.
                    this.Message = String.Format( Builder.GetLanguageString( "passwordReset_JSON_Success_DateTime" ), this.expiryDateUnadjusted.Value.ToFormattedDateTime() );
                }
                else
                    this.Message = Builder.GetLanguageString( "passwordReset_JSON_Success" );
            }
            else
                this.Message = Builder.GetLanguageString( "passwordReset_JSON_Failed" );
        }
    }
}
