/*
 * Processes group membership updates from a shared in-process queue, so requests from many callers
 * are merged and handled in the background. Enqueue adds a group once per UserID. Run takes a
 * batch off the queue and looks up each group's directory members in parallel. It then applies
 * them to the database one group at a time, removes users left without group links, and calls
 * itself again while groups remain, up to MAX_ITERATIONS extra passes. The queue, its ID set and
 * the token source are static, so all callers share them. The volatile Running flag turns away a
 * new top-level run while one is in progress.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using zentenix.activedirectory;
using zentenix.activedirectory.Groups;
using zentenix.activedirectory.Users;
using zentenix.lapsui.db.LAPSDB.ActiveDirectory;
using zentenix.lapsui.db.LAPSDB.Links;
using zentenix.log;

namespace zentenix.lapsui.db.Management.Users {
    public static class DBGroupMembershipUpdaterAsync {
        /// <summary>
        /// Set for the duration of Run but checked only when iterations is 0, so the recursive
        /// passes of a running call get through.
        /// </summary>
        private static volatile bool Running = false;
        /// <summary>
        /// Caps recursion. Iterations 0 to 3 give at most four passes per call, which is 40 groups
        /// with the default batch of 10.
        /// </summary>
        private const int MAX_ITERATIONS = 3;
        /// <summary>
        /// Guards both GroupCheckIDList and GroupCheckQueue. Every accessor calls TryEnter without
        /// a timeout, so it fails at once rather than waiting when another thread holds the lock.
        /// </summary>
        private static readonly object QueueLockObject = new object();
        /// <summary>
        /// Holds the UserIDs of queued groups for fast duplicate checks. IDs are added and removed
        /// in step with GroupCheckQueue, so its Count equals the queue length.
        /// </summary>
        private static HashSet<long> GroupCheckIDList = new HashSet<long>();
        private static Queue<User> GroupCheckQueue = new Queue<User>();
        /// <summary>
        /// Created by the first Run and reused by every later run. Its token goes to the parallel
        /// lookups and to CheckGroup.
        /// </summary>
        private static CancellationTokenSource ThreadCancellationTokenSource;

        /// <summary>
        /// Starts RunAsync without awaiting it, so the caller returns at once and the task is
        /// dropped. Run logs its own exceptions.
        /// </summary>
        public static void RunAndDontWait(DomainQueryConfig groupQueryConfig, int maxGroupsToDequeue = 10, int maxDegreeOfParallelism = 10) {
            RunAsync(groupQueryConfig, maxGroupsToDequeue, maxDegreeOfParallelism).ConfigureAwait(false);
        }

        /// <summary>
        /// Synchronous top-level entry point. Iterations starts at 0, so the Running check applies.
        /// </summary>
        public static int Run(DomainQueryConfig groupQueryConfig, int maxGroupsToDequeue = 10, int maxDegreeOfParallelism = 10) {
            return Run(groupQueryConfig, maxGroupsToDequeue, 0, maxDegreeOfParallelism);
        }

        /// <summary>
        /// Runs Run on a thread-pool thread, so the awaiting caller's thread is not held during
        /// directory lookups.
        /// </summary>
        public static async Task RunAsync(DomainQueryConfig groupQueryConfig, int maxGroupsToDequeue = 10, int maxDegreeOfParallelism = 10) {
            await Task.Run(() => Run(groupQueryConfig, maxGroupsToDequeue, 0, maxDegreeOfParallelism));
        }

        /// <summary>
        /// Processes one batch, then recurses while groups remain, and returns the number of groups
        /// passed to CheckGroup summed over all passes. Example: with 25 groups queued and
        /// maxGroupsToDequeue 10, the passes take 10, 10 and 5, and the result is 25 if every
        /// lookup succeeded. With maxGroupsToDequeue of 0 or less, Dequeue takes everything and no
        /// recursion happens, so groups added during the run wait for the next call.
        /// </summary>
        public static int Run(DomainQueryConfig groupQueryConfig, int maxGroupsToDequeue, int iterations, int maxDegreeOfParallelism) {
            Log.Write($"Starting Group Membership Updater (Max Dequeue: {maxGroupsToDequeue}, Iteration: {iterations}, Max Parallelism: {maxDegreeOfParallelism})...", LogCat.Verbose);

            // Only top-level calls are refused. A refused call returns 0 and leaves the queue
            // alone, so its groups are handled by a later pass or a later call.
            if (Running && iterations == 0) {
                Log.Write("Group Membership Updater is already running, skipping this request.", LogCat.Verbose);
                return 0;
            }

            int updatedCount = 0;

            try {
                Running = true;

                if (ThreadCancellationTokenSource == null) {
                    ThreadCancellationTokenSource = new CancellationTokenSource();
                }

                // A maxGroupsToDequeue of 0 or less means no limit, both in this message and in
                // Dequeue.
                Log.Write("Running Group Membership Updater (Queued) for {0} groups.", LogCat.Informational, maxGroupsToDequeue <= 0 ? "an unlimited number of" : "up to " + maxGroupsToDequeue);

                // Dequeue also removes the groups' IDs from GroupCheckIDList, so these groups can
                // be enqueued again while they are being processed. An empty list, which includes
                // the case where the queue lock was busy, ends the pass with 0.
                IReadOnlyList<User> groupList = Dequeue(maxGroupsToDequeue);
                if (groupList == null || groupList.Count == 0) {
                    Log.Write("No groups to process in Group Membership Updater at this time.", LogCat.Verbose);
                    return updatedCount;
                }

                // Filled concurrently by the lookups. Only groups whose lookup returned a non-null
                // list are added, so a failed lookup leaves that group out of this pass, and it is
                // not put back on the queue.
                var groupMemberCollection = new ConcurrentDictionary<User, IReadOnlyList<DomainUser>>();

                ParallelOptions parallelOptions = new ParallelOptions() {
                    MaxDegreeOfParallelism = maxDegreeOfParallelism,
                    CancellationToken = ThreadCancellationTokenSource.Token
                };

                System.Diagnostics.Stopwatch sw = new System.Diagnostics.Stopwatch();

                try {
                    if (groupQueryConfig.MeasurePerformance) sw.Start();
                    
                    // Only the directory queries run in parallel; the database phase below is
                    // sequential.
                    Parallel.For(0, groupList.Count, parallelOptions, index => {
                        try {
                            IReadOnlyList<DomainUser> users = DomainGroup.GetMembersByDistinguishedName(groupList[index].DistinguishedName, groupQueryConfig);
                            if (users != null) {
                                groupMemberCollection.TryAdd(groupList[index], users);
                            }
                        } catch (Exception ex) {
                            Log.WriteException("Exception getting domain members of group {0}.", ex, groupList[index].DistinguishedName);
                        }
                    });

                    if (groupQueryConfig.MeasurePerformance) {
                        sw.Stop();
                        Log.Write($"Took {sw.ElapsedMilliseconds}ms to look up the membership of {groupList.Count} groups.", LogCat.Verbose);
                    } else {
                        Log.Write($"Finished looking up the membership of {groupList.Count} groups.", LogCat.Verbose);
                    }
                } catch (TaskCanceledException) {
                    Log.Write("Group membership lookup operation was cancelled prematurely.", LogCat.Verbose);
                    return 0;
                }

                // Reset clears the lookup timing, so the second measurement covers only the
                // database phase.
                sw.Reset();

                try {
                    if (groupQueryConfig.MeasurePerformance) sw.Start();
                    
                    // Dictionary enumeration order is unspecified, so groups are not necessarily
                    // applied in dequeue order. updatedCount counts each group handed to
                    // CheckGroup, even one that returned early on cancellation.
                    foreach (KeyValuePair<User, IReadOnlyList<DomainUser>> group in groupMemberCollection) {
                        CheckGroup(group.Key, group.Value, ThreadCancellationTokenSource.Token);
                        updatedCount++;
                    }

                    // After cancellation the cleanup and any further passes are skipped, and the
                    // count so far is returned.
                    if (ThreadCancellationTokenSource.IsCancellationRequested) {
                        Log.Write("Operation cancelled before finishing.", LogCat.Warning);
                        return updatedCount;
                    }

                    // Runs once per pass, after every group in the batch. A user who moved between
                    // two groups in the same batch is therefore relinked before unlinked users are
                    // deleted.
                    RemoveUnlinkedUsers();

                    if (groupQueryConfig.MeasurePerformance) {
                        sw.Stop();
                        Log.Write($"Took {sw.ElapsedMilliseconds}ms to update {groupMemberCollection.Count} groups in the database.", LogCat.Verbose);
                    } else {
                        Log.Write($"Finished updating {groupMemberCollection.Count} groups in the database.", LogCat.Verbose);
                    }
                } catch (Exception ex) {
                    // A failure in the database phase is logged, and the pass still goes on to the
                    // recursion check.
                    Log.WriteException("Exception processing group member update.", ex);
                }

                sw.Stop();

                // Count returns -1 when the queue lock is busy, which also stops recursion. Each
                // recursive call passes iterations plus one, so the Running check is skipped for
                // it.
                if (Count() > 0 && iterations < MAX_ITERATIONS) {
                    if (maxGroupsToDequeue > 0) {
                        updatedCount += Run(groupQueryConfig, maxGroupsToDequeue, iterations + 1, maxDegreeOfParallelism);
                    }
                }
            } catch (Exception ex) {
                Log.WriteException("Unhandled exception in Group Membership Updated.", ex);
            } finally {
                // Cleared in finally, so an exception does not leave the updater marked as
                // running.
                Running = false;
            }

            return updatedCount;
        }

        /// <summary>
        /// Reconciles one group's links using members already fetched by Run, so no directory query
        /// happens here. Run only stores non-null lists, so the null check below does not trigger
        /// on that path.
        /// </summary>
        private static void CheckGroup(User group, IReadOnlyList<DomainUser> groupMembers, CancellationToken cancellationToken) { 
               
            Log.Write("Checking group '{0}/{1}'.", LogCat.Informational, group.Domain, group.Username);

            System.Diagnostics.Stopwatch sw = new System.Diagnostics.Stopwatch();

            // Check whether an error occurred or just no users in the group.

            if (groupMembers == null) {
                // Log failure in "GetMembersByDistinguishedName" function.
                return;
            }

            if (groupMembers.Count == 0) {
                // An empty directory group unlinks all its database members. Unlike the direct
                // updater's version, nothing is logged here for the empty case.
                UserGroup.UnlinkEveryoneFromGroup(group.UserID);
            } else {
                // Matching below is by GUID and ignores case, so the lowercasing does not change
                // the result.
                string[] existingPickupGUIDList = groupMembers.Select(d => d.GUID.ToLowerInvariant()).ToArray();   // Get a list of all current users in the group.

                // These are the users the database currently links to this group, which is what
                // the directory list is checked against.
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
                            
                        // A linked user whose GUID is missing from the fetched list is unlinked.
                        // For example, with database links to X and Y and a directory list of X
                        // only, Y is unlinked.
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
                // Restart gives the add-and-update phase a timing of its own.
                sw.Restart();
                long addedUserCount = 0;
                long updatedUserCount = 0;

                foreach (DomainUser currentUser in groupMembers) {
                    if (cancellationToken.IsCancellationRequested) {
                        break;
                    }

                    // If no user has this GUID, a new user row is created below.
                    User existingUser = User.FindUserByGUID(currentUser.GUID, true);

                    if (existingUser == null) {
                        Log.Write("New member found of group {0}/{1}: {2}/{3}.", LogCat.Informational, group.Domain, group.Username, currentUser.Domain, currentUser.Name);
                        // The AddedFromGroup flag routes this user to the settings-inheriting
                        // branch on every later check.
                        User newUser = new User() {
                            Domain = currentUser.Domain,
                            Username = currentUser.Name,
                            DistinguishedName = currentUser.DistinguishedName,
                            GUID = currentUser.GUID,
                            Email = currentUser.Email,
                            Settings = User.UserSetting.AddedFromGroup | User.UserSetting.RememberLastContainer
                        };

                        // The group's settings are merged in before Insert, so the first write
                        // already carries them.
                        newUser.InheritSettings(group.Settings);

                        // A failed Insert leaves the user unlinked and uncounted.
                        if (!newUser.Insert()) {
                            Log.Write("Failed to insert new group user {0}. They may already exist.", LogCat.Error, currentUser.Name);
                        } else {
                            UserGroup.Link(newUser.UserID, group.UserID);
                            addedUserCount++;
                        }
                    } else if ((existingUser.Settings & User.UserSetting.AddedFromGroup) == User.UserSetting.AddedFromGroup) {
                        // The change flags from both permission calls, plus any changed
                        // DistinguishedName or Email, are combined so that a single Update is
                        // made.
                        bool needsUpdating = existingUser.ReinitialiseInheritedPermissions();

                        if (String.Compare(existingUser.DistinguishedName, currentUser.DistinguishedName, false) != 0) {
                            existingUser.DistinguishedName = currentUser.DistinguishedName;
                            needsUpdating = true;
                        }

                        // The comparison is case-sensitive, so an Email differing only in case is
                        // rewritten.
                        if (String.Compare(existingUser.Email, currentUser.Email, false) != 0) {
                            existingUser.Email = currentUser.Email;
                            needsUpdating = true;
                        }

                        if (existingUser.InheritSettings(group.Settings)) needsUpdating = true;

                        if (needsUpdating) {
                            if (!existingUser.Update()) {
                                Log.Write("Failed to update group user {0}", LogCat.Error, currentUser.Name);
                            }

                            // Counted even if Update returned false.
                            updatedUserCount++;
                        }

                        // Linked on every check, whether or not anything changed.
                        UserGroup.Link(existingUser.UserID, group.UserID);
                    } else {
                        // Users not added from a group keep their own settings; only
                        // DistinguishedName and Email are synced.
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


                        // The link is made even when nothing changed, so this user stays tied to
                        // the group.
                        UserGroup.Link(existingUser.UserID, group.UserID);
                    }
                }

                sw.Stop();

                Log.Write("Finished verifying new and existing users. {0} users had details updated, {1} users added. Process took {2}ms.", LogCat.Informational, updatedUserCount, addedUserCount, sw.ElapsedMilliseconds);
            }
        }

        

        /// <summary>
        /// Deletes users with no remaining group link and logs how many were removed. Exceptions
        /// are logged and swallowed, so Run carries on to its recursion check.
        /// </summary>
        private static void RemoveUnlinkedUsers() {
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

        /// <summary>
        /// Adds a group unless one with the same UserID is already waiting, and returns the queue
        /// length. For example, it returns 3 after adding to a queue of 2, or 2 when that group was
        /// already queued. It returns -1 when another thread holds the lock at that instant or an
        /// exception occurs, and in those cases the group is not queued.
        /// </summary>
        public static int Enqueue(User group) {
            bool holdingLock = false;

            try {
                Monitor.TryEnter(QueueLockObject, ref holdingLock);

                if (holdingLock) {
                    // Duplicates are judged by UserID, not by object identity, so a different User
                    // instance for the same group is still rejected.
                    if (GroupCheckIDList.Contains(group.UserID)) {
                        return GroupCheckQueue.Count; // Don't add it twice, but do return the current count.
                    }

                    GroupCheckIDList.Add(group.UserID);
                    GroupCheckQueue.Enqueue(group);
                    return GroupCheckQueue.Count;
                } else {
                    Log.Write("Failed to abtain exclusive lock when attempting to add group to the Group Membership Update Queue: {0}", LogCat.Error, group.DistinguishedName);
                    return -1;
                }
            } catch (Exception ex) {
                Log.WriteException("Exception enqueuing group membership check.", ex);
                return -1;
            } finally {
                if (holdingLock) {
                    Monitor.Exit(QueueLockObject);
                }
            }
        }

        /// <summary>
        /// Takes up to maxGroups groups from the front in FIFO order, or all of them when maxGroups
        /// is 0 or negative. Example: with 12 queued and maxGroups 10, ten are returned and two
        /// remain. If the lock is busy it returns an empty list instead of waiting, which Run
        /// treats as nothing to do.
        /// </summary>
        private static IReadOnlyList<User> Dequeue(int maxGroups = -1) {
            bool holdingLock = false;

            try {
                Monitor.TryEnter(QueueLockObject, ref holdingLock);

                if (holdingLock) {
                    List<User> groups = new List<User>();

                    while ((maxGroups <= 0 || groups.Count < maxGroups) && GroupCheckQueue.Count > 0) {
                        User group = GroupCheckQueue.Dequeue();
                        // Removing the ID at dequeue time means a request arriving while this
                        // group is being processed queues a fresh check instead of being dropped
                        // as a duplicate.
                        GroupCheckIDList.Remove(group.UserID);
                        groups.Add(group);
                    }

                    return groups;
                } else {
                    return new List<User>();
                }
            } catch (Exception ex) {
                Log.WriteException("Exception dequeueing group membership check groups.", ex);
                return new List<User>();
            } finally {
                if (holdingLock) {
                    Monitor.Exit(QueueLockObject);
                }
            }
        }

        /// <summary>
        /// Reads the size of the ID set, which equals the queue length. A result of -1 means the
        /// lock was busy or an exception occurred, so callers test for a value greater than 0
        /// rather than for non-zero.
        /// </summary>
        public static int Count() {
            bool holdingLock = false;

            try {
                Monitor.TryEnter(QueueLockObject, ref holdingLock);

                if (holdingLock) {
                    return GroupCheckIDList.Count;
                } else {
                    return -1;
                }
            } catch (Exception ex) {
                Log.WriteException("Exception counting group membership check groups.", ex);
                return -1;
            } finally {
                if (holdingLock) {
                    Monitor.Exit(QueueLockObject);
                }
            }
        }
    }
}
