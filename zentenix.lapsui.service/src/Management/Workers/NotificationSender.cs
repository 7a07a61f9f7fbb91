/*
 * Turns pending container notifications into one email per recipient address. Each run reads the
 * optional recipient domain list from configuration and loads pending notifications.
 * collateNotificationsByEmail groups them under the owner's address and under any additional
 * recipients that pass isValidAddress. RunWorkerTask then builds a NotificationEmail for each
 * group listing every action, sends it, and for groups tied to a user records the notified
 * container IDs. Legacy notification actions are cleared at the end of every run that is not
 * cancelled or stopped by an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using zentenix.lapsui.service.Email;
using zentenix.log;

using ConfigEmail = zentenix.lapsui.configuration.Email;
using LAPSUIDB = zentenix.lapsui.db.LAPSDB;

namespace zentenix.lapsui.service.Management.Workers
{
	internal class NotificationSender : ManagementWorkerTask
	{
		public override string Name
		{
			get
			{
				return "Notification Sender";
			}
		}
		public override string Key
		{
			get
			{
				return "NotificationSender";
			}
		}

		public NotificationSender() : base()
		{
			this.ExecuteFrequencyMins = 1;
			this.StartupDelayMins = 3;
		}

		/// <summary>
		/// A null domain list means no restriction, and every address passes. Matching is a
		/// case-insensitive suffix test on a whole domain label, so "example.com" does not match "badexample.com".
		/// </summary>
		private bool isValidAddress(string email, string[] requiredDomainList)
		{
			if (requiredDomainList != null)
			{
				var matchesDomain = false;
				foreach (var domain in requiredDomainList)
				{
					if (email.EndsWith(domain, StringComparison.OrdinalIgnoreCase))
					{
						// idx points at the character just before the matched suffix. It is -1
						// when the address equals the domain, and the idx >= 0 test keeps that
						// case from indexing out of range. Entries that begin with "@" or "."
						// already carry their own boundary, so they skip this check.
						var idx = email.Length - domain.Length - 1;
						if (domain.StartsWith("@") || domain.StartsWith(".") || (idx >= 0 && (email[idx] == '@' || email[idx] == '.')))
						{
							matchesDomain = true;
						}
					}
				}

				if (! matchesDomain)
				{
					WorkerLog("Email address for user '{0}' does not comply with restricted recipient domain list. Cannot send a notification to this address.", LogCat.Warning, email);
					return false;
				}

				return true;
			}

			return true;
		}

		private IReadOnlyDictionary<string, CollatedNotificationData> collateNotificationsByEmail(IReadOnlyList<LAPSUIDB.UserSettings.Notifications.ContainerNotifications> notifications, string[] requiredDomainList)
		{
			// Null or empty input returns an empty dictionary without calling isValidAddress.
			if (notifications == null || notifications.Count == 0)
			{
				return new Dictionary<string, CollatedNotificationData>();
			}

			var ret = new Dictionary<string, CollatedNotificationData>(StringComparer.OrdinalIgnoreCase);

			foreach (var notification in notifications)
			{
				// An address already in the dictionary passed validation when it was added, so it
				// is not checked again.
				if (ret.ContainsKey(notification.Email))
				{
					ret[notification.Email].Add(notification);

					// An entry created first for an additional recipient has UserID 0. When the
					// same address later owns a notification, that owner's NotificationUserID is
					// filled in, so RunWorkerTask can record the last notification for that user.
					if (ret[notification.Email].UserID == 0)
					{
						ret[notification.Email].UserID = notification.NotificationUserID;
					}
				}
				else
				{
					// An owner address that fails the domain check drops the whole notification,
					// including its additional recipients, through the continue below.
					if (!isValidAddress(notification.Email, requiredDomainList))
					{
						WorkerLog("Email address for user '{0}' does not comply with restricted recipient domain list. Cannot send a notification to this address.", LogCat.Warning, notification.Email);
						continue;
					}

					ret.Add(notification.Email, new CollatedNotificationData(notification.Email, notification.NotificationUserID, notification));
				}

				if (! string.IsNullOrWhiteSpace(notification.AdditionalRecipients))
				{
					// Additional recipients are stored with UserID 0, so no last-notification
					// update is made for them after sending unless the address also owns a
					// notification.
					foreach (var recipient in zentenix.system.ExtensionMethods.StringExtensions.SplitEmailAddressList(notification.AdditionalRecipients))
					{
						if (ret.ContainsKey(recipient))
						{
							ret[recipient].Add(notification);
						}
						else
						{
							if (!isValidAddress(recipient, requiredDomainList))
							{
								WorkerLog("Email address for additional recipient '{0}' does not comply with restricted recipient domain list. Cannot send a notification to this address.", LogCat.Warning, recipient);
							}
							else
							{
								ret.Add(recipient, new CollatedNotificationData(recipient, 0L, notification));
							}
						}
					}
				}
			}

			return ret;
		}

		/// <summary>
		/// Describes one outgoing email: the recipient address, the user whose last notification is
		/// updated after sending (0 for none), and every notification to list in it. The
		/// constructor seeds the list, so an instance holds at least one notification.
		/// </summary>
		private class CollatedNotificationData
		{
			public string Email
			{
				get;
				set;
			}

			public long UserID
			{
				get;
				set;
			}

			public List<LAPSUIDB.UserSettings.Notifications.ContainerNotifications> Notifications
			{
				get;
				set;
			} = new List<LAPSUIDB.UserSettings.Notifications.ContainerNotifications>();

			public CollatedNotificationData(string email, long userId, LAPSUIDB.UserSettings.Notifications.ContainerNotifications startingNotification)
			{
				this.Email = email;
				this.UserID = userId;
				this.Notifications.Add(startingNotification);
			}

			public void Add(LAPSUIDB.UserSettings.Notifications.ContainerNotifications notification)
			{
				this.Notifications.Add(notification);
			}
		}

		protected override void RunWorkerTask(CancellationToken cancellationToken)
		{
			WorkerLog("Checking for pending Notification Alerts....", LogCat.Information);

		   try
			{
				var notifications = LAPSUIDB.UserSettings.Notifications.LoadPending(100);
				var requiredDomains = ConfigEmail.AuthorisedRecipientDomains;
				string[] safeDomains = null;

				// With a blank setting safeDomains stays null and no domain restriction applies.
				// Example: "example.com; ;corp.local" becomes ["example.com", "corp.local"]. A
				// value made only of separators, such as ";", gives an empty array rather than
				// null, and isValidAddress then rejects every address.
				if (! string.IsNullOrWhiteSpace(requiredDomains))
				{
					// The configured list is separated by semicolons. Entries are trimmed and
					// empty entries are dropped.
					safeDomains = requiredDomains.Split(';').Select(d => d.Trim()).Where(d => d.Length > 0).ToArray();
				}

				if (notifications == null || notifications.Count == 0)
				{
					WorkerLog("No pending Notification Alerts found.", LogCat.Information);
				}
				else
				{
					WorkerLog("Sending {0} Notification Alerts.", LogCat.Information, notifications.Count);
					var language = zentenix.system.Localization.Language.GetSystemLanguage();
					var collatedInfo = collateNotificationsByEmail(notifications, safeDomains);

					foreach (var kvp in collatedInfo)
					{
						// Cancellation is checked before each email, and returning here also skips
						// the legacy clear at the end.
						if (cancellationToken.IsCancellationRequested)
						{
							return;
						}

						if (kvp.Value != null && kvp.Value.Notifications.Count > 0)
						{
							var notificationEmail = new NotificationEmail(language);

							notificationEmail.AddRecipient(kvp.Value.Email);

							foreach (var n in kvp.Value.Notifications)
							{
								// ReadPassword actions are labelled "Read Password", and every
								// other action type is labelled "Reset Password".
								notificationEmail.AddAction(n.ContainerID, n.ContainerName, n.ContainerDN, n.ActionUserDomain + "/" + n.ActionUsername, n.Hostname, (n.Type == zentenix.lapsui.db.LAPSDB.UserSettings.NotificationAction.ActionType.ReadPassword) ? "Read Password" : "Reset Password", ConfigHelpers.ToFormattedDateTime(n.ActionTime, true));
							}

							WorkerLog("Sending notification email to {0}.", LogCat.Information, kvp.Value.Email);

							try
							{
								var sentEmail = notificationEmail.Send();

								if (!sentEmail)
								{
									WorkerLog("Failed to send Notification email to {0}.", LogCat.Warning, kvp.Value.Email);
								}

								// This runs whether or not Send returned true; only an exception
								// from Send skips it. Duplicate container IDs are removed, so a
								// container with several actions is passed once.
								if (kvp.Value.UserID > 0)
								{
									LAPSUIDB.UserSettings.Notifications.UpdateLastNotification(kvp.Value.UserID, kvp.Value.Notifications.Select(x => x.ContainerID).Distinct().ToArray());
								}
							}
							catch (Exception ex)
							{
								// Catching here lets the remaining recipients still be processed
								// after one email throws.
								zentenix.log.Log.WriteException("Exception sending Notification email to {0}.", ex, kvp.Value.Email);
							}
						}
					}
				}

				// Runs after the sending loop, including on runs where nothing was pending.
				var deleted = LAPSUIDB.UserSettings.NotificationAction.Clear(1 * 24 * 60); // legacy action clear

				if (deleted > 0)
				{
					WorkerLog("Cleared {0} legacy notification actions.", LogCat.Information, deleted);
				}
			}
			catch (Exception ex)
			{
				zentenix.log.Log.WriteException("Exception processing Notification Alerts.", ex);
			}
		}
	}
}
