using zentenix.log;
using System;
using System.Collections.Generic;
using System.Linq;

using zentenix.lapsui.db.LAPSDB.Links;
using zentenix.lapsui.db.LAPSDB.UserSettings;

namespace zentenix.lapsui.db.LAPSDB.ActiveDirectory
{
    /// <summary>
    /// Represents a simpler way to specify ownership for users that are
    /// being transitioned. Meant specifically to be used for user import
    /// functions.
    /// </summary>
    public class TransitionUser:User
    {
        /// <summary>
        /// A list of container GUIDs that the user should be allowed to work with.
        /// </summary>
        /// <remarks>
        /// <para>This should be a list of GUID strings that correspond to in-scope
        /// container objects, such as those in the <see cref="UserContainer"/>s.</para>
        /// <para>All linked containers are given the "ReadPasswords" and
        /// "ExpirePasswords" <see cref="ContainerPermission"/> values.</para>
        /// </remarks>
        public IReadOnlyList<string> AllowedGuids;

        /// <summary>
        /// An optional individual rate limit for the user's "Password Read" actions.
        /// </summary>
        public RateLimit ReadRateLimit;

        /// <summary>
        /// An optional individual rate limit for the user's "Password Reset" actions.
        /// </summary>
        public RateLimit ResetRateLimit;

        /// <summary>
        /// An optional list of specific computers that the user should be
        /// allowed to register on under the <see cref="SelfService"/> mechanism,
        /// versus needing an explicit container permission link.
        /// </summary>
        public List<SelfService> SelfServiceComputers;


        /// <summary>
        /// Adds a range of <see cref="TransitionUser"/> objects to the database.
        /// </summary>
        /// <param name="users">A readonly list of <see cref="TransitionUser"/> objects.</param>
        /// <returns>The number of added users if successful, otherwise <c>zero</c> if there's a problem.</returns>
        public static int InsertTransitionUsers(IReadOnlyList<TransitionUser> users)
        {
            // Null and empty input are both treated as nothing to do, return zero and are logged
            // as informational rather than as an error.
            if (users == null || users.Count == 0)
            {
                Log.Write("No users to transition.", LogCat.INFORMATIONAL);
                return 0;
            }

            Log.Write("Transitioning {0} users.", LogCat.DEBUG, users.Count);
            try
            {
                int count = 0;
                foreach(TransitionUser user in users)
                {
                    Log.Write("Transitioning user {0}/{1}.", LogCat.VERBOSE, user.Domain, user.Username);
                    // The later steps all key their rows on user.UserID, so they must run after
                    // the user itself has been inserted.
                    if (!user.Insert())
                    {
                        Log.Write("Failed to transition user {0}/{1}. Aborting operation.", LogCat.ERROR, user.Domain, user.Username);
                        // A failed user insert stops the whole import and returns zero. Users
                        // saved earlier in this loop stay saved, and their count is discarded.
                        return 0;
                    }

                    // A null or empty list simply means the user gets no container links.
                    if (user.AllowedGuids != null && user.AllowedGuids.Count > 0)
                    {
                        foreach(string guid in user.AllowedGuids)
                        {
                            // Every linked container gets both rights combined as flags. A failed
                            // link, such as an unknown GUID, is logged and skipped, and the user
                            // is still counted as added.
                            if (!UserContainer.LinkByGUID(user.UserID, guid, ContainerPermission.ReadPasswords | ContainerPermission.ExpirePasswords))
                            {
                                Log.Write("Failed to link user {0}/{1} to container with GUID {2}. Ignoring.", LogCat.INFORMATIONAL, user.Domain, user.Username, guid);
                            }
                        }
                    }
                    
                    if (user.ReadRateLimit != null)
                    {
                        // This writes the owner's ID into the caller's RateLimit object before
                        // saving it, so the object passed in is changed.
                        user.ReadRateLimit.UserID = user.UserID;
                        if (!user.ReadRateLimit.Insert())
                        {
                            Log.Write("Failed to save user {0}/{1} Password Read rate limit. Ignoring.", LogCat.INFORMATIONAL, user.Domain, user.Username);
                        }
                    }

                    if (user.ResetRateLimit != null)
                    {
                        user.ResetRateLimit.UserID = user.UserID;
                        if (!user.ResetRateLimit.Insert())
                        {
                            Log.Write("Failed to save user {0}/{1} Password Reset rate limit. Ignoring.", LogCat.INFORMATIONAL, user.Domain, user.Username);
                        }
                    }

                    if (user.SelfServiceComputers != null && user.SelfServiceComputers.Count > 0)
                    {
                        foreach(SelfService ss in user.SelfServiceComputers)
                        {
                            // Each SelfService entry is likewise changed in place to point at this
                            // user before it is inserted.
                            ss.UserID = user.UserID;
                            if (!ss.Insert())
                            {
                                Log.Write("Failed to save user {0}/{1} Self Service Computer {2}. Ignoring.", LogCat.INFORMATIONAL, user.Domain, user.Username, ss.Hostname);
                            }
                        }
                    }

                    // This counts the user even if some container links, rate limits or
                    // self-service computers failed to save, because those failures are only
                    // logged.
                    count++;
                }

                return count;
            }
            catch (Exception e)
            {
                Log.WriteException("Exception inserting transition users.", e);
                // An exception also returns zero, the same result as empty input or a failed user
                // insert. Callers can tell these cases apart only from the log.
                return 0;
            }
        }

    }
}
