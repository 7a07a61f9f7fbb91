/*
 * Renders a modal dialog where a user sets e-mail notifications for one container. The container
 * id comes from the request key "c" and is stored before authorization. Authorization then lets
 * system administrators through, or users who hold Delegation on that container and, when Security
 * requires it, ViewHistorical. After authorization the user's saved notification for that
 * container is loaded, or a default one is built with a maximum frequency taken from the session,
 * falling back to 30. InitButtons and WriteBody read that object to choose the buttons and
 * pre-fill the fields, so ProcessPostAuthInputs must run before them.
 */
using System;
using zentenix.http;
using zentenix.http.Components;
using zentenix.http.Components.Forms;
using zentenix.http.Components.Icons;
using zentenix.http.DResource;
using DynamicBootstrapWindow = zentenix.http.DResource.DynamicBootstrapWindow;
using zentenix.lapsui.configuration;
using zentenix.lapsui.db.LAPSDB.Links;
using zentenix.lapsui.db.LAPSDB.UserSettings;
using zentenix.resourcemanager;
using zentenix.system.ExtensionMethods;
using Icon = zentenix.http.Components.Icons.LineAwesomeIcon;
using UserRole = zentenix.lapsui.db.LAPSDB.Links.ContainerPermission;

namespace zentenix.lapsui.service.Ajax.Notifications
{
    using Notifications = zentenix.lapsui.db.LAPSDB.UserSettings.Notifications;

    [DResourceAttr(AttrResourceName, 1, 1)]
    internal class ManageNotificationModal : DynamicBootstrapWindowEx
    {
        private const string AttrResourceName = "manage-notification.html";
        private const string ModalID = "modal-man-notification";
        private const string FormID = "frm-man-notification";
        /// <summary>
        /// Request key that carries the container id into the dialog; the form posts it back under
        /// ParameterContainer instead, through the hidden input.
        /// </summary>
        private const string ParameterContainerID = "c";
        private const string ParameterContainer = "container";
        private const string ParameterNotifyOnRead = "cb-not-on-read";
        private const string ParameterNotifyOnReset = "cb-not-on-reset";
        private const string ParameterMaxFrequency = "tb-max-freq";
        private const string ParameterCCAddress = "tb-cc-addr";
        private const string ParameterApplyToAllSubContainers = "cb-apply-to-children";
        /// <summary>
        /// Session key for a per-session default maximum frequency, used only when the user has no
        /// saved notification for the container.
        /// </summary>
        private const string SessionPropertyMaxFrequency = "maxfreq";
        /// <summary>
        /// These bounds go to the browser as the min and max of the frequency input;
        /// ProcessPostAuthInputs checks the same 1 to 1440 range with literal numbers.
        /// </summary>
        private const int MinimumFrequency = 1;
        private const int MaximumFrequency = 1440;

        /// <summary>
        /// Stays 0 unless the request carried "c", and the permission check and the notification
        /// load both use whatever value it holds.
        /// </summary>
        private long containerID;
        /// <summary>
        /// Null until ProcessPostAuthInputs runs; after that it holds either the stored record or
        /// an unsaved default.
        /// </summary>
        private Notifications containerNotification;

        #region Initialization
        public ManageNotificationModal() : base(ModalID, true) { }

        public override void Initialize()
        {
            base.Initialize();

            Title = Builder.GetLanguageString("notifications_Title");
        }

        protected override void SetupForm()
        {
            base.SetupForm();

            FormAttributes.ID = FormID;
        }

        /// <summary>
        /// The checks run in order: the base check first, then system administrators pass whatever
        /// their container permissions are; anyone else needs the Delegation flag on containerID
        /// and, while Security.ViewHistoryRequiredForNotifications is set, the ViewHistorical
        /// setting too. Example: a non-admin with Delegation but without ViewHistorical is refused
        /// only while that security option is on.
        /// </summary>
        public override bool Authorized()
        {
            if (!base.Authorized())
                return false;

            if (UserObject.Settings.HasFlag(LAPSDB.ActiveDirectory.User.UserSetting.SystemAdministrator)) return true;

            if (!UserContainer.GetUserPermissionsByContainer(Builder.Session.UserID, containerID).HasAnyFlag(UserRole.Delegation)) return false;

            // if we have history view required for notifications to function and the user has no history view permissions, send notification.
            if (Security.ViewHistoryRequiredForNotifications && !UserObject.Settings.HasFlag(LAPSDB.ActiveDirectory.User.UserSetting.ViewHistorical)) return false;

            return true;
        }

        /// <summary>
        /// containerID is set only when the key is present, so a missing key leaves it at 0, and
        /// the permission check and the load then use container 0.
        /// </summary>
        public override void ProcessPreAuthInputs()
        {
            if (!Builder.RequestData.ContainsKey(ParameterContainerID)) return;

            containerID = Builder.RequestData.GetInt64(ParameterContainerID);
        }

        /// <summary>
        /// Load is given the session user and containerID. When it returns false, the object is
        /// filled in here as a new notification with no settings flags and no last-notified time.
        /// </summary>
        public override void ProcessPostAuthInputs()
        {
            containerNotification = new Notifications();
            if (!containerNotification.Load(Builder.Session.UserID, containerID))
            {
                // Default frequency for when the session holds no usable value.
                int maxfreq = 30;
                if (Builder.Session.SessionPropertyExists(SessionPropertyMaxFrequency))
                {
                    try
                    {
                        maxfreq = Builder.Session.GetSessionProperty<int>(SessionPropertyMaxFrequency);
                        // Example: a stored 0 or 2000 is out of range, so it becomes 30 and 30 is
                        // written back to the session, and the next dialog reads a valid value
                        // without correcting it again.
                        if (maxfreq < 1 || maxfreq > 1440) // forces a reasonable frequency
                        {
                            maxfreq = 30;
                            Builder.Session.SetSessionProperty(SessionPropertyMaxFrequency, maxfreq);
                        }
                    }
                    catch (Exception)
                    {
                        // in this case. the session property exists but we have failed to load it. it's most likely bad data and we'll want to fix it.
                        maxfreq = 30; // provide a working default so the notifications dialog is still usable
                        Builder.Session.ClearSessionProperty(SessionPropertyMaxFrequency); // stops the system from using this erroneous data
                        // don't save the correct value as this is a failsafe for an error we've already handled, admin will need to address this issue now the record is removed
                    }
                }

                // Ties the default record to the same user and container keys that Load was called
                // with.
                containerNotification.ContainerID = containerID;
                containerNotification.UserID = Builder.Session.UserID;
                containerNotification.LastNotified = null;
                containerNotification.MaxFrequency = maxfreq;
                containerNotification.Settings = Notifications.NotificationSettings.None;
            }
        }
        #endregion

        #region Setup Component

        /// <summary>
        /// The save button is added only once a notification object exists. The remove button goes
        /// in the second slot only for a record with a positive NotificationID, which the default
        /// built in ProcessPostAuthInputs never assigns.
        /// </summary>
        protected override void InitButtons()
        {
            base.InitButtons();

            if (containerNotification != null)
            {
                Button button = new Button(Builder.HTMLContent, null)
                {
                    Icon = Icon.LASaveFloppy,
                    Style = Button.ButtonStyle.Primary,
                    Text = Builder.GetLanguageString("button_SaveChanges"),
                    Type = Button.ButtonType.Button
                };
                SetButton(ButtonSlot.Button1, button);

                if (containerNotification.NotificationID > 0)
                {
                    button = new Button(Builder.HTMLContent, new ComponentAttributes("btn-notification-delete"))
                    {
                        Icon = Icon.LATrash,
                        Style = Button.ButtonStyle.DangerOutline,
                        Text = Builder.GetLanguageString("button_RemoveNotification"),
                        Type = Button.ButtonType.Swap,
                    };
                    SetButton(ButtonSlot.Button2, button);
                }
            }
        }

        /// <summary>
        /// Lays out the form inside a padded div. Users without an e-mail address get only an
        /// explanatory paragraph and no fields; the early return still leaves the using block, so
        /// the div is disposed.
        /// </summary>
        protected override void WriteBody()
        {
            using (new Div(Builder.HTMLContent, new ComponentAttributes(null, null, ["px-4"])))
            {
                if (string.IsNullOrWhiteSpace(UserObject.Email))
                {
                    using (new Paragraph(Builder.HTMLContent))
                    {
                        Builder.HTMLContent.Append(Builder.GetLanguageString("notifications_NoEmailAddress"));
                    }
                    return;
                }
                using (new Paragraph(Builder.HTMLContent))
                {
                    Builder.HTMLContent.Append(Builder.GetLanguageString("notifications_Desc"));
                }

                // Hidden field that posts the container id back under "container", because the
                // incoming "c" key is not one of this form's fields.
                using (Input hc = new Input(Builder.HTMLContent, Input.InputType.Hidden, new ComponentAttributes(null, ParameterContainer)))
                {
                    hc.Value = containerID.ToString();
                }
                // The checkbox states mirror the NotifyOnRead and NotifyOnReset flags; a default
                // record has Settings None, so both start unchecked.
                using (Checkbox optOnRead = new Checkbox(Builder.HTMLContent, new ComponentAttributes(null, ParameterNotifyOnRead, ["mb-4"])))
                {
                    optOnRead.Checked = containerNotification.Settings.HasFlag(Notifications.NotificationSettings.NotifyOnRead);
                    optOnRead.Label = Builder.GetLanguageString("notifications_NotifyOnRead_Label");
                    optOnRead.Subtitle = Builder.GetLanguageString("notifications_NotifyOnRead_Desc");
                }

                using (Checkbox optOnReset = new Checkbox(Builder.HTMLContent, new ComponentAttributes(null, ParameterNotifyOnReset, ["mb-4"])))
                {
                    optOnReset.Checked = containerNotification.Settings.HasFlag(Notifications.NotificationSettings.NotifyOnReset);
                    optOnReset.Label = Builder.GetLanguageString("notifications_NotifyOnReset_Label");
                    optOnReset.Subtitle = Builder.GetLanguageString("notifications_NotifyOnReset_Desc");
                }

                Builder.HTMLContent.Append("<hr>");
                using (new FormGroup(Builder.HTMLContent))
                {
                    using (new Label(Builder.HTMLContent, ParameterMaxFrequency))
                    {
                        Builder.HTMLContent.Append(Builder.GetLanguageString("notifications_MaxFrequency"));
                    }
                    // Pre-filled with the current or default frequency. The required flag plus the
                    // min and max attributes let the browser reject values outside
                    // MinimumFrequency to MaximumFrequency before the form is sent.
                    using (Input maxFrequency = new Input(Builder.HTMLContent, Input.InputType.Number, new ComponentAttributes(ParameterMaxFrequency, ParameterMaxFrequency)))
                    {
                        maxFrequency.Required();
                        maxFrequency.Value = containerNotification.MaxFrequency.ToString();
                        maxFrequency.Attributes.AddCustomAttribute("min", MinimumFrequency.ToString());
                        maxFrequency.Attributes.AddCustomAttribute("max", MaximumFrequency.ToString());
                    }
                    using (SmallNote hc = new SmallNote(Builder.HTMLContent))
                    {
                        Builder.HTMLContent.Append(Builder.GetLanguageString("notifications_MaxFrequency_Desc"));
                    }
                }

                Builder.HTMLContent.Append("<hr>");
                using (new FormGroup(Builder.HTMLContent))
                {
                    using (new Label(Builder.HTMLContent, ParameterCCAddress))
                    {
                        Builder.HTMLContent.Append(Builder.GetLanguageString("notifications_CCAddr"));
                    }
                    // Shows AdditionalRecipients as stored; the default record built on a failed
                    // load never assigns it.
                    using (Input ccaddress = new Input(Builder.HTMLContent, Input.InputType.Text, new ComponentAttributes(ParameterCCAddress, ParameterCCAddress)))
                    {
                        ccaddress.Autocomplete = AutoCompleteValues.Email;
                        ccaddress.Value = containerNotification.AdditionalRecipients;
                    }
                    using (SmallNote hc = new SmallNote(Builder.HTMLContent))
                    {
                        Builder.HTMLContent.Append(Builder.GetLanguageString("notifications_CCAddr_Desc"));
                    }
                }

                Builder.HTMLContent.Append("<hr>");
                // No Checked value is set here, so this option is never pre-filled from the stored
                // notification.
                using (Checkbox applyToAll = new Checkbox(Builder.HTMLContent, new ComponentAttributes(null, ParameterApplyToAllSubContainers, ["mb-4"])))
                {
                    applyToAll.Label = Builder.GetLanguageString("notifications_ApplyToAllChildren");
                    applyToAll.Subtitle = Builder.GetLanguageString("notifications_ApplyToAllChildren_Desc");
                }
            }
        }
        #endregion
    }
}
