/*
 * Handles settings-page JSON requests that change stored user and group records: removal,
 * permission flags, rate limits, the expired-account bypass flag and two-factor keys. Each request
 * class overrides Authorized to require the ManageSettings flag on UserObject in addition to the
 * base check. Each then does its work in LoadData and reports back through Result and a localized
 * Message. The bulk handlers share UserGroupAction to turn the posted eum-u ID array into loaded
 * user objects, while the single-user handlers read one ID from the posted field u. Several
 * handlers follow a successful change with a HistoryLog entry carrying the session's user ID plus
 * the target's domain and username.
 */
using System.Collections.Generic;
using AD = zentenix.lapsui.db.LAPSDB.ActiveDirectory;
using database = zentenix.lapsui.db.LAPSDB;
using zentenix.system;
using zentenix.log;

namespace zentenix.lapsui.service.JSON.Config.Users {
	/// <summary>
	/// Shared helper for the handlers that act on a batch of selected users or groups at once.
	/// </summary>
	internal static class UserGroupAction {
		/// <summary>
		/// Fetches, validates, and returns the user list to edit.
		/// </summary>
		public static IReadOnlyList<AD.User> GetValidatedSubmittedUserList(zentenix.http.Request.RequestData requestData) {
			// IDs come only from POST data under the eum-u key.
			long[] submittedUsers = requestData.GetIntArray("eum-u", zentenix.http.Request.PostDataType.Post, true);
			// A missing or empty array gives an empty list rather than null. The method never
			// returns null, so the callers' null checks only guard against future changes.
			if(submittedUsers == null || submittedUsers.Length == 0) {
				Log.Write("No users submitted to edit.", LogCat.LogDebug);
				return new List<AD.User>();
			}

			List<AD.User> selectedUserList = new List<AD.User>();
			// Each ID is loaded into a fresh User. IDs that fail LoadByID are logged at Warn level
			// and dropped, so the result can be shorter than the submission. Duplicates are not
			// collapsed: posting [5, 99, 5] with 99 unknown yields two entries for user 5.
			foreach(long uId in submittedUsers) {
				AD.User u = new AD.User();
				if(u.LoadByID(uId))
					selectedUserList.Add(u);
				else
					Log.Write("Invalid user or user not found: {0}", LogCat.Warn, uId);
			}

			return selectedUserList;

		}
	}

	[zentenix.resourcemanager.DResourceAttr("save-user-remove.json")]
	[System.Runtime.Serialization.DataContractAttribute]
	class UserRemoveSave : DynamicJSONResourceEx {
		/// <summary>
		/// The base check runs first and short-circuits, so UserObject is only read once it passes.
		/// The mask comparison requires every bit of ManageSettings to be set, not just any of
		/// them.
		/// </summary>
		public override bool Authorized() {
			if(!base.Authorized()) return false;
			if((UserObject.Settings & zentenix.lapsui.db.LAPSDB.ActiveDirectory.User.UserSetting.ManageSettings) != zentenix.lapsui.db.LAPSDB.ActiveDirectory.User.UserSetting.ManageSettings) return false;
			return true;
		}


		protected override void LoadData() {
			// Result starts false so any path that does not explicitly succeed reports failure.
			this.Result = false;
			
			IReadOnlyList<AD.User> selectedUserList = UserGroupAction.GetValidatedSubmittedUserList(this.Builder.RequestData);
			// An empty selection counts as success here and is reported with the NoUsers message.
			// The access-level handler below treats the same case as a failure.
			if(selectedUserList == null || selectedUserList.Count == 0) {
				this.Message = this.Builder.GetLanguageString("settings_Users_JSON_NoUsers");
				this.Result=true;
				return;
			}


			bool somethingChanged=false;
			// A Delete that returns false is skipped silently. Only a true return sets the changed
			// flag and writes a history entry.
			foreach(AD.User u in selectedUserList) {
				if(u.Delete()) {
					somethingChanged = true;

					// Both branches record HistoryAction.RemoveUser. Only the system string
					// differs, chosen by whether the record carries the IsGroup flag.
					if((u.Settings & zentenix.lapsui.db.LAPSDB.ActiveDirectory.User.UserSetting.IsGroup) == zentenix.lapsui.db.LAPSDB.ActiveDirectory.User.UserSetting.IsGroup)
						database.History.HistoryLog.Insert(zentenix.lapsui.db.LAPSDB.History.HistoryAction.RemoveUser, this.Builder.Session.UserID, zentenix.system.Localization.Language.GetSystemString("historyLog_Event_RemoveGroup"), u.Domain, u.Username);
					else
						database.History.HistoryLog.Insert(zentenix.lapsui.db.LAPSDB.History.HistoryAction.RemoveUser, this.Builder.Session.UserID, zentenix.system.Localization.Language.GetSystemString("historyLog_Event_RemoveUser"), u.Domain, u.Username);
				}

			}

			this.Result = true;
			// Result is already true. This only picks the wording: success if at least one Delete
			// returned true, otherwise the no-change message.
			if(somethingChanged)
				this.Message = this.Builder.GetLanguageString("settings_Users_JSON_Remove_Success");
			else
				this.Message = this.Builder.GetLanguageString("settings_Users_JSON_Remove_NoChange");
		}

	}


	[zentenix.resourcemanager.DResourceAttr("save-user-access-level.json")]
	[System.Runtime.Serialization.DataContractAttribute]
	class UserAccessLevelSave : DynamicJSONResourceEx {

		/// <summary>
		/// Same gate as the other handlers: base authorization plus the full ManageSettings bit set
		/// on UserObject.
		/// </summary>
		public override bool Authorized() {
			if(!base.Authorized()) return false;
			if((UserObject.Settings & zentenix.lapsui.db.LAPSDB.ActiveDirectory.User.UserSetting.ManageSettings) != zentenix.lapsui.db.LAPSDB.ActiveDirectory.User.UserSetting.ManageSettings) return false;
			return true;
		}


		protected override void LoadData() {
			// Unlike the remove handler, an empty selection below leaves Result false.
			this.Result = false;

			Log.Write("Editing User Site Access.", LogCat.LogDebug);

			IReadOnlyList<AD.User> selectedUserList = UserGroupAction.GetValidatedSubmittedUserList(this.Builder.RequestData);
			if(selectedUserList == null || selectedUserList.Count == 0) {
				Log.Write("No users submitted.", LogCat.LogDebug);
				this.Message = this.Builder.GetLanguageString("settings_Users_JSON_NoUsers");
				return;
			}




			// Each posted field is a tri-state. 0 (also the default when absent) leaves the
			// permission alone, 1 removes it and 2 grants it. Browsing is the exception and is
			// inverted further down.
			int eum_ManageSettings = this.Builder.RequestData.GetInt32("eum-admin", 0, zentenix.http.Request.PostDataType.Post, false);
			int eum_EditSelfService = this.Builder.RequestData.GetInt32("eum-selfservice", 0, zentenix.http.Request.PostDataType.Post, false);
			int eum_ViewHistory = this.Builder.RequestData.GetInt32("eum-history", 0, zentenix.http.Request.PostDataType.Post, false);
			int eum_AllowExpireDateTime = this.Builder.RequestData.GetInt32("eum-expire-dt", 0, zentenix.http.Request.PostDataType.Post, false);
			int eum_Browsing = this.Builder.RequestData.GetInt32("eum-allow-browsing", 0, zentenix.http.Request.PostDataType.Post, false);
			int eum_Reports = this.Builder.RequestData.GetInt32("eum-reports", 0, zentenix.http.Request.PostDataType.Post, false);
			int eum_ViewDeleted = this.Builder.RequestData.GetInt32("eum-allow-view-deleted", 0, zentenix.http.Request.PostDataType.Post, false);

			// Values outside 0 to 2 are folded to 0, meaning "leave unchanged". For example,
			// eum-history=5 or eum-history=-1 both become 0, and ViewHistory is then untouched for
			// every user.
			if(eum_ManageSettings < 0) {
				eum_ManageSettings = 0;
			} else if(eum_ManageSettings > 2) {
				eum_ManageSettings = 0;
			}
			if(eum_EditSelfService<0) {
				eum_EditSelfService=0;
			} else if(eum_EditSelfService > 2) {
				eum_EditSelfService = 0;
			}
			if(eum_ViewHistory < 0) {
				eum_ViewHistory = 0;
			} else if(eum_ViewHistory > 2) {
				eum_ViewHistory = 0;
			}
			if(eum_Reports < 0) {
				eum_Reports = 0;
			} else if(eum_Reports > 2) {
				eum_Reports = 0;
			}
			if(eum_AllowExpireDateTime < 0) {
				eum_AllowExpireDateTime = 0;
			} else if(eum_AllowExpireDateTime > 2) {
				eum_AllowExpireDateTime = 0;
			}
			if(eum_Browsing<0) {
				eum_Browsing=0;
			} else if(eum_Browsing > 2) {
				eum_Browsing = 0;
			}
			if(eum_ViewDeleted<0) {
				eum_ViewDeleted=0;
			} else if(eum_ViewDeleted > 2) {
				eum_ViewDeleted = 0;
			}
			// When every field is 0 there is nothing to apply, so no user is updated. The request
			// is still reported as saved with Result true.
			if(eum_ManageSettings == 0
				&& eum_EditSelfService == 0
				&& eum_ViewHistory == 0
				&& eum_Reports == 0
				&& eum_AllowExpireDateTime == 0
				&& eum_Browsing == 0
				&& eum_ViewDeleted == 0
			) {
				Log.Write("No changes to make.", LogCat.LogDebug);
				this.Message = this.Builder.GetLanguageString("settings_Users_JSON_SaveAccessLevel_ChangesSaved");
				this.Result=true;
				return;
			}

			// somethingChanged records that at least one user needed an update. changeSucceeded
			// turns false as soon as any of those updates fails.
			bool somethingChanged = false;
			bool changeSucceeded=true;
			foreach(AD.User u in selectedUserList) {
				// changedPerUser is set only when a bit actually flips, so users whose settings
				// already match the request skip Update and get no history entry.
				bool changedPerUser = false;
				// 1 clears ManageSettings if present; 2 sets it if absent.
				if(eum_ManageSettings == 1) {
					if((u.Settings & zentenix.lapsui.db.LAPSDB.ActiveDirectory.User.UserSetting.ManageSettings) == zentenix.lapsui.db.LAPSDB.ActiveDirectory.User.UserSetting.ManageSettings) {
						Log.Write("Removing Edit Settings permission from user {0}.", LogCat.LogDebug, u.Username);
						u.Settings &=~zentenix.lapsui.db.LAPSDB.ActiveDirectory.User.UserSetting.ManageSettings;
						changedPerUser=true;
					}
				} else if(eum_ManageSettings == 2) {
					if((u.Settings & zentenix.lapsui.db.LAPSDB.ActiveDirectory.User.UserSetting.ManageSettings) != zentenix.lapsui.db.LAPSDB.ActiveDirectory.User.UserSetting.ManageSettings) {
						Log.Write("Adding Edit Settings permission to user {0}.", LogCat.LogDebug, u.Username);
						u.Settings |= zentenix.lapsui.db.LAPSDB.ActiveDirectory.User.UserSetting.ManageSettings;
						changedPerUser=true;
					}
				}


				// Same remove/grant pattern, applied to the SelfService bit.
				if(eum_EditSelfService == 1) {
					if((u.Settings & zentenix.lapsui.db.LAPSDB.ActiveDirectory.User.UserSetting.SelfService) == zentenix.lapsui.db.LAPSDB.ActiveDirectory.User.UserSetting.SelfService) {
						Log.Write("Removing Edit Self Service permission from user {0}.", LogCat.LogDebug, u.Username);
						u.Settings &=~zentenix.lapsui.db.LAPSDB.ActiveDirectory.User.UserSetting.SelfService;
						changedPerUser=true;
					}
				} else if(eum_EditSelfService == 2) {
					if((u.Settings & zentenix.lapsui.db.LAPSDB.ActiveDirectory.User.UserSetting.SelfService) != zentenix.lapsui.db.LAPSDB.ActiveDirectory.User.UserSetting.SelfService) {
						Log.Write("Adding Edit Self Service permission to user {0}.", LogCat.LogDebug, u.Username);
						u.Settings |= zentenix.lapsui.db.LAPSDB.ActiveDirectory.User.UserSetting.SelfService;
						changedPerUser=true;
					}
				}


				// Same remove/grant pattern, applied to the ViewHistory bit.
				if(eum_ViewHistory == 1) {
					if((u.Settings & zentenix.lapsui.db.LAPSDB.ActiveDirectory.User.UserSetting.ViewHistory) == zentenix.lapsui.db.LAPSDB.ActiveDirectory.User.UserSetting.ViewHistory) {
						Log.Write("Removing View History permission from user {0}.", LogCat.LogDebug, u.Username);
						u.Settings &=~zentenix.lapsui.db.LAPSDB.ActiveDirectory.User.UserSetting.ViewHistory;
						changedPerUser=true;
					}
				} else if(eum_ViewHistory == 2) {
					if((u.Settings & zentenix.lapsui.db.LAPSDB.ActiveDirectory.User.UserSetting.ViewHistory) != zentenix.lapsui.db.LAPSDB.ActiveDirectory.User.UserSetting.ViewHistory) {
						Log.Write("Adding View History permission to user {0}.", LogCat.LogDebug, u.Username);
						u.Settings |= zentenix.lapsui.db.LAPSDB.ActiveDirectory.User.UserSetting.ViewHistory;
						changedPerUser=true;
					}
				}


				// The eum-reports field drives the ViewReports bit with the same 1 = remove, 2 =
				// grant rule.
				if(eum_Reports == 1) {
					if((u.Settings & zentenix.lapsui.db.LAPSDB.ActiveDirectory.User.UserSetting.ViewReports) == zentenix.lapsui.db.LAPSDB.ActiveDirectory.User.UserSetting.ViewReports) {
						Log.Write("Removing View Reports permission from user {0}.", LogCat.LogDebug, u.Username);
						u.Settings &=~zentenix.lapsui.db.LAPSDB.ActiveDirectory.User.UserSetting.ViewReports;
						changedPerUser=true;
					}
				} else if(eum_Reports == 2) {
					if((u.Settings & zentenix.lapsui.db.LAPSDB.ActiveDirectory.User.UserSetting.ViewReports) != zentenix.lapsui.db.LAPSDB.ActiveDirectory.User.UserSetting.ViewReports) {
						Log.Write("Adding View Reports permission to user {0}.", LogCat.LogDebug, u.Username);
						u.Settings |= zentenix.lapsui.db.LAPSDB.ActiveDirectory.User.UserSetting.ViewReports;
						changedPerUser=true;
					}
				}

				// Same remove/grant pattern, applied to the AllowExpireDateTime bit.
				if(eum_AllowExpireDateTime == 1) {
					if((u.Settings & zentenix.lapsui.db.LAPSDB.ActiveDirectory.User.UserSetting.AllowExpireDateTime) == zentenix.lapsui.db.LAPSDB.ActiveDirectory.User.UserSetting.AllowExpireDateTime) {
						Log.Write("Removing Allow Expire Date Time permission from user {0}.", LogCat.LogDebug, u.Username);
						u.Settings &=~zentenix.lapsui.db.LAPSDB.ActiveDirectory.User.UserSetting.AllowExpireDateTime;
						changedPerUser=true;
					}
				} else if(eum_AllowExpireDateTime == 2) {
					if((u.Settings & zentenix.lapsui.db.LAPSDB.ActiveDirectory.User.UserSetting.AllowExpireDateTime) != zentenix.lapsui.db.LAPSDB.ActiveDirectory.User.UserSetting.AllowExpireDateTime) {
						Log.Write("Adding Allow Expire Date Time permission to user {0}.", LogCat.LogDebug, u.Username);
						u.Settings |= zentenix.lapsui.db.LAPSDB.ActiveDirectory.User.UserSetting.AllowExpireDateTime;
						changedPerUser=true;
					}
				}

				// The stored bit is DisableBrowsing, so the meaning is reversed. 1 sets the bit,
				// turning browsing off, and 2 clears it, turning browsing back on.
				if(eum_Browsing == 1) {
					if((u.Settings & zentenix.lapsui.db.LAPSDB.ActiveDirectory.User.UserSetting.DisableBrowsing) != zentenix.lapsui.db.LAPSDB.ActiveDirectory.User.UserSetting.DisableBrowsing) {
						Log.Write("Disabling Browser permission for user {0}.", LogCat.LogDebug, u.Username);
						u.Settings |= zentenix.lapsui.db.LAPSDB.ActiveDirectory.User.UserSetting.DisableBrowsing;
						changedPerUser=true;
					}
				} else if(eum_Browsing == 2) {
					if((u.Settings & zentenix.lapsui.db.LAPSDB.ActiveDirectory.User.UserSetting.DisableBrowsing) == zentenix.lapsui.db.LAPSDB.ActiveDirectory.User.UserSetting.DisableBrowsing) {
						Log.Write("Re-enabling Browser permission for user {0}.", LogCat.LogDebug, u.Username);
						u.Settings &=~zentenix.lapsui.db.LAPSDB.ActiveDirectory.User.UserSetting.DisableBrowsing;
						changedPerUser=true;
					}
				}
				// Normal pattern again: 1 clears AllowViewDeleted and 2 sets it.
				if(eum_ViewDeleted == 1) {
					if((u.Settings & zentenix.lapsui.db.LAPSDB.ActiveDirectory.User.UserSetting.AllowViewDeleted) == zentenix.lapsui.db.LAPSDB.ActiveDirectory.User.UserSetting.AllowViewDeleted) {
						Log.Write("Disabling View Deleted Device permission for user {0}.", LogCat.LogDebug, u.Username);
						u.Settings &= ~zentenix.lapsui.db.LAPSDB.ActiveDirectory.User.UserSetting.AllowViewDeleted;
						changedPerUser=true;
					}
				} else if(eum_ViewDeleted == 2) {

					if((u.Settings & zentenix.lapsui.db.LAPSDB.ActiveDirectory.User.UserSetting.AllowViewDeleted) != zentenix.lapsui.db.LAPSDB.ActiveDirectory.User.UserSetting.AllowViewDeleted) {
						Log.Write("Enabling View Deleted Device permission for user {0}.", LogCat.LogDebug, u.Username);
						u.Settings |= zentenix.lapsui.db.LAPSDB.ActiveDirectory.User.UserSetting.AllowViewDeleted;
						changedPerUser=true;
					}
				}

				// Update runs once per user after all seven flags are applied. A failed Update
				// still marks somethingChanged so the failure reaches the final message, but only
				// a successful Update writes a history entry.
				if(changedPerUser) {
					bool updateSuccess = u.Update();
					if(!updateSuccess) {
						changeSucceeded=false;
					} else {
						database.History.HistoryLog.Insert(database.History.HistoryAction.EditUser, this.Builder.Session.UserID, zentenix.system.Localization.Language.GetSystemString("historyLog_Event_EditUser_EditUserPermissions"), u.Domain, u.Username);
					}
					somethingChanged=true;
				}


			}

			// Example with two users needing changes where one Update fails: somethingChanged is
			// true and changeSucceeded is false, so Result stays false and the SomeNotChanged
			// message is shown. If no user needed a change, the outcome is Result true with the
			// saved message.
			if(somethingChanged) {
				if(changeSucceeded) {
					this.Result=true;
					this.Message = this.Builder.GetLanguageString("settings_Users_JSON_SaveAccessLevel_ChangesSaved");
				} else {
					this.Message = this.Builder.GetLanguageString("settings_Users_JSON_SaveAccessLevel_SomeNotChanged");
				}
			} else {
				this.Result = true;
				this.Message = this.Builder.GetLanguageString("settings_Users_JSON_SaveAccessLevel_ChangesSaved");
			}



		}

	}


	[zentenix.resourcemanager.DResourceAttr("save-user-rate-limit.json")]
	[System.Runtime.Serialization.DataContractAttribute]
	class UserRateLimitsSave : DynamicJSONResourceEx {

		public override bool Authorized() {
			if(!base.Authorized()) return false;
			if((UserObject.Settings & zentenix.lapsui.db.LAPSDB.ActiveDirectory.User.UserSetting.ManageSettings) != zentenix.lapsui.db.LAPSDB.ActiveDirectory.User.UserSetting.ManageSettings) return false;
			return true;
		}


		/// <summary>
		/// Result is not assigned before the early return. An empty selection leaves both Result
		/// and Message as the base class set them.
		/// </summary>
		protected override void LoadData() {

			IReadOnlyList<AD.User> selectedUserList = UserGroupAction.GetValidatedSubmittedUserList(this.Builder.RequestData);
			if(selectedUserList == null || selectedUserList.Count == 0) {
				return;
			}


			//Get form data
			bool e_ratelimit_readPasswordEnabled = this.Builder.RequestData.GetInt32("erl-maxrequests-enabled", 0, zentenix.http.Request.PostDataType.Post, false)==1;
			// A limit is enabled only when its enabled field is exactly 1. When absent, counts
			// default to 20 and 10 and the unit defaults to "min". The numbers are assigned to the
			// limits as received.
			int e_ratelimit_readPasswordMaxRequests = this.Builder.RequestData.GetInt32("erl-maxrequests", 20, zentenix.http.Request.PostDataType.Post, false);
			int e_ratelimit_readPasswordMaxRequestsVal = this.Builder.RequestData.GetInt32("erl-maxrequests-val", 10, zentenix.http.Request.PostDataType.Post, false);
			string e_ratelimit_readPasswordUnitText = this.Builder.RequestData.GetString("erl-maxrequests-unit", "min", zentenix.http.Request.PostDataType.Post);
			zentenix.lapsui.db.LAPSDB.UserSettings.RateLimit.RateLimitUnit e_ratelimit_readPasswordUnit = zentenix.lapsui.db.LAPSDB.UserSettings.RateLimit.RateLimitUnit.Minute;
			// Only "min", "hour" and "day" are recognized. Any other text keeps the Minute default
			// set on the line above.
			switch(e_ratelimit_readPasswordUnitText) {
				case "min":
					e_ratelimit_readPasswordUnit = zentenix.lapsui.db.LAPSDB.UserSettings.RateLimit.RateLimitUnit.Minute;
					break;
				case "hour":
					e_ratelimit_readPasswordUnit = zentenix.lapsui.db.LAPSDB.UserSettings.RateLimit.RateLimitUnit.Hour;
					break;
				case "day":
					e_ratelimit_readPasswordUnit = zentenix.lapsui.db.LAPSDB.UserSettings.RateLimit.RateLimitUnit.Day;
					break;
				default:
					break;
			}
			// The expire-password limit is read the same way from the erl-maxresets fields, with
			// the same defaults and unit mapping.
			bool e_ratelimit_expireEnabled = this.Builder.RequestData.GetInt32("erl-maxresets-enabled", 0, zentenix.http.Request.PostDataType.Post, false)==1;
			int e_ratelimit_expireMaxRequests = this.Builder.RequestData.GetInt32("erl-maxresets", 20, zentenix.http.Request.PostDataType.Post, false);
			int e_ratelimit_expireMaxRequestsVal = this.Builder.RequestData.GetInt32("erl-maxresets-val", 10, zentenix.http.Request.PostDataType.Post, false);
			string e_ratelimit_expireUnitText = this.Builder.RequestData.GetString("erl-maxresets-unit", "min", zentenix.http.Request.PostDataType.Post);
			zentenix.lapsui.db.LAPSDB.UserSettings.RateLimit.RateLimitUnit e_ratelimit_expireUnit = zentenix.lapsui.db.LAPSDB.UserSettings.RateLimit.RateLimitUnit.Minute;
			switch(e_ratelimit_expireUnitText) {
				case "min":
					e_ratelimit_expireUnit = zentenix.lapsui.db.LAPSDB.UserSettings.RateLimit.RateLimitUnit.Minute;
					break;
				case "hour":
					e_ratelimit_expireUnit = zentenix.lapsui.db.LAPSDB.UserSettings.RateLimit.RateLimitUnit.Hour;
					break;
				case "day":
					e_ratelimit_expireUnit = zentenix.lapsui.db.LAPSDB.UserSettings.RateLimit.RateLimitUnit.Day;
					break;
				default:
					break;
			}


			// For each user, both stored limits are loaded by user ID and limit type before the
			// posted values are applied. This lets the disable branches see the current Enabled
			// state.
			foreach(AD.User u in selectedUserList) {
				// READ PASSWORD RATE LIMITS
				zentenix.lapsui.db.LAPSDB.UserSettings.RateLimit rateLimit_ReadPassword = new zentenix.lapsui.db.LAPSDB.UserSettings.RateLimit();
				rateLimit_ReadPassword.LoadByUserID(u.UserID, zentenix.lapsui.db.LAPSDB.UserSettings.RateLimit.RateLimitType.ReadPassword);
				// EXPIRE PASSWORD RATE LIMITS
				zentenix.lapsui.db.LAPSDB.UserSettings.RateLimit rateLimit_Expire = new zentenix.lapsui.db.LAPSDB.UserSettings.RateLimit();
				rateLimit_Expire.LoadByUserID(u.UserID, zentenix.lapsui.db.LAPSDB.UserSettings.RateLimit.RateLimitType.Expire);


				//READ PASSWORD RATE LIMITS

				if(!e_ratelimit_readPasswordEnabled) {
					// Disabling writes only when the limit is currently enabled. Enabling always
					// writes the posted values, even if they equal what is stored.
					if(rateLimit_ReadPassword.Enabled) {
						rateLimit_ReadPassword.Enabled = false;
						// Insert is used both to switch a limit off and to save new values. For
						// the read-password limit a failure produces only a Warn log and no
						// history entry is written either way.
						if(!rateLimit_ReadPassword.Insert()) {
							Log.Write("Failed to disable Read Password Rate Limit for user {0}.", LogCat.Warn, u.UserID);
						}
					}
				} else {
					rateLimit_ReadPassword.Enabled = true;
					rateLimit_ReadPassword.MaxRequests = e_ratelimit_readPasswordMaxRequests;
					rateLimit_ReadPassword.PerValue = e_ratelimit_readPasswordMaxRequestsVal;
					rateLimit_ReadPassword.PerUnit = e_ratelimit_readPasswordUnit;
					if(!rateLimit_ReadPassword.Insert()) {
						Log.Write("Failed to enable Read Password Rate Limit for user {0}.", LogCat.Warn, u.UserID);
					}
				}

				// Unlike the read-password limit, the expire limit records a history entry after a
				// successful write. DisableRateLimit is used when switching it off and
				// ChangedRateLimit when saving values.
				if(!e_ratelimit_expireEnabled) {
					if(rateLimit_Expire.Enabled) {
						rateLimit_Expire.Enabled = false;
						if(rateLimit_Expire.Insert()) {
							database.History.HistoryLog.Insert(database.History.HistoryAction.EditUser, this.Builder.Session.UserID, zentenix.system.Localization.Language.GetSystemString("historyLog_Event_EditUser_DisableRateLimit"), u.Domain, u.Username); 
						} else {
							Log.Write("Failed to disable Expire Password Rate Limit for user {0}.", LogCat.Warn, u.UserID);
						}
					}
				} else {
					rateLimit_Expire.Enabled = true;
					rateLimit_Expire.MaxRequests = e_ratelimit_expireMaxRequests;
					rateLimit_Expire.PerValue = e_ratelimit_expireMaxRequestsVal;
					rateLimit_Expire.PerUnit = e_ratelimit_expireUnit;
					if(rateLimit_Expire.Insert()) {
						database.History.HistoryLog.Insert(database.History.HistoryAction.EditUser, this.Builder.Session.UserID, zentenix.system.Localization.Language.GetSystemString("historyLog_Event_EditUser_ChangedRateLimit"), u.Domain, u.Username); 
					} else {
						Log.Write("Failed to enable Expire Password Rate Limit for user {0}.", LogCat.Warn, u.UserID);
					}
				}

			}


			// Result is true even if some Insert calls failed. Those failures surface only as Warn
			// log entries.
			this.Result = true;
			this.Message = this.Builder.GetLanguageString("settings_Users_JSON_RateLimit_Saved");
		}

	}


	[zentenix.resourcemanager.DResourceAttr("change-user-expired-acc-bypass.json")]
	[System.Runtime.Serialization.DataContractAttribute]
	class UserChangeExpiredAccountBypass : DynamicJSONResourceEx {
		public override bool Authorized() {
			if(!base.Authorized()) return false;
			if((UserObject.Settings & zentenix.lapsui.db.LAPSDB.ActiveDirectory.User.UserSetting.ManageSettings) != zentenix.lapsui.db.LAPSDB.ActiveDirectory.User.UserSetting.ManageSettings) return false;
			return true;
		}

		protected override void LoadData() {
			// Acts on a single record whose ID is posted as u. A missing field defaults to 0 and
			// is rejected just below.
			long id = this.Builder.RequestData.GetInt64("u", 0, zentenix.http.Request.PostDataType.Post);
			// allowExpired is true when e is 0 or absent, and false for any other value. For
			// example, e=1 clears the AllowExpired bit and e=0 sets it.
			bool allowExpired = this.Builder.RequestData.GetInt32("e", 0, zentenix.http.Request.PostDataType.Post, false)==0;
			// Zero or negative IDs, including the absent-field default, stop here before any load
			// is attempted.
			if(id <= 0) {
				this.Message = this.Builder.GetLanguageString("settings_Users_JSON_NoUsers");
				return;
			}

			zentenix.lapsui.db.LAPSDB.ActiveDirectory.User u = new zentenix.lapsui.db.LAPSDB.ActiveDirectory.User();
			if(!u.LoadByID(id)) {
				this.Message = this.Builder.GetLanguageString("settings_Users_JSON_User_Load_Failed");
				return;
			}

			// Only the AllowExpired bit changes; every other setting bit is kept as loaded.
			if(allowExpired)
				u.Settings |= AD.User.UserSetting.AllowExpired;
			else
				u.Settings &=~AD.User.UserSetting.AllowExpired;

			// A failed Update returns the generic error message with Result not set to true.
			if(!u.Update()) {
				this.Message = this.Builder.GetLanguageString("error_AnErrorOccurred");
				return;
			}

			this.Result = true;
			// The message mirrors which way the bit was written, so it follows the value of e
			// rather than the previous state.
			if(allowExpired)
				this.Message = this.Builder.GetLanguageString("settings_Users_JSON_ExpiredAccountBypass_Enabled");
			else
				this.Message = this.Builder.GetLanguageString("settings_Users_JSON_ExpiredAccountBypass_Disabled");
		}
	}


	[zentenix.resourcemanager.DResourceAttr("save-user-disable-tfa.json")]
	[System.Runtime.Serialization.DataContractAttribute]
	class UserDisableTFA : DynamicJSONResourceEx {
		public override bool Authorized() {
			if(!base.Authorized()) return false;
			if((UserObject.Settings & zentenix.lapsui.db.LAPSDB.ActiveDirectory.User.UserSetting.ManageSettings) != zentenix.lapsui.db.LAPSDB.ActiveDirectory.User.UserSetting.ManageSettings) return false;
			return true;
		}

		protected override void LoadData() {
			// Acts on a single record whose ID is posted as u, with the same non-positive
			// rejection as the bypass handler.
			long id = this.Builder.RequestData.GetInt64("u", 0, zentenix.http.Request.PostDataType.Post);
			if(id <= 0) {
				this.Message = this.Builder.GetLanguageString("settings_Users_JSON_NoUsers");
				return;
			}

			zentenix.lapsui.db.LAPSDB.ActiveDirectory.User u = new zentenix.lapsui.db.LAPSDB.ActiveDirectory.User();
			if(!u.LoadByID(id)) {
				this.Message = this.Builder.GetLanguageString("settings_Users_JSON_User_Load_Failed");
				return;
			}

			// Group records are refused before the key is examined.
			if((u.Settings & AD.User.UserSetting.IsGroup) == AD.User.UserSetting.IsGroup) {
				this.Message = this.Builder.GetLanguageString("settings_Users_JSON_TwoFactor_NotGroups");
				return;
			}

			// A null key means there is nothing to clear. This is reported as success without
			// writing anything.
			if(u.TwoFactorKey==null) {
				this.Result = true;
				this.Message = this.Builder.GetLanguageString("settings_Users_JSON_TwoFactor_AlreadyDisabled");
				return;
			}

			// The key is nulled on the loaded object, then ClearTwoFactorKey is called. A false
			// return from that call gives the failure message and leaves Result not set to true.
			u.TwoFactorKey = null;
			if(!u.ClearTwoFactorKey()) {
				this.Message = this.Builder.GetLanguageString("settings_Users_JSON_TwoFactor_FailedToDisable");	
				return;
			}

			this.Result=true;
			this.Message = this.Builder.GetLanguageString("settings_Users_JSON_TwoFactor_Disabled");

		}
	}



}
