/*
 * Brings stored user and group records in line with the directory. Every stored account is looked
 * up by GUID in its own domain, and its fields are compared with the directory values: names for
 * groups, and also email address and display name for users. Changed fields are copied onto the
 * record, which is then saved with UpdateUserDetails. Cancellation stops the loop between
 * accounts, and the finishing message is still logged.
 */
using System;
using System.Threading;

using zentenix.activedirectory.Groups;
using zentenix.activedirectory.Users;
using zentenix.log;

using LAPSUIDB = zentenix.lapsui.db.LAPSDB;
using LAPSUIConfig = zentenix.lapsui.configuration.ActiveDirectory;

namespace zentenix.lapsui.service.Management.Workers
{
	internal class RenamedUserCheck : ManagementWorkerTask
	{
		public override string Name
		{
			get
			{
				return "Check for Renamed Users";
			}
		}
		public override string Key
		{
			get
			{
				return "RenamedUserCheck";
			}
		}

		public RenamedUserCheck() : base()
		{
			this.ExecuteFrequencyMins = 24 * 60;
			this.StartupDelayMins = 5;
			this.DesiredStartTime = new TimeSpan(00, 30, 00);
			this.DesiredStartTimeTolerance = 2;
			this.ForceRunOnServiceStartup = true;
		}

		protected override void RunWorkerTask(CancellationToken cancellationToken)
		{
			WorkerLog("Checking for renamed user accounts...", LogCat.Information);

			try
			{
				// An exception here, or any exception that escapes the loop, is caught by the
				// outer handler and ends the check for all remaining accounts.
				var users = LAPSUIDB.ActiveDirectory.User.All(true, true, true);

				for (var i = 0; i < users.Count; i++)
				{
					if (cancellationToken.IsCancellationRequested)
					{
						WorkerLog("Operation cancelled during Renamed User check.", LogCat.Information);
						break;
					}

					var updated = false;

					// The IsGroup bit decides which directory search is used. A record with that
					// flag set is treated as a group even when other flags are also set.
					if ((users[i].Settings & LAPSUIDB.ActiveDirectory.User.UserSetting.IsGroup) == LAPSUIDB.ActiveDirectory.User.UserSetting.IsGroup)
					{
						// The lookup uses the GUID rather than the name or distinguished name, so
						// renamed or moved objects are still found. A record that is not found is
						// logged and skipped without changes.
						var domainGroup = DomainGroup.FindGroupByGUID(users[i].Domain, users[i].GUID, LAPSUIConfig.DomainGroupQueryConfig(true));

						if (domainGroup == null)
						{
							WorkerLog("Failed to find group {0} in domain by its GUID.", zentenix.log.LogCat.Warning, users[i].DistinguishedName);
							continue;
						}

						// string.Compare with ignoreCase true means that a change in letter case
						// alone, such as "admin" to "Admin", does not count as a change.
						if (string.Compare(users[i].Username, domainGroup.Name, true) != 0)
						{
							WorkerLog("Group {0}'s username has changed from {1} to {2}.", zentenix.log.LogCat.Information, users[i].UserID, users[i].Username, domainGroup.Name);
							users[i].Username = domainGroup.Name;
							updated = true;
						}

						if (string.Compare(users[i].DistinguishedName, domainGroup.DistinguishedName, true) != 0)
						{
							WorkerLog("Group {0}'s distinguished name has changed from {1} to {2}.", zentenix.log.LogCat.Information, users[i].UserID, users[i].DistinguishedName, domainGroup.DistinguishedName);
							users[i].DistinguishedName = domainGroup.DistinguishedName;
							updated = true;
						}
					}
					else
					{
						// Users are checked on four fields (username, email, distinguished name
						// and display name), while groups above are checked on two.
						var domainUser = DomainUser.FindUserByGUID(users[i].Domain, users[i].GUID, LAPSUIConfig.DomainUserQueryConfig(true));

						if (domainUser == null)
						{
							WorkerLog("Failed to find user {0} in domain by its GUID.", zentenix.log.LogCat.Warning, users[i].DistinguishedName);
							continue;
						}

						if (string.Compare(users[i].Username, domainUser.Name, true) != 0)
						{
							WorkerLog("User {0}'s username has changed from {1} to {2}.", zentenix.log.LogCat.Information, users[i].UserID, users[i].Username, domainUser.Name);
							users[i].Username = domainUser.Name;
							updated = true;
						}

						if (string.Compare(users[i].Email, domainUser.Email, true) != 0)
						{
							WorkerLog("User {0}'s email address has changed from {1} to {2}.", zentenix.log.LogCat.Information, users[i].UserID, users[i].Email, domainUser.Email);
							users[i].Email = domainUser.Email;
							updated = true;
						}

						if (string.Compare(users[i].DistinguishedName, domainUser.DistinguishedName, true) != 0)
						{
							WorkerLog("User {0}'s distinguished name has changed from {1} to {2}.", zentenix.log.LogCat.Information, users[i].UserID, users[i].DistinguishedName, domainUser.DistinguishedName);
							users[i].DistinguishedName = domainUser.DistinguishedName;
							updated = true;
						}

						if (string.Compare(users[i].DisplayName, domainUser.DisplayName, true) != 0)
						{
							WorkerLog("User {0}'s display name has changed from {1} to {2}.", zentenix.log.LogCat.Information, users[i].UserID, users[i].DisplayName, domainUser.DisplayName);
							users[i].DisplayName = domainUser.DisplayName;
							updated = true;
						}
					}

					// Only records with at least one changed field are saved. The try here lets
					// one failed save be logged without ending the loop.
					if (updated)
					{
						try
						{
							users[i].UpdateUserDetails();
						}
						catch (Exception ex)
						{
							zentenix.log.Log.WriteException("Exception updating information for user " + users[i].DistinguishedName, ex);
						}
					}
				}
			}
			catch (Exception ex)
			{
				zentenix.log.Log.WriteException("Exception in User Rename Check.", ex);
			}

			// Also logged after a cancellation break and after an exception caught above.
			WorkerLog("Finished checking for renamed user accounts.", LogCat.Information);
		}
	}
}
