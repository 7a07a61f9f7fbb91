using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using zentenix.log;
using zentenix.activedirectory.Computers;
using zentenix.lapsui.service.Utilities;
using zentenix.lapsui.db.LAPSDB.UserSettings;
using zentenix.lapsui.db.LAPSDB.Links;
using zentenix.lapsui.db.LAPSDB.Security;
using zentenix.system.ExtensionMethods;
using zentenix.lapsui.configuration;

namespace zentenix.lapsui.service.JSON.Passwords
{
#pragma warning disable CS0618 // Type or member is obsolete
    /// <summary>
    /// Serialised through DataContract, so only UPStatus, IsSelfService and Responses are added to
    /// whatever the base class writes.
    /// </summary>
    [DataContract]
    [Obsolete("Replace with GetUserContainerStatus")]
    internal class GetUserPasswordStatus : DynamicJSONResourceEx
    {
        /// <summary>
        /// These numeric values are what UPStatus carries to the client, so changing them changes
        /// the reply. Error is 10, which leaves a gap after 6.
        /// </summary>
        public enum UserPasswordStatus
        {
            PermissionDenied = 0,
            AccessGranted = 1,
            AuthorisationRequired = 2,
            AuthorisationPending = 3,
            AuthorisationDenied = 4,
            JustificationRequired = 5,
            RateLimitExceeded = 6,
            Error = 10
        };

        /// <summary>
        /// The outcome of looking up an authorisation request; GetStatus maps each value onto a
        /// UserPasswordStatus.
        /// </summary>
        private enum AuthRequestStatus
        {
            NotFound = 0,
            Pending = 1,
            Authorised = 2,
            Denied = 3
        }

        /// <summary>
        /// Holds one approve or deny decision. The responder and message are HTML-encoded before
        /// they are stored here.
        /// </summary>
        [DataContract]
        public class AuthorisationResponseDetail
        {
            [DataMember]
            public string Responder { get; set; }

            [DataMember]
            public bool Authorised { get; set; }

            [DataMember]
            public string Message { get; set; }
        }

        [DataMember]
        public int UPStatus { get; set; }

        [DataMember]
        public bool IsSelfService { get; set; }

        /// <summary>
        /// Stays null unless the request has at least one approved or denied response.
        /// </summary>
        [DataMember]
        public AuthorisationResponseDetail[] Responses;

        /// <summary>
        /// Both must be non-blank for Authorized to pass. GetStatus and GetAuthorisationStatus use
        /// them for every permission and request lookup.
        /// </summary>
        private String computerGuid = null;
        private String containerGuid = null;

        public override void ProcessPreAuthInputs()
        {
            base.ProcessPreAuthInputs();
        }

        /// <summary>
        /// No permission check happens here; permissions are evaluated in GetStatus so that the
        /// reply can say why access is missing.
        /// </summary>
        public override bool Authorized()
        {
            if ( !base.Authorized() )
                return false;

            if ( String.IsNullOrWhiteSpace( containerGuid ))
            {
                Log.Write( "Password requested without computer container information.", LogCat.Error );
                return false;
            }

            if ( String.IsNullOrWhiteSpace( computerGuid ))
            {
                Log.Write( "Password requested without computer information.", LogCat.Error );
                return false;
            }

            return true;
        }

        /// <summary>
        /// Registers a read attempt with the rate limiter. It returns true only when the register
        /// reports the limit exceeded, and fills title and message only in that case; otherwise
        /// both stay null.
        /// </summary>
        private bool RateLimitExceeded( out String message, out String title )
        {
            title = null;
            message = null;

            TimeSpan timeToReset = TimeSpan.Zero;

            if ( RateLimitRegister.Register( Builder.Session.UserID, RateLimit.RateLimitType.ReadPassword, out timeToReset ) == RateLimitRegister.RegisterReturn.NotRegisteredLimitExceeded )
            {
                title = Builder.GetLanguageString( "passwordRead_JSON_RateLimit_Exceeded", false );
                message = Builder.GetLanguageString( "passwordRead_RateLimit_Exceeded", false );

                // The largest non-zero unit picks the wait format, so 3 hours 10 minutes uses
                // WaitHours. A zero or negative span adds nothing.
                if ( timeToReset != TimeSpan.Zero &&
                     timeToReset.TotalMilliseconds > 0 )
                {
                    if ( timeToReset.Days > 0 )
                        message += " " + String.Format( Builder.GetLanguageString( "passwordRead_RateLimit_WaitDays", false ), timeToReset );
                    else if ( timeToReset.Hours > 0 )
                        message += " " + String.Format( Builder.GetLanguageString( "passwordRead_RateLimit_WaitHours", false ), timeToReset );
                    else
                        message += " " + String.Format( Builder.GetLanguageString( "passwordRead_RateLimit_WaitMinutes", false ), timeToReset );
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Finds the user's request for this computer, of the self-service or the standard type,
        /// and condenses its responses into a single AuthRequestStatus.
        /// </summary>
        private AuthRequestStatus GetAuthorisationStatus( bool isSelfService, out String message, out String title )
        {
            title = null;
            message = null;

            AuthorisationRequest request =
                AuthorisationRequest.GetForComputer( Builder.Session.UserID,
                                                                       computerGuid,
                                                                       true,
                                                                       isSelfService
                                                                       ? AuthorisationRequest.RequestType.SelfService
                                                                       : AuthorisationRequest.RequestType.Standard );

            // With no request yet, title and message stay null, and GetStatus maps NotFound to
            // AuthorisationRequired.
            if ( request == null )
                return AuthRequestStatus.NotFound;

            if ( request.Responses != null &&
                 request.Responses.Count > 0 )
            {
                Log.Write( "User has received {0} responses for authorisation.", LogCat.Trace, request.Responses.Count );

                bool authorised = false;
                bool rejected = false;

                List< AuthorisationResponseDetail > responses = new List< AuthorisationResponseDetail >();

                foreach ( AuthorisationResponse response in request.Responses )
                {
                    // Responses still at None, or only at SentEmail, carry no decision and are
                    // ignored.
                    if ( response.ResponseStatus == AuthorisationResponse.Status.None ||
                         response.ResponseStatus == AuthorisationResponse.Status.SentEmail )
                        continue;

                    if ( response.ResponseStatus == AuthorisationResponse.Status.Approved )
                    {
                        authorised = true;

                        AuthorisationResponseDetail detail = new AuthorisationResponseDetail();
                        detail.Responder = response.ResponderUsername.HTMLEncode();
                        detail.Authorised = true;
                        detail.Message = response.Message.HTMLEncode();

                        responses.Add( detail );
                    }
                    else if ( response.ResponseStatus == AuthorisationResponse.Status.Denied )
                    {
                        rejected = true;

                        AuthorisationResponseDetail detail = new AuthorisationResponseDetail();
                        detail.Responder = response.ResponderUsername.HTMLEncode();
                        detail.Authorised = false;
                        detail.Message = response.Message.HTMLEncode();

                        responses.Add( detail );
                    }
                }

                if ( responses.Count > 0 )
                    Responses = responses.ToArray();

                // A single denial outweighs any number of approvals: two approvals and one denial
                // give Denied.
                if ( rejected )
                {
                    title = Builder.GetLanguageString( "authorisationRequest_Status_Denied", false );
                    message = Builder.GetLanguageString( "passwordRead_Request_Denied", false );
                    return AuthRequestStatus.Denied;
                }
                else if ( authorised )
                {
                    // An approved request has its expiry moved by the configured number of minutes
                    // each time its status is checked here. Title and message stay null.
                    request.UpdateExpiry( Security.RequestAuthorisationExpiresAfterMins );
                    return AuthRequestStatus.Authorised;
                }
            }

            // Reached when there are no responses or only undecided ones, so a request whose
            // entries are all SentEmail reports Pending.
            title = Builder.GetLanguageString( "authorisationRequest_Status_Pending", false );
            message = Builder.GetLanguageString( "passwordRead_Request_NotYetAuthorised", false );

            return AuthRequestStatus.Pending;
        }

        /// <summary>
        /// Checks run in a fixed order and the first match wins. An administrator therefore
        /// bypasses the rate limiter, and a user holding PasswordRead never reaches the
        /// authorisation or self-service paths.
        /// </summary>
        private UserPasswordStatus GetStatus( out String message, out String title )
        {
            title = null;
            message = null;

            // If the user is in an administrative role, access is always granted.

            if ( ( UserObject.Settings & LAPSDB.ActiveDirectory.User.UserSetting.Administrator ) == LAPSDB.ActiveDirectory.User.UserSetting.Administrator )
                return UserPasswordStatus.AccessGranted;

            // if the rate limiter has been exceeded don't bother going through the custom security access check.

            if ( RateLimitExceeded( out message, out title ) )
                return UserPasswordStatus.RateLimitExceeded;

            // Check for standard permission

            ContainerPermission permission = UserContainer.GetUserPermissionsByContainerGuid( UserObject.UserID, containerGuid );

            // PasswordRead takes precedence: if it and PasswordReadWithAuthorisation are both set,
            // no authorisation request is needed.
            if ( ( permission & ContainerPermission.PasswordRead ) == ContainerPermission.PasswordRead )
            {
                if ( ( permission & ContainerPermission.Justification ) == ContainerPermission.Justification )
                {
                    // Justification counts only once it is registered in the session's
                    // justification cache for this container and computer. A missing cache means
                    // none has been given yet.
                    SessionProperties.JustificationCache justificationCache = Builder.Session.GetSessionProperty<SessionProperties.JustificationCache>( "justification-cache", null );

                    if ( justificationCache == null )
                        return UserPasswordStatus.JustificationRequired;

                    if ( justificationCache.IsRegistered( containerGuid, computerGuid, false ) == false )
                        return UserPasswordStatus.JustificationRequired;

                    return UserPasswordStatus.AccessGranted;
                }
                else
                    return UserPasswordStatus.AccessGranted;
            }
            else if ( ( permission & ContainerPermission.PasswordReadWithAuthorisation ) == ContainerPermission.PasswordReadWithAuthorisation )
            {
                // Both NotFound and the switch default give AuthorisationRequired, so any other
                // status still asks for authorisation.
                AuthRequestStatus requestStatus = GetAuthorisationStatus( false, out message, out title );

                switch ( requestStatus )
                {
                    case AuthRequestStatus.Authorised:
                        return UserPasswordStatus.AccessGranted;
                    case AuthRequestStatus.Pending:
                        return UserPasswordStatus.AuthorisationPending;
                    case AuthRequestStatus.Denied:
                        return UserPasswordStatus.AuthorisationDenied;
                    case AuthRequestStatus.NotFound:
                        return UserPasswordStatus.AuthorisationRequired;
                    default:
                        return UserPasswordStatus.AuthorisationRequired;
                }
            }
            else
            {
                // See if the user has permission through the Self Service method.

                SelfService selfService = SelfService.GetSelfServiceComputerForUserWithContainerGUID( Builder.Session.UserID, computerGuid, containerGuid, false );

                // A Self-Service registration for this user, computer and container marks the
                // reply as self-service. A positive AuthoriserID means an authoriser must approve
                // first.
                if ( selfService != null )
                {
                    Log.Write( "User is registered as a Self-Service user for this computer.", LogCat.Trace );

                    IsSelfService = true;

                    if ( selfService.AuthoriserID > 0 )
                    {
                        Log.Write( "Self-Service user requires authorisation.", LogCat.Trace );

                        AuthRequestStatus requestStatus = GetAuthorisationStatus( true, out message, out title );

                        switch ( requestStatus )
                        {
                            case AuthRequestStatus.Authorised:
                                return UserPasswordStatus.AccessGranted;
                            case AuthRequestStatus.Pending:
                                return UserPasswordStatus.AuthorisationPending;
                            case AuthRequestStatus.Denied:
                                return UserPasswordStatus.AuthorisationDenied;
                            case AuthRequestStatus.NotFound:
                                return UserPasswordStatus.AuthorisationRequired;
                            default:
                                return UserPasswordStatus.AuthorisationRequired;
                        }
                    }
                    else
                    {
                        Log.Write( "Self-Service user does not require authorisation.", LogCat.Trace );
                        return UserPasswordStatus.AccessGranted;
                    }
                }
                else
                {
                    // Both conditions are needed: the user's SelfServiceManagedBy setting, and the
                    // directory reporting this user as the computer's ManagedBy. The setting is
                    // tested first, so the directory query is skipped when the setting is off.
                    if ( ( UserObject.Settings & LAPSDB.ActiveDirectory.User.UserSetting.SelfServiceManagedBy ) == LAPSDB.ActiveDirectory.User.UserSetting.SelfServiceManagedBy &&
                         DomainComputer.IsComputerManagedByUser( computerGuid, UserObject.DistinguishedName, ActiveDirectory.DomainComputerQueryConfig( true ) ) )
                    {
                        Log.Write( "User is the registered ManagedBy user for this computer and has Self Service Managed By enabled.", LogCat.Trace );

                        IsSelfService = true;

                        // The SelfServiceManagedByWithAuth setting decides whether a self-service
                        // authorisation request is required.
                        if ( ( UserObject.Settings & LAPSDB.ActiveDirectory.User.UserSetting.SelfServiceManagedByWithAuth ) == LAPSDB.ActiveDirectory.User.UserSetting.SelfServiceManagedByWithAuth )
                        {
                            Log.Write( "Self-Service user requires authorisation.", LogCat.Trace );

                            switch ( GetAuthorisationStatus( true, out message, out title ) )
                            {
                                case AuthRequestStatus.Authorised:
                                    return UserPasswordStatus.AccessGranted;
                                case AuthRequestStatus.Pending:
                                    return UserPasswordStatus.AuthorisationPending;
                                case AuthRequestStatus.Denied:
                                    return UserPasswordStatus.AuthorisationDenied;
                                case AuthRequestStatus.NotFound:
                                    return UserPasswordStatus.AuthorisationRequired;
                                default:
                                    return UserPasswordStatus.AuthorisationRequired;
                            }
                        }
                        else
                        {
                            Log.Write( "Self-Service user does not require authorisation.", LogCat.Trace );
                            return UserPasswordStatus.AccessGranted;
                        }
                    }

                    // Reached only when no earlier path granted access or gated it behind
                    // authorisation.
                    title = Builder.GetLanguageString( "label_PermissionDenied", false );
                    message = Builder.GetLanguageString( "label_PermissionDenied_NoAccessToResource", false );

                    return UserPasswordStatus.PermissionDenied;
                }
            }
        }

        /// <summary>
        /// Starts from success with the message "OK". The title and message from GetStatus replace
        /// these only when non-blank, so a plain AccessGranted keeps "OK".
        /// </summary>
        protected override void LoadData()
        {
            Result = true;
            Message = "OK";

            try
            {
                String title = null;
                String message = null;

                UPStatus = (Int32)GetStatus( out message, out title );

                if ( !String.IsNullOrWhiteSpace( title ) )
                    Title = title;

                if ( !String.IsNullOrWhiteSpace( message ) )
                    Message = message;
            }
            catch ( Exception x )
            {
                // Any exception is reported as status Error (10), with Result false and a generic
                // system error message.
                Log.WriteException( "Exception checking User Password Status.", x );

                UPStatus = (Int32)UserPasswordStatus.Error;
                Result = false;
                Message = Builder.GetLanguageString( "error_SystemError", false );
            }
        }
    }
#pragma warning restore CS0618 // Type or member is obsolete
}
