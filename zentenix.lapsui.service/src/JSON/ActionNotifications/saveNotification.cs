/*
 * Two JSON endpoints manage a user's password notification subscriptions on directory containers.
 * CancelNotifications removes a batch of selected subscriptions and reports how many were removed.
 * It matches one list of container IDs by user ID and a second list by the user's email address.
 * SaveNotification handles a single container: it checks that the user has an email address and,
 * for non-administrators, that they have read access to the container, then either removes the
 * subscription or builds the settings flags, frequency and CC list from the posted form and saves
 * them. In both classes ProcessPostAuthInputs reads the request fields into instance fields that
 * LoadData then uses, so it has to run before LoadData.
 */
using System.Runtime.Serialization;

using zentenix.lapsui.db.LAPSDB.Links;
using zentenix.resourcemanager;
using zentenix.system.ExtensionMethods;
using zentenix.http;
using zentenix.lapsui.db.LAPSDB.UserSettings;
using zentenix.lapsui.configuration;
using System.Collections.Generic;
using System.Text;
using zentenix.lapsui.db.LAPSDB.ActiveDirectory;

namespace zentenix.lapsui.service.JSON.ActionNotifications
{
    [DResource("cancel-notification.json")]
    [DataContract]
    class CancelNotifications : DynamicJSONResourceEx
    {
        /// <summary>
        /// Container IDs posted as "pnotf-select"; each one is removed against the current user's
        /// ID.
        /// </summary>
        long[] personalNotificationContainerIds;
        /// <summary>
        /// Container IDs posted as "pnotf-add-select"; each one is removed against the user's email
        /// address rather than the user ID.
        /// </summary>
        long[] additionalNotificationContainerIds;

        public override void ProcessPostAuthInputs()
        {
            personalNotificationContainerIds = Builder.RequestData.GetIntArray("pnotf-select");
            additionalNotificationContainerIds = Builder.RequestData.GetIntArray("pnotf-add-select");
        }

        /// <summary>
        /// Adds no check of its own, so the outcome is exactly that of the base class.
        /// </summary>
        public override bool Authorized()
        {
            // Authorized for all users
            if (!base.Authorized())
            {
                return false;
            }

            return true;
        }

        protected override void LoadData()
        {
            // Either list may be null when its field was not posted. The request ends here only
            // when both lists are null or empty, and Result is left unset in that case.
            if (
                (personalNotificationContainerIds == null || personalNotificationContainerIds.Length == 0) &&
                (additionalNotificationContainerIds == null || additionalNotificationContainerIds.Length == 0)
                )
            {
                // Nothing to do
                Message = Builder.GetLanguageString("notifications_JSON_NoNotifications");
                return;
            }

            // Counts only removals for which RemoveNotification returned true, so IDs that match
            // nothing are not counted; five IDs selected with two matching gives 2.
            int count = 0;

            if (personalNotificationContainerIds != null)
            {
                foreach (long containerId in personalNotificationContainerIds)
                {
                    if (zentenix.lapsui.db.LAPSDB.UserSettings.Notifications.RemoveNotification(UserObject.UserID, containerId))
                    {
                        count++;
                    }
                }
            }

            if (additionalNotificationContainerIds != null)
            {
                foreach (long containerId in additionalNotificationContainerIds)
                {
                    if (zentenix.lapsui.db.LAPSDB.UserSettings.Notifications.RemoveNotification(UserObject.Email, containerId))
                    {
                        count++;
                    }
                }
            }

            // Result is true once the lists have been processed, even when nothing was removed;
            // only the message tells the two cases apart.
            Result = true;

            if (count == 0)
            {
                Message = Builder.GetLanguageString("notifications_JSON_NoNotificationsRemoved");

                return;
            }

            // The language string takes the removed count as its {0} argument.
            Message = string.Format(Builder.GetLanguageString("notifications_JSON_NotificationsRemoved"), count);
        }
    }

    [DResource("save-notification.json")]
    [DataContract]
    class SaveNotification : DynamicJSONResourceEx
    {
        /// <summary>
        /// Zero is the default when "container" is not posted, and LoadData treats it as an invalid
        /// container.
        /// </summary>
        long _containerID = 0;

        public override void ProcessPostAuthInputs()
        {
            _containerID = Builder.RequestData.GetInt64("container", 0, Request.PostDataType.Post);
        }

        /// <summary>
        /// As in CancelNotifications, the base class alone decides.
        /// </summary>
        public override bool Authorized()
        {
            // Authorized for all users
            if (!base.Authorized())
            {
                return false;
            }

            return true;
        }

        protected override void LoadData()
        {
            // A user without an email address is refused before any other check, for both saving
            // and removal.
            if (string.IsNullOrWhiteSpace(UserObject.Email))
            {
                Message = Builder.GetLanguageString("notifications_JSON_NoEmailAddress");

                return;
            }

            if (_containerID == 0)
            {
                Message = Builder.GetLanguageString("notifications_JSON_InvalidContainer");

                return;
            }

            // A user lacking the EditSettings flag is a non-administrator here. Such a user must
            // hold Read on the container and, when the configuration demands it, the ViewHistory
            // setting.
            if ((UserObject.Settings & LAPSDB.ActiveDirectory.User.UserSetting.EditSettings) != LAPSDB.ActiveDirectory.User.UserSetting.EditSettings) // Not administrator
            {
                ContainerPermission sufPerm = UserContainer.GetUserPermissionsByContainer(Builder.Session.UserID, this._containerID);

                if ((sufPerm & ContainerPermission.Read) == 0)
                {
                    Message = Builder.GetLanguageString("label_PermissionDenied");
                    return;
                }

                if (configuration.Security.ViewHistoryRequiredForNotifications && (UserObject.Settings & LAPSDB.ActiveDirectory.User.UserSetting.ViewHistory) != LAPSDB.ActiveDirectory.User.UserSetting.ViewHistory)
                {
                    Message = Builder.GetLanguageString("label_PermissionDenied");
                    return;
                }
            }

            // Only the presence of the "remove" key matters, not its value. The removal path skips
            // all the settings fields read below.
            bool remove = Builder.RequestData.ContainsKey("remove");

            if (remove)
            {
                // Only the value 1 extends the removal to child containers; a missing field
                // defaults to 0.
                bool removeFromChildren = Builder.RequestData.GetInt16("applyToChildren", 0, Request.PostDataType.Post) == 1;

                if (removeFromChildren)
                {
                    Notifications.RemoveNotificationsWithChildren(Builder.Session.UserID, this._containerID);
                }
                else
                {
                    Notifications.RemoveNotification(Builder.Session.UserID, this._containerID);
                }

                Message = Builder.GetLanguageString("notifications_JSON_Removed");
                Result = true;
                return;
            }

            bool not_OnRead = Builder.RequestData.GetInt16("cb-not-on-read", 0, Request.PostDataType.Post) == 1;
            bool not_OnReset = Builder.RequestData.GetInt16("cb-not-on-reset", 0, Request.PostDataType.Post) == 1;
            int frequency = Builder.RequestData.GetInt32("tb-max-freq", 0, Request.PostDataType.Post);
            string ccAddr = Builder.RequestData.GetString("tb-cc-addr");
            bool applyToChildren = Builder.RequestData.GetInt16("cb-apply-to-children", 0, Request.PostDataType.Post) == 1;

            // The accepted range is 2 to 1440; anything else becomes 30, including 0 from a
            // missing field and the value 1. So 1500 and 1 both give 30, while 60 is kept.
            if (frequency <= 1 || frequency > 1440)
            {
                frequency = 30;
            }

            // The frequency is stored in the session after range checking and before the save is
            // attempted, so it stays there even if the save fails.
            Builder.Session.SetSessionProperty("maxfreq", frequency);

            // Starts with no flags, and each ticked checkbox ORs in its flag. Both ticked gives
            // OnPasswordRead | OnPasswordReset; neither gives 0.
            Notifications.NotificationSettings ns = 0;

            if (not_OnRead)
            {
                ns |= Notifications.NotificationSettings.OnPasswordRead;
            }

            if (not_OnReset)
            {
                ns |= Notifications.NotificationSettings.OnPasswordReset;
            }

            if (string.IsNullOrWhiteSpace(ccAddr))
            {
                ccAddr = null;
            }
            else
            {
                // The configured recipient domains are one semicolon-separated string. When it is
                // blank, null is passed to SplitEmailAddressList instead of a list.
                string address = configuration.Email.AuthorisedRecipientDomains;
                string[] addressBookItems = null;

                if (!string.IsNullOrWhiteSpace(address))
                {
                    addressBookItems = address.Split(';');
                }

                IReadOnlyList<string> newAddresses = ccAddr.SplitEmailAddressList(addressBookItems);

                if (newAddresses == null || newAddresses.Count == 0)
                {
                    ccAddr = null;
                }
                else
                {
                    // Accepted addresses are stored as one semicolon-joined string. If none
                    // survive the split, the CC value is null, as for blank input.
                    ccAddr = string.Join(";", newAddresses);
                }
            }

            if (applyToChildren)
            {
                // Administrators use a separate child-applying call from ordinary users; both
                // calls receive the same settings.
                if ((UserObject.Settings & LAPSDB.ActiveDirectory.User.UserSetting.EditSettings) == LAPSDB.ActiveDirectory.User.UserSetting.EditSettings)
                {
                    // Administrator
                    if (Notifications.AddNotificationWithChildrenForAdmin(Builder.Session.UserID, this._containerID, ns, frequency, ccAddr))
                    {
                        Result = true;
                        Message = Builder.GetLanguageString("notifications_JSON_Saved");
                        return;
                    }
                }
                else
                {
                    // User
                    if (Notifications.AddNotificationWithChildren(Builder.Session.UserID, this._containerID, ns, frequency, ccAddr))
                    {
                        Result = true;
                        Message = Builder.GetLanguageString("notifications_JSON_Saved");
                        return;
                    }
                }
            }
            else 
            {
                if (Notifications.AddNotification(Builder.Session.UserID, this._containerID, ns, frequency, ccAddr))
                {
                    Result = true;
                    Message = Builder.GetLanguageString("notifications_JSON_Saved");
                    return;
                }
            }
            // Reached only when the chosen add call returned false.
            Message = Builder.GetLanguageString("notifications_JSON_Failed");
        }
    }
}
