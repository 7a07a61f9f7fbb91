using System;
using System.Collections.Generic;
using zentenix.lapsui.db.LAPSDB.History;
using zentenix.system.Localization;

namespace zentenix.lapsui.db.LAPSDB.History.Actions {
	/// <summary>
	/// History Log Action Class for Justification
	/// </summary>
	public class HLJustificationAction : HLActionBase {
		#region Members
		/// <summary>
		/// Retrieve the hostname
		/// </summary>
		public string Hostname { get; private set; } = "";

		/// <summary>
		/// Retrieve the container
		/// </summary>
		public string Container { get; private set; } = "";

		/// <summary>
		/// Retrieve the justification
		/// </summary>
		public string Justification { get; private set; } = "";

		/// <summary>
		/// Retrieve whether this is a self-service request
		/// </summary>
		public bool SelfService { get; private set; } = false;

		/// <summary>
		/// Retrieve whether this is an expiry-only operation
		/// </summary>
		public bool ExpiryOperation { get; private set; } = false;
		#endregion
		#region Constructors
		/// <summary>
		/// New HLJustificationAction Object
		/// </summary>
		public HLJustificationAction() {
		}

		/// <summary>
		/// New HLJustificationAction Object
		/// </summary>
		/// <param name="userId">UserID</param>
		/// <param name="container">Container Name</param>
		/// <param name="hostname">Hostname</param>
		/// <param name="justification">Justification</param>
		/// <param name="selfService">Self-service</param>
		/// <param name="expiryOperation">Expiration operation</param>
		public HLJustificationAction(long userId, string container, string hostname, string justification, bool selfService = false,
				bool expiryOperation = false) {
			this.UserID = userId;
			this.Container = container;
			this.Hostname = hostname;
			this.SelfService = selfService;
			this.Justification = justification;
			this.ExpiryOperation = expiryOperation;
		}
		#endregion

		#region Action Base Overrides
		/// <summary>
		/// Get this action
		/// </summary>
		/// <returns>Action</returns>
		public override HistoryAction GetAction() {
			return HistoryAction.Justification;
		}

		/// <summary>
		/// Retrieve this action's textual message
		/// </summary>
		/// <returns>Textual message</returns>
		public override string GetMessage() {
			// Self-service and expiry select between four templates, each formatted with hostname
			// and then justification.
			if (SelfService) {
				if (ExpiryOperation) {
					return string.Format(Language.GetSystemString("expirePasswordJustification_JSON_SelfService"), Hostname, Justification);
				} else {
					return string.Format(Language.GetSystemString("readPasswordJustification_JSON_SelfService"), Hostname, Justification);
				}
			} else {
				if (ExpiryOperation) {
					return string.Format(Language.GetSystemString("expirePasswordJustification_JSON_Regular"), Hostname, Justification);
				} else {
					return string.Format(Language.GetSystemString("readPasswordJustification_JSON_Regular"), Hostname, Justification);
				}
			}
		}

		/// <summary>
		/// Retrieve metadata for this object
		/// </summary>
		/// <returns>Metadata string</returns>
		public override string GetMetaData() {
			// ExpiryOperation is not stored in metadata, so objects read back by Get always report
			// false for it.
			Dictionary<string, string> metaData = new Dictionary<string, string> {
				{ "SelfService", SelfService? "Y" : "N" },
				{ "Container", Container },
				{ "Hostname", Hostname },
				{ "JustificationLen", string.IsNullOrWhiteSpace(Justification) ? "0" : Justification.Length.ToString() }
			};
			return this.AssocArrayToMetadata(metaData);
		}
		#endregion

		#region Fetch History Matching this Type
		/// <summary>
		/// Count all entries
		/// </summary>
		/// <param name="startDate">Start date (until now)</param>
		/// <param name="filter">Optional filter</param>
		/// <returns>Count of data</returns>
		public static long Count(DateTime startDate, string filter = null) {
			return HistoryLog.CountEntries(
				startDate: startDate,
				endDate: DateTime.UtcNow,
				filter: filter,
				actions: HistoryAction.Justification
			);
		}

		/// <summary>
		/// Fetch data
		/// </summary>
		/// <param name="startDate">Start date (until now)</param>
		/// <param name="filter">Filter to search with</param>
		/// <param name="start">Start</param>
		/// <param name="limit">Limit</param>
		/// <returns>Data</returns>
		public static IReadOnlyList<HLJustificationAction> Get(DateTime startDate, string filter = null, int start = 0, int limit = 500) {
			IReadOnlyList<HistoryLog> logs = HistoryLog.ReadHistory(
				startDate: startDate, endDate: DateTime.UtcNow,
				filter: filter,
				actions: HistoryAction.Justification,
				start, limit
			);
			List<HLJustificationAction> items = new List<HLJustificationAction>();
			foreach (HistoryLog hlog in logs) {
				Dictionary<string, string> metaData = MetaDataToAssocArray(hlog.MetaData);
				int plen = -1;
				if (metaData.ContainsKey("JustificationLen")) {
					// A value that fails to parse is set back to -1 so it falls through to the
					// whole-message case.
					if (!int.TryParse(metaData["JustificationLen"], out plen)) {
						plen = -1;
					}
				}
				// Unlike the authorisation read-back, blank messages are kept here, and Action is
				// fixed by GetAction rather than read from the row.
				items.Add(new HLJustificationAction {
					UserID = hlog.UserID,
					EventDate = hlog.Timestamp,
					Username = hlog.Username,
					Description = hlog.Message,
					MetaData = hlog.MetaData,
					Hostname = metaData.ContainsKey("Hostname") ? metaData["Hostname"] : "",
					Container = metaData.ContainsKey("Container") ? metaData["Container"] : "",
					SelfService = metaData.ContainsKey("SelfService") && metaData["SelfService"] == "Y",
					Justification = (plen > 0) ? hlog.Message.Substring(hlog.Message.Length - plen) : hlog.Message
				});
			}
			return items;
		}
		#endregion
	}
}
