/*
 * Keeps the database's group-sourced users in step with Active Directory group membership. It
 * either hands groups to the queued updater or checks them directly under a process-wide lock. On
 * the direct path, each group's members are fetched from the directory. Database members missing
 * there are unlinked, and directory members are created, refreshed and linked. Users left with no
 * group link are then deleted. The lock is static, so direct runs from any instance never overlap;
 * a second caller waits up to 60 seconds and then gives up with an error log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using zentenix.activedirectory;
using zentenix.activedirectory.Groups;
using zentenix.lapsui.db.LAPSDB.ActiveDirectory;
using zentenix.lapsui.db.LAPSDB.Links;
using zentenix.log;

namespace zentenix.lapsui.db.Management.Users {
    public class DBGroupMembershipUpdater {
        //private
        private static readonly object _lockObject = new object();

        private int FullGroupUpdateOperationTimeout = 120000;

        /// <summary>
        /// Refreshes every group. With QueuedGroupMembersCheckEnabled, all groups are enqueued and
        /// the queued updater is started in the background with maxGroupsToDequeue 0. Its Dequeue
        /// treats 0 as no limit, so the whole queue goes in one pass. On that path
        /// cancellationToken and maxDegreeOfParallelism are not passed on, and the call returns at
        /// once. Otherwise all work runs on the caller's thread while the shared lock is held.
        /// </summary>
        public void UpdateGroupMembershipsFromActiveDirectory(DomainQueryConfig groupQueryConfig, CancellationToken cancellationToken, int maxDegreeOfParallelism) {
            if (groupQueryConfig.QueuedGroupMembersCheckEnabled) {
                foreach (User group in User.AllGroups()) {
                    // Enqueue ignores a group whose UserID is already waiting. Its -1 result when
                    // the queue lock is busy is not checked here, so such a group is simply not
                    // queued.
                    DBGroupMembershipUpdaterAsync.Enqueue(group);
                }

                DBGroupMembershipUpdaterAsync.RunAndDontWait(groupQueryConfig, 0);
                return;
            }

            bool taken = false;

            TimeSpan timeout = new TimeSpan(0, 0, 60);

            try {
                // Get an exclusive lock - failing that, fail, because we really don't want
                // the group processing running concurrently.

                Monitor.TryEnter(_lockObject, timeout, ref taken);

                // TryEnter sets taken only if the lock was acquired within the timeout. The
                // finally block uses taken so that Exit is called only by the owner, because
                // exiting a monitor the thread does not hold throws SynchronizationLockException.
                if (taken) {

                    // Check we have actual groups, no point running if we don't.
                    IReadOnlyList<User> groups = User.AllGroups();

                    // Even with no groups at all, the cleanup still runs, so users who existed
                    // only through groups that have since been removed get deleted.
                    if (groups == null || groups.Count == 0) {
                        Log.Write("No Active Directory Groups have been added.", LogCat.Warning);

                        // We should clear any existing students that only exist due to group membership.
                        // This allows us to remove students from the system if their groups are deleted.
                        RemoveUnlinkedUsers();

                        return;
                    }

                    // Groups are checked independently, so they run in parallel up to
                    // maxDegreeOfParallelism, and the token stops new iterations from starting.
                    ParallelOptions parallelOptions = new ParallelOptions() {
                        MaxDegreeOfParallelism = maxDegreeOfParallelism,
                        CancellationToken = cancellationToken
                    };

                    Parallel.For(0, groups.Count, parallelOptions, index => {
                        try {
                            // A failure in one group is logged and swallowed inside the iteration,
                            // so it does not end the loop for the other groups.
                            CheckGroup(groups[index], groupQueryConfig, cancellationToken);
                        } catch (Exception ex) {
                            Log.WriteException("Exception getting domain members of group {0}.", ex, groups[index].DistinguishedName);
                        }
                    });

                    // If it's cancelled, we probably want to avoid hammering the database further...
                    if (cancellationToken.IsCancellationRequested) {
                        // If cancellation arrives during the loop, Parallel.For throws
                        // OperationCanceledException, which the outer catch logs. In either case
                        // the cleanup is skipped, so no users are deleted on the strength of a
                        // partial run.
                        Log.Write("Operation cancelled before finishing.", LogCat.Warning);
                        return;
                    }

                    // We should clear any existing users that only exist due to group membership.
                    // This allows us to remove users from the system if they are removed from all groups.
                    RemoveUnlinkedUsers();

                } else {
                    // Nothing is checked and nothing is deleted; the log entry is the only sign of
                    // the failure.
                    Log.Write("Failed to achieve lock on Group Update operation in a reasonable amount of time - is a lengthy group update operation already underway?", LogCat.Error);
                }
            } catch (Exception ex) {
                Log.WriteException("Exception during Group Membership Update.", ex);
            } finally {
                groupQueryConfig = null;

                if (taken) Monitor.Exit(_lockObject);
            }
        }

        /// <summary>
        /// Refreshes one group. In queued mode the group is added to the shared queue and the
        /// queued updater starts in the background with its default of up to 10 groups per pass, so
        /// groups already waiting may be processed in the same run. Enqueue returns the queue
        /// length, which is at least 1 on success, or -1 when the lock is busy or an exception
        /// occurs.
        /// </summary>
        public void CheckSingleGroupMembershipFromActiveDirectory(User group, DomainQueryConfig groupQueryConfig) {
            if (groupQueryConfig.QueuedGroupMembersCheckEnabled) {
                int cnt = DBGroupMembershipUpdaterAsync.Enqueue(group);
                if (cnt > 0) {
                    Log.Write("Added group {0} to Group Membership Update queue, the queue currently has {1} items to process.", LogCat.Verbose, group.DistinguishedName, cnt);
                } else {
                    Log.Write("The group could not be added to the Group Membership Update queue at this time.", LogCat.Error);
                }

                Log.Write("Running Group Membership Updater in async mode.", LogCat.Verbose);
                // The updater is started even when enqueueing failed, so groups that were already
                // waiting still get processed.
                DBGroupMembershipUpdaterAsync.RunAndDontWait(groupQueryConfig);
                return;
            }

            bool taken = false;

            TimeSpan timeout = new TimeSpan(0, 0, 60);

            try {
                // Get an exclusive lock - failing that, fail, because we really don't want
                // the group processing running concurrently.

                Monitor.TryEnter(_lockObject, timeout, ref taken);

                if (taken) {

                    // Check we have actual groups, no point running if we don't.
                    IReadOnlyList<User> groups = User.AllGroups();

                    // Only the whole group list is tested for emptiness, not whether the passed
                    // group is in it. With no groups at all, the cleanup runs and the passed group
                    // is not checked.
                    if (groups == null || groups.Count == 0) {
                        Log.Write("No Active Directory Groups have been added.", LogCat.Warning);

                        // We should clear any existing students that only exist due to group membership.
                        // This allows us to remove students from the system if their groups are deleted.
                        RemoveUnlinkedUsers();

                        return;
                    }

                    // A default CancellationToken can never be cancelled, so this check runs both
                    // of its phases unless it throws.
                    CheckGroup(group, groupQueryConfig, new CancellationToken());

                    // We should clear any existing users that only exist due to group membership.
                    // This allows us to remove users from the system if they are removed from all groups.
                    RemoveUnlinkedUsers();

                } else {
                    Log.Write("Failed to achieve lock on Group Update operation in a reasonable amount of time - is a lengthy group update operation already underway?", LogCat.Error);
                }
            } catch (Exception ex) {
                Log.WriteException("Exception during Single Group Membership Check Operation.", ex);
            } finally {
                groupQueryConfig = null;

                if (taken) Monitor.Exit(_lockObject);
            }
        }

        /// <summary>
        /// Reconciles one group's database links with its directory membership in two phases.
        /// First, linked database users whose GUID is absent from the directory list are unlinked.
        /// Then each directory member is created or refreshed, and linked. A null member list means
        /// the lookup failed and leaves the group untouched, whereas an empty list unlinks
        /// everyone. Cancellation during the first phase returns before any additions; during the
        /// second it stops adding but still logs the totals.
        /// </summary>
        internal void CheckGroup(User group, DomainQueryConfig groupQueryConfig, CancellationToken cancellationToken) {
            System.Diagnostics.Stopwatch sw = new System.Diagnostics.Stopwatch();

            Log.Write("Checking group '{0}/{1}'.", LogCat.Informational, group.Domain, group.Username);

            // This writes to the caller's config object, so the zero timeout remains in effect for
            // later queries made with it after this method returns.
            groupQueryConfig.TimeoutMinutes = 0; // Don't timeout while querying a group.

            IReadOnlyList<zentenix.activedirectory.Users.DomainUser> groupMembers = DomainGroup.GetMembersByDistinguishedName(group.DistinguishedName, groupQueryConfig);

            // Check whether an error occurred or just no users in the group.

            if (groupMembers == null) {
                // Log failure in "GetMembersByDistinguishedName" function.
                return;
            }

            if (groupMembers.Count == 0) {
                Log.Write("Group '{0}/{1}' has no members.", LogCat.Informational, group.Domain, group.Username);
                // Users left with no group link here are only deleted later, when
                // RemoveUnlinkedUsers runs.
                UserGroup.UnlinkEveryoneFromGroup(group.UserID);
            } else {
                // Only GUIDs are compared, so an account renamed in the directory is still
                // recognised as the same member. The lowercasing has no effect on the match below,
                // which ignores case.
                string[] existingPickupGUIDList = groupMembers.Select(d => d.GUID.ToLowerInvariant()).ToArray();   // Get a list of all current users in the group.

                // These are the database users currently linked to this group, as opposed to the
                // directory's view in groupMembers.
                IReadOnlyList<User> allUsers = User.AllGroupMembers(group.UserID);

                // Check if any users are no longer in the group and unlink them.

                if (allUsers != null && allUsers.Count > 0) {
                    sw.Start();

                    Log.Write("Verifying existing users are still a member of the domain group...", LogCat.Informational);

                    long verifiedCount = 0;
                    long removedCount = 0;

                    foreach (User currentUser in allUsers) {
                        if (cancellationToken.IsCancellationRequested) {
                            return;
                        }
                            
                        // Example: if the directory lists A and B and the database links A and C,
                        // then A is counted as verified and C is unlinked. B is then added or
                        // linked in the second phase.
                        if (existingPickupGUIDList.Contains(currentUser.GUID, StringComparer.OrdinalIgnoreCase)) {
                            verifiedCount++;
                        } else {
                            Log.Write("User {0}/{1} is no longer a member of group {2}/{3}. Unlinking them.", LogCat.Warning, currentUser.Domain, currentUser.Username, group.Domain, group.Username);
                            UserGroup.Unlink(currentUser.UserID, group.UserID);

                            removedCount++;
                        }
                    }

                    allUsers = null;

                    sw.Stop();

                    Log.Write("Verified group members. {0} users verified, {1} users removed. Process took {2}ms.", LogCat.Informational, verifiedCount, removedCount, sw.ElapsedMilliseconds);
                }

                
                Log.Write("Adding new domain users found in group, and updating details of existing users...", LogCat.Informational);
                // Restart zeroes the elapsed time, so the second timing covers only the
                // add-and-update phase.
                sw.Restart();
                long addedUserCount = 0;
                long updatedUserCount = 0;

                foreach (zentenix.activedirectory.Users.DomainUser currentUser in groupMembers) {
                    if (cancellationToken.IsCancellationRequested) {
                        break;
                    }

                    // A null result means no database user has this GUID, so a new one is created.
                    User existingUser = User.FindUserByGUID(currentUser.GUID, true);

                    if (existingUser == null) {
                        Log.Write("New member found of group {0}/{1}: {2}/{3}.", LogCat.Informational, group.Domain, group.Username, currentUser.Domain, currentUser.Name);
                        // New users are flagged AddedFromGroup. On later checks this sends them to
                        // the branch that reapplies the group's settings.
                        User newUser = new User() {
                            Domain = currentUser.Domain,
                            Username = currentUser.Name,
                            DistinguishedName = currentUser.DistinguishedName,
                            GUID = currentUser.GUID,
                            Email = currentUser.Email,
                            Settings = User.UserSetting.AddedFromGroup | User.UserSetting.RememberLastContainer
                        };

                        // The settings are applied before Insert, so the inherited values are
                        // stored in the same write.
                        newUser.InheritSettings(group.Settings);

                        // If Insert fails, no link is created and the user is not counted as
                        // added.
                        if (!newUser.Insert()) {
                            Log.Write("Failed to insert new group user {0}. They may already exist.", LogCat.Error, currentUser.Name);
                        } else {
                            UserGroup.Link(newUser.UserID, group.UserID);
                            addedUserCount++;
                        }
                    } else if ((existingUser.Settings & User.UserSetting.AddedFromGroup) == User.UserSetting.AddedFromGroup) {
                        // ReinitialiseInheritedPermissions and InheritSettings each return whether
                        // they changed the user. Either one returning true, or a changed
                        // DistinguishedName or Email, leads to a single Update.
                        bool needsUpdating = existingUser.ReinitialiseInheritedPermissions();

                        // String.Compare with ignoreCase false is case-sensitive, so a change in
                        // letter case alone triggers an update.
                        if (String.Compare(existingUser.DistinguishedName, currentUser.DistinguishedName, false) != 0) {
                            existingUser.DistinguishedName = currentUser.DistinguishedName;
                            needsUpdating = true;
                        }

                        if (String.Compare(existingUser.Email, currentUser.Email, false) != 0) {
                            existingUser.Email = currentUser.Email;
                            needsUpdating = true;
                        }

                        if (existingUser.InheritSettings(group.Settings)) needsUpdating = true;

                        if (needsUpdating) {
                            if (!existingUser.Update()) {
                                Log.Write("Failed to update group user {0}", LogCat.Error, currentUser.Name);
                            }

                            // The counter goes up even when Update returned false, so the logged
                            // total counts attempts rather than successful writes.
                            updatedUserCount++;
                        }

                        // The user is linked on every check, whether or not any details changed.
                        UserGroup.Link(existingUser.UserID, group.UserID);
                    } else {
                        // Users who exist but were not added from a group keep their own settings.
                        // Only DistinguishedName and Email are refreshed, but the user is still
                        // linked to the group below.
                        bool needsUpdating = false;

                        if (String.Compare(existingUser.DistinguishedName, currentUser.DistinguishedName, false) != 0) {
                            existingUser.DistinguishedName = currentUser.DistinguishedName;
                            needsUpdating = true;
                        }

                        if (String.Compare(existingUser.Email, currentUser.Email, false) != 0) {
                            existingUser.Email = currentUser.Email;
                            needsUpdating = true;
                        }

                        if (needsUpdating) {
                            if (!existingUser.Update()) {
                                Log.Write("Failed to update group user {0}", LogCat.Error, currentUser.Name);
                            }

                            updatedUserCount++;
                        }


                        UserGroup.Link(existingUser.UserID, group.UserID);
                    }
                }

                sw.Stop();

                Log.Write("Finished verifying new and existing users. {0} users had details updated, {1} users added. Process took {2}ms.", LogCat.Informational, updatedUserCount, addedUserCount, sw.ElapsedMilliseconds);
            }
        }

        /// <summary>
        /// Deletes users left without any group link, using the count returned by
        /// UserGroup.DeleteUnlinkedGroupUsers. Exceptions are logged and swallowed, so the calling
        /// method carries on normally.
        /// </summary>
        internal void RemoveUnlinkedUsers() {
            Log.Write("Removing unlinked group members....", LogCat.Warning);

            try {
                int cnt = UserGroup.DeleteUnlinkedGroupUsers();

                if (cnt == 0) {
                    Log.Write("No unlinked group members were removed.", LogCat.Warning);
                } else {
                    Log.Write("{0} unlinked group members were removed.", LogCat.Warning, cnt);
                }
            } catch (Exception ex) {
                Log.WriteException("Exception deleting unlinked group users.", ex);
            }

        }

    }
}
