/*
 * Brings stored Active Directory user and group records in line with the directory. Each active
 * record is looked up in its domain by GUID, and any changed name, email, distinguished name or
 * display name is logged and written back. All reads and writes share one SQLite connection and
 * one read-committed transaction, which is committed once after the loop. The transaction is
 * rolled back if the lock wait times out or any exception is thrown. A static lock shared by every
 * instance keeps two checks from running at the same time.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using zentenix.activedirectory;
using zentenix.activedirectory.Groups;
using zentenix.activedirectory.Users;
using zentenix.lapsui.db.common;
using zentenix.log;
using LAPS = zentenix.lapsui.db.LAPSDB;

namespace zentenix.lapsui.db.Management.Users
{
	public class DBUserRenameChecker
	{
		/// <summary>
		/// Takes separate query settings for user and group lookups. Cancellation stops the loop
		/// early but still commits the records already updated.
		/// </summary>
		public void CheckForRenamedUsers(DomainQueryConfig userQueryConfig, DomainQueryConfig groupQueryConfig, CancellationToken cancellationToken)
		{
			bool lockTaken = false;
			// Longest wait for the shared lock before the run gives up.
			TimeSpan timeout = new TimeSpan(0, 0, 60);

			using (System.Data.SQLite.SQLiteConnection conn = DatabaseSettings.GetConnection())
			{
				using System.Data.SQLite.SQLiteTransaction dbtransaction = conn.BeginTransaction(System.Data.IsolationLevel.ReadCommitted);
				try
				{
					// The ref flag becomes true only when the lock is acquired, so the finally
					// block releases only a lock this call holds. The transaction is already open
					// while waiting.
					System.Threading.Monitor.TryEnter(_lockObject, timeout, ref lockTaken);
					if (lockTaken)
					{
						// Users and groups arrive in one list, read on the same connection and
						// transaction that later writes them.
						IReadOnlyList<LAPS.ActiveDirectory.User> ActiveDirectoryUsersGroups = LAPS.ActiveDirectory.User.All(onlyActive: true, includeUsers: true, includeGroups: true, conn, dbtransaction);

						// The index advances only at the end of the else branch; cancellation
						// leaves through break instead.
						for (int i = 0; i < ActiveDirectoryUsersGroups.Count;)
						{
							if (cancellationToken.IsCancellationRequested)
							{
								Log.Write("Operation cancelled during Renamed User check.", LogCat.Warning);
								// After break, control still reaches the Commit below, so partial
								// updates are kept.
								break;
							}
							else
							{
								bool userModified = false;
								// The IsGroup bit picks the group lookup; records without it are
								// treated as users.
								if ((ActiveDirectoryUsersGroups[i].Settings & LAPS.ActiveDirectory.User.UserSetting.IsGroup) == LAPS.ActiveDirectory.User.UserSetting.IsGroup)
								{
									DomainGroup adGroup = DomainGroup.FindGroupByGUID(ActiveDirectoryUsersGroups[i].Domain, ActiveDirectoryUsersGroups[i].GUID, groupQueryConfig);
									if (adGroup == null)
									{
										// A record not found by GUID is left unchanged, and the
										// loop moves on.
										Log.Write(string.Format("Failed to find group {0} in domain by its GUID.", ActiveDirectoryUsersGroups[i].DistinguishedName), LogCat.Error);
									}
									else
									{
										// Pull new details and update existing record
										if (string.Compare(ActiveDirectoryUsersGroups[i].Username, adGroup.Name, true) != 0)
										{
											// The comparison above ignores case, so a change from
											// "abc" to "ABC" counts as no change and is not
											// written.
											Log.Write(string.Format("Group {0}'s username has changed from {1} to {2}.", ActiveDirectoryUsersGroups[i].UserID, ActiveDirectoryUsersGroups[i].Username, adGroup.Name), LogCat.Warning);
											ActiveDirectoryUsersGroups[i].Username = adGroup.Name;
											userModified = true;
										}
										if (string.Compare(ActiveDirectoryUsersGroups[i].DistinguishedName, adGroup.DistinguishedName, true) != 0)
										{
											Log.Write(string.Format("Group {0}'s distinguished name has changed from {1} to {2}.", ActiveDirectoryUsersGroups[i].UserID, ActiveDirectoryUsersGroups[i].DistinguishedName, adGroup.DistinguishedName), LogCat.Warning);
											ActiveDirectoryUsersGroups[i].DistinguishedName = adGroup.DistinguishedName;
											userModified = true;
										}
									}
								}
								else
								{
									DomainUser adUser = DomainUser.FindUserByGUID(ActiveDirectoryUsersGroups[i].Domain, ActiveDirectoryUsersGroups[i].GUID, userQueryConfig);
									if (adUser == null)
									{
										// As with groups, a missing user only produces a log
										// entry.
										Log.Write(string.Format("Failed to find user {0} in domain by its GUID.", ActiveDirectoryUsersGroups[i].DistinguishedName), LogCat.Error);
									}
									else
									{

										// Pull new details and update existing record
										if (string.Compare(ActiveDirectoryUsersGroups[i].Username, adUser.Name, true) != 0)
										{
											Log.Write(string.Format("User {0}'s username has changed from {1} to {2}.", ActiveDirectoryUsersGroups[i].UserID, ActiveDirectoryUsersGroups[i].Username, adUser.Name), LogCat.Warning);
											ActiveDirectoryUsersGroups[i].Username = adUser.Name;
											userModified = true;
										}
										if (string.Compare(ActiveDirectoryUsersGroups[i].Email, adUser.Email, true) != 0)
										{
											// With string.Compare, two nulls are equal, but a null
											// on one side only counts as a change.
											Log.Write(string.Format("User {0}'s email address has changed from {1} to {2}.", ActiveDirectoryUsersGroups[i].UserID, ActiveDirectoryUsersGroups[i].Email, adUser.Email), LogCat.Warning);
											ActiveDirectoryUsersGroups[i].Email = adUser.Email;
											userModified = true;
										}
										if (string.Compare(ActiveDirectoryUsersGroups[i].DistinguishedName, adUser.DistinguishedName, true) != 0)
										{
											Log.Write(string.Format("User {0}'s distinguished name has changed from {1} to {2}.", ActiveDirectoryUsersGroups[i].UserID, ActiveDirectoryUsersGroups[i].DistinguishedName, adUser.DistinguishedName), LogCat.Warning);
											ActiveDirectoryUsersGroups[i].DistinguishedName = adUser.DistinguishedName;
											userModified = true;
										}
										if (string.Compare(ActiveDirectoryUsersGroups[i].DisplayName, adUser.DisplayName, true) != 0)
										{
											Log.Write(string.Format("User {0}'s display name has changed from {1} to {2}.", ActiveDirectoryUsersGroups[i].UserID, ActiveDirectoryUsersGroups[i].DisplayName, adUser.DisplayName), LogCat.Warning);
											ActiveDirectoryUsersGroups[i].DisplayName = adUser.DisplayName;
											userModified = true;
										}
									}

								}
								// One database write per record, however many fields changed.
								if (userModified)
								{
									ActiveDirectoryUsersGroups[i].UpdateUserDetails(conn, dbtransaction);
								}
								++i;
							}
						}
						// Reached both when the list is exhausted and when cancellation breaks out
						// of the loop.
						dbtransaction.Commit();
					}
					else
					{
						Log.Write("Failed to achieve lock on User Rename Check operation in a reasonable amount of time - is a lengthy operation already underway?", LogCat.Error);
						// Nothing has been read or written yet, so the rollback only closes the
						// open transaction.
						dbtransaction.Rollback();
					}
				}
				catch (Exception ex)
				{
					Log.WriteException("Exception during User Rename Check. Rolling back changes.", ex);
					// Any failure discards every update made in this run, not just the one that
					// failed.
					dbtransaction.Rollback();
				}
				finally
				{
					userQueryConfig = null;

					// Skipped on timeout, because Monitor.Exit on an unheld lock would throw.
					if (lockTaken)
						System.Threading.Monitor.Exit(_lockObject);
				}
			}
		}

		/// <summary>
		/// Static, so the lock covers every instance in the process, not just one checker.
		/// </summary>
		private static readonly object _lockObject = new object();
	}
}
