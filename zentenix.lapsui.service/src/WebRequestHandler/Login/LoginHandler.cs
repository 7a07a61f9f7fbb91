/*
 * Authenticates a web login and then decides whether the user may use the service. The identity
 * comes either from Windows-integrated authentication on the listener context or from posted form
 * credentials checked against the directory. Access is granted when the user has their own stored
 * record (explicit), or else through membership of a stored group, verified by GUID against the
 * directory (implicit). ProcessLogin hands the resolved identity to UserIsExplicitOrImplicit,
 * which throws UnauthorizedAccessException when neither check succeeds; ProcessLogin turns that
 * into false. IsTwoFactorRequired works separately on an existing session.
 */
using ITfoxtec.Identity.Saml2.Schemas;
using ITfoxtec.Identity.Saml2.Schemas.Metadata;
using ITfoxtec.Identity.Saml2.Http;
using ITfoxtec.Identity.Saml2;
using System;
using System.Net;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using System.Security.Principal;
using zentenix.http;
using zentenix.http.Request;
using zentenix.system.ExtensionMethods;
using zentenix.activedirectory;
using zentenix.lapsui.configuration;
using zentenix.lapsui.db.LAPSDB.ActiveDirectory;
using UserWithGroups = zentenix.lapsui.db.LAPSDB.ActiveDirectory.User.UserWithGroups;
using zentenix.activedirectory.Groups;
using zentenix.lapsui.db.LAPSDB.Links;
using zentenix.lapsui.service.Management;
using zentenix.activedirectory.Users;
using zentenix.log;
using zentenix.lapsui.db.LAPSDB.Security;
using zentenix.resourcemanager;
using LapsSuiConfiguration = zentenix.lapsui.configuration;

namespace zentenix.lapsui.service.WebRequestHandler.Login
{
	internal static class LoginHandler
	{
		private static DateTime _lastLoginFailGroupRefresh = DateTime.MinValue;

		/// <summary>
		/// A context identity that is already authenticated takes precedence, so the form fields
		/// are ignored when it is present. If neither source applies, authenticationType keeps its
		/// default, username stays null and the method returns false.
		/// </summary>
		public static bool ProcessLogin(HttpListenerContext context, RequestData requestData, out User userObj, out AuthenticationMethodTypes authenticationType)
		{
			userObj = null;

			string username = null;
			string domain = null;
			authenticationType = default(AuthenticationMethodTypes);

			if (context.User != null && context.User.Identity != null && context.User.Identity.IsAuthenticated)
			{
				username = context.User.Identity.Name;
				// Splits the identity name into domain and user parts, overwriting username with
				// the user part.
				username.SplitUsername(out domain, out username);
				string unshortenedDomain = null;
				if (!DomainHelper.UnshortenDomain(domain, out unshortenedDomain,
					LapsSuiConfiguration.ActiveDirectory.EnableMultiForestAuthentication,
					LapsSuiConfiguration.ActiveDirectory.DomainUserQueryConfig()))
				{
					// A named domain that cannot be expanded is refused; only a missing domain falls
					// back to the default domain later in UserIsExplicitOrImplicit.
					if (!string.IsNullOrWhiteSpace(domain))
					{
						Log.Write("User '{0}' [WIA] domain '{1}' could not be resolved.", LogCat.INFORMATION, username, domain);
						return false;
					}
					domain = null;
				}
				else
				{
					domain = unshortenedDomain;
				}
				Log.Write("Receiving login request over WIA from {0}/{1}.", LogCat.INFORMATION, (domain ?? ""), username);
				authenticationType = AuthenticationMethodTypes.WIA;
			}
			else if (requestData.ContainsKey("siusername"))
			{
				username = requestData.GetString("siusername");
				string password = requestData.GetString("sipassword");

				// A blank password is refused before any directory call is made.
				if (string.IsNullOrWhiteSpace(password))
				{
					return false;
				}

				username.SplitUsername(out domain, out username);

				// A non-blank sidomain field overrides any domain parsed from the username. For
				// example, "a\bob" with sidomain "b" authenticates bob against b.
				if (requestData.ContainsKey("sidomain"))
				{
					string d = requestData.GetString("sidomain", null, default(PostDataType), FilterType.DOMAIN);
					if (!string.IsNullOrWhiteSpace(d))
					{
						domain = d;
					}
				}
				// This fallback uses the configured multiple-domain preference, the same rule that
				// UserIsExplicitOrImplicit applies.
				if (string.IsNullOrWhiteSpace(domain))
				{
					domain = DomainHelper.GetDefaultDomainName(LapsSuiConfiguration.ActiveDirectory.MultipleDomainPreference);
				}

				Log.Write("Receiving login request over Login Form from {0}/{1}.", LogCat.INFORMATION, (domain ?? ""), username);

				DomainQueryConfig config = LapsSuiConfiguration.ActiveDirectory.DomainUserQueryConfig();

				// The bypass flag changes only this copy of the query config, so it affects just
				// this authentication call.
				if (User.IsExpiredAccountCheckBypassed(domain, username))
				{
					Log.Write("The Bypass Expired Account Check flag has been set for this user account.", LogCat.INFORMATION);
					config.BypassExpiredAccountCheck = true;
				}

				if (!DomainUser.AuthenticateUser(domain, username, password, config))
				{
					Log.Write("User '{0}' [FORM] failed domain login check.", LogCat.INFORMATION, username);
					return false;
				}

				Log.Write("User authenticated in Active Directory, checking OVERLAPS membership.");

				authenticationType = AuthenticationMethodTypes.FORMS;
			}

			// Catches an identity whose name had no user part once it was split.
			if (string.IsNullOrWhiteSpace(username))
			{
				return false;
			}

			try
			{
				return UserIsExplicitOrImplicit(domain, username, authenticationType, out userObj);
			}
			catch (UnauthorizedAccessException)
			{
				// UserIsExplicitOrImplicit throws this exception when the user is neither explicit
				// nor implicit.
				return false;
			}
		}

		public static bool UserIsExplicitOrImplicit(string domain, string username, AuthenticationMethodTypes authenticationMethod, out User userObject)
		{
			userObject = null;

			if (string.IsNullOrWhiteSpace(username))
			{
				return false;
			}

			if (string.IsNullOrWhiteSpace(domain))
			{
				username.SplitUsername(out domain, out username);
			}

			if (string.IsNullOrWhiteSpace(domain))
			{
				domain = DomainHelper.GetDefaultDomainName(LapsSuiConfiguration.ActiveDirectory.MultipleDomainPreference);
			}

			// The explicit check runs first, so a user with their own record never goes through
			// the group check. If the explicit check fails, including through an exception,
			// control falls through to the group check.
			if (userIsExplicit(domain, username, out userObject))
			{
				Log.Write("User '{0}' [{1}] is defined explicitly.", LogCat.INFORMATION, username, authenticationMethod);
				return true;
			}

			if (userIsImplicit(domain, username, out userObject))
			{
				Log.Write("User '{0}' [{1}] is defined implicitly.", LogCat.INFORMATION, username, authenticationMethod);
				return true;
			}

			Log.Write("User '{0}' [{1}] is not explicitly or implicitly defined.", LogCat.INFORMATION, username, authenticationMethod);
			throw new UnauthorizedAccessException(string.Format("User '{0}' [{1}] is not explicitly or implicitly defined.", username, authenticationMethod));
		}

		/// <summary>
		/// Any exception is logged and the method returns false, which the caller turns into an
		/// UnauthorizedAccessException.
		/// </summary>
		private static bool userIsImplicit(string domain, string username, out User userObj)
		{
			DomainQueryConfig config = LapsSuiConfiguration.ActiveDirectory.DomainUserQueryConfig();

			userObj = null;

			try
			{
				DomainUser user = DomainUser.FindUser(domain, username, config);

				// Both the DN and the GUID are required: the group check queries by DN, and the
				// new record stores the GUID.
				if (user == null || string.IsNullOrWhiteSpace(user.DistinguishedName) || string.IsNullOrWhiteSpace(user.GUID))
				{
					// User wasn't found.
					Log.Write("The user could not be located in Active Directory.", LogCat.WARNING);
					return false;
				}

				// A null result means there is no stored group-derived record yet, so the
				// first-login branch runs.
				UserWithGroups userWithGroups = User.FindGroupUser(domain, username);

				if (userWithGroups == null)
				{
					// First time login or not registered.
					Log.Write("Potential group member first login, checking for group membership.");
					IReadOnlyList<User> allGroups = User.AllGroups();

					if (allGroups == null || allGroups.Count == 0)
					{
						// No groups have been defined.
						Log.Write("No explicit groups defined.");
						return false;
					}

					// Every stored group's domain, GUID and DN is checked. The result holds only
					// the groups the user belongs to.
					IReadOnlyList<DomainGroup> groups = DomainUser.CheckUserGroupsByGUID(user.DistinguishedName, config, allGroups.Select(e => new DomainUser.DomainGroupInfo { Domain = e.Domain, GUID = e.GUID, DistinguishedName = e.DistinguishedName }).ToList());


					if (groups == null || groups.Count == 0)
					{
						// User isn't (first time login) a member of any of the defined Groups.
						Log.Write("User is not a member of any explicitly defined groups.", LogCat.AUDIT_FAILURE);

						return false;
					}

					Log.Write("User is a member of one or more defined groups.");

					userObj = new User();

					userObj.Username = username;
					userObj.Domain = domain;
					userObj.DisplayName = user.DisplayName;
					userObj.DistinguishedName = user.DistinguishedName;
					userObj.GUID = user.GUID;
					userObj.Email = user.Email;

					userObj.Settings = User.UserSetting.AddedFromGroup | User.UserSetting.Default;

					// userObj.UserID is passed to UserGroup.Link below, so the record is written
					// before any links are made.
					if (!userObj.Insert())
					{
						Log.Write("Failed to write user to the database!", LogCat.ERROR);
						return false;
					}

					bool hasenabled = false;
					// GUIDs are compared case-insensitively, and the break links each directory
					// group at most once. Example: with stored groups A, B and C and a user in A
					// and C, the user gets two links and settings merged from A and C.
					foreach (DomainGroup ug in groups)
					{
						foreach (User ag in allGroups)
						{
							if (string.Compare(ug.GUID, ag.GUID, true) != 0)
							{
								Log.Write("User is NOT a member of {0} ({1} <> {2})", LogCat.INFORMATION, ag.Username, ug.GUID, ag.GUID);
								continue;
							}
							Log.Write("User is a member of {0} ({1})", LogCat.INFORMATION, ag.Username, ug.DistinguishedName);
							// The call is placed before the || so that it runs for every matched
							// group, even after hasenabled is already true.
							hasenabled = userObj.InheritSettings(ag.Settings) || hasenabled;
							UserGroup.Link(userObj.UserID, ag.UserID);
							break;
						}
					}

					// The record is saved a second time only when an inherited setting changed it.
					if (hasenabled)
					{
						userObj.Update();
					}

					if (LapsSuiConfiguration.ActiveDirectory.TriggerGroupRefreshOnNewUserLogin)
					{
						ManagementWorker.TriggerGroupRefresh("Member logged in who had not previously been registered as a member of the group.");
					}

					return true;
				}
				else
				{
					// Second/more time logging in for the user.
					Log.Write("Group member has logged in before, re-validating group memberships.");

					// Only the groups in userWithGroups.Groups are rechecked, so a stored group
					// missing from that list is not picked up here.
					IReadOnlyList<DomainGroup> groups = DomainUser.CheckUserGroupsByGUID(user.DistinguishedName, config, userWithGroups.Groups.Select(e => new DomainUser.DomainGroupInfo { Domain = e.Domain, GUID = e.GUID, DistinguishedName = e.DistinguishedName }).ToList());

					if (groups == null || groups.Count == 0)
					{
						// User is no longer a member of any of the defined Groups, deny access.
						Log.Write("User is not a member of any explicitly defined groups anymore!", LogCat.AUDIT_FAILURE);

						// Clean up the relation object, they are no longer defined as having permissions through this group.
						UserGroup.UnlinkUser(userWithGroups.UserID);

						return false;
					}

					// Inherited permissions are reset and then rebuilt only from the groups that
					// still match; a change from the reset alone also forces a save.
					bool changed = userWithGroups.ReinitialiseInheritedPermissions();

					// User is still a member of AT LEAST ONE of the defined Groups, allow access - however, re-assign any found groups.
					foreach (User ag in userWithGroups.Groups)
					{
						bool isMember = false;
						foreach (DomainGroup ug in groups)
						{
							if (string.Compare(ug.GUID, ag.GUID, true) != 0)
							{
								continue;
							}
							isMember = true;
							Log.Write("User is a member of {0} ({1})", LogCat.INFORMATION, ag.Username, ug.DistinguishedName);
							// The InheritSettings call sits before the || so that it runs for
							// every matching group.
							changed = userWithGroups.InheritSettings(ag.Settings) || changed;
						}


						// Losing one group removes only that link; access continues through the
						// groups that still match.
						if (!isMember)
						{
							// User is not a member of the group any longer, clean up the relation.
							Log.Write("User is no longer a member of {0}", LogCat.AUDIT_FAILURE, ag.DistinguishedName);
							UserGroup.Unlink(userWithGroups.UserID, ag.UserID);
						}
					}

					if (changed)
					{
						userWithGroups.Update();
					}

					// The caller receives the UserWithGroups instance itself, with its rebuilt
					// settings.
					userObj = userWithGroups;

					return true;
				}
			}
			catch (Exception e)
			{
				Log.WriteException("Exception checking for implicit user login information.", e);
			}
			finally
			{
				config = null;
			}

			return false;
		}

		/// <summary>
		/// Missing DN, email and display name values are filled from the directory, and each one is
		/// persisted on its own. Settings from linked groups are then merged in. Exceptions give
		/// false, so the implicit check still runs.
		/// </summary>
		private static bool userIsExplicit(string domain, string username, out User userObj)
		{
			DomainQueryConfig config = LapsSuiConfiguration.ActiveDirectory.DomainUserQueryConfig();

			userObj = null;

			try
			{
				userObj = User.FindUser(domain, username, false);
				if (userObj == null)
				{
					return false;
				}

				// Only a null DN triggers the lookup; if no DN is found, this is just logged and
				// login continues.
				if (userObj.DistinguishedName == null)
				{
					string dn = DomainUser.GetUserDistinguishedName(userObj.Domain, userObj.Username, config);
					if (string.IsNullOrWhiteSpace(dn))
					{
						Log.Write("Failed to find Distinguished Name for explicit user {0}\\{1}.", LogCat.WARNING, userObj.Domain, userObj.Username);
					}
					else
					{
						Log.Write("Setting explicit user's Distinguished Name for user {0}\\{1} to {2}.", LogCat.INFORMATION, userObj.Domain, userObj.Username, dn);
						userObj.DistinguishedName = dn;
						userObj.UpdateDistinguishedName();
					}
				}

				if (string.IsNullOrWhiteSpace(userObj.Email))
				{
					// The looked-up value is assigned even when it is blank, but it is saved only
					// when it is non-blank.
					userObj.Email = DomainUser.GetUserEmailAddress(userObj.Domain, userObj.Username, config);
					if (!string.IsNullOrWhiteSpace(userObj.Email))
					{
						Log.Write("Setting explicit user's Email Address for user {0}\\{1} to {2}.", LogCat.INFORMATION, userObj.Domain, userObj.Username, userObj.Email);
						userObj.UpdateEmailAddress();
					}
				}

				if (string.IsNullOrWhiteSpace(userObj.DisplayName))
				{
					userObj.DisplayName = DomainUser.GetUserDisplayName(userObj.Domain, userObj.Username, config);
					if (!string.IsNullOrWhiteSpace(userObj.DisplayName))
					{
						Log.Write("Setting explicit user's Display Name for user {0}\\{1} to {2}.", LogCat.INFORMATION, userObj.Domain, userObj.Username, userObj.DisplayName);
						userObj.UpdateDisplayName();
					}
				}

				// Group settings are merged into the in-memory user only; this result is not
				// written back here.
				User.UserSetting settings = User.GetGroupSettings(userObj.UserID);

				userObj.InheritSettings(settings);

				return true;
			}
			catch (Exception e)
			{
				Log.WriteException("Exception checking for explicit user login information.", e);
			}
			finally
			{
				config = null;
			}

			return false;
		}

		/// <summary>
		/// Requires two-factor only when the user loads, has a key or enforcement is on, the
		/// session lacks "tfa-passed" = "1", and the device is not cached. A null session or UserID
		/// 0 gives false.
		/// </summary>
		public static bool IsTwoFactorRequired(UserSession session)
		{
			if (session == null || session.UserID == 0)
			{
				return false;
			}


			User uobj = new User();
			if (!uobj.LoadByID(session.UserID))
			{
				return false;
			}

			// With enforcement on, a user without a key still reaches the checks below.
			if (uobj.TwoFactorKey == null && !LapsSuiConfiguration.Security.EnforceTwoFactorAuthentication)
			{
				return false;
			}

			if (session.GetSessionProperty<string>("tfa-passed") == "1")
			{
				return false;
			}

			// The cache entry is keyed by user ID and session signature, and it counts only within
			// the configured maximum number of days.
			if (TwoFactorDeviceCache.IsRegistered(session.UserID, session.UserSignature, LapsSuiConfiguration.Security.MaxTwoFactorAuthenticationCacheDays))
			{
				return false;
			}

			Log.Write("TFA is required for this login.");

			return true;
		}
	}
}
