using System;
using System.Collections.Generic;
using zentenix.lapsui.db.LAPSDB.History;
using zentenix.system.Localization;

namespace zentenix.lapsui.db.LAPSDB.History.Actions {
	/// <summary>
	/// History Log Action Class for Authorisation Requests
	/// </summary>
	public class HLAuthorisationAction : HLActionBase {
		#region Members
		/// <summary>
		/// Retrieve the action
		/// </summary>
		public HistoryAction Action { get; private set; } = HistoryAction.ReadRequest;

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
		/// Retrieve the requestor domain
		/// </summary>
		public string RequestorDomain { get; private set; } = "";

		/// <summary>
		/// Retrieve the requestor username
		/// </summary>
		public string RequestorUsername { get; private set; } = "";
		#endregion
		#region Constructors
		/// <summary>
		/// New HL Auth Action Object
		/// </summary>
		public HLAuthorisationAction() {
		}

		/// <summary>
		/// New HL Auth Action Object (for Request)
		/// </summary>
		/// <param name="action">Action</param>
		/// <param name="userId">UserID</param>
		/// <param name="container">Container Name</param>
		/// <param name="hostname">Hostname</param>
		/// <param name="justification">Justification</param>
		/// <param name="selfService">Self-service</param>
		public HLAuthorisationAction(HistoryAction action, long userId, string container, string hostname,
				string justification, bool selfService = false) {
			this.Action = action;
			this.UserID = userId;
			this.Container = container;
			this.Hostname = hostname;
			this.SelfService = selfService;
			this.Justification = justification;
		}

		/// <summary>
		/// New HL Auth Action Object (for Authorise/Deny)
		/// </summary>
		/// <param name="action">Action</param>
		/// <param name="userId">UserID</param>
		/// <param name="requestorDomain">Domain</param>
		/// <param name="requestorUsername">Username to authorise</param>
		/// <param name="container">Container Name</param>
		/// <param name="hostname">Hostname</param>
		/// <param name="justification">Justification</param>
		/// <param name="selfService">Self-service</param>
		public HLAuthorisationAction(HistoryAction action, long userId, string requestorDomain, string requestorUsername,
				string container, string hostname, string justification, bool selfService = false) {
			this.Action = action;
			this.UserID = userId;
			this.Container = container;
			this.Hostname = hostname;
			this.SelfService = selfService;
			this.Justification = justification;
			this.RequestorDomain = requestorDomain;
			this.RequestorUsername = requestorUsername;
		}
		#endregion

		#region Action Base Overrides
		/// <summary>
		/// Get this action
		/// </summary>
		/// <returns>Action</returns>
		public override HistoryAction GetAction() {
			return Action;
		}

		/// <summary>
		/// Retrieve this action's textual message
		/// </summary>
		/// <returns>Textual message</returns>
		public override string GetMessage() {
			// Each action has its own template with a justification and a "_NoJust" template
			// without one. A whitespace-only justification counts as none. Request templates take
			// hostname and container first, while authorise and deny templates take domain and
			// username first.
			if (Action == HistoryAction.ReadRequest) {
				if (string.IsNullOrWhiteSpace(Justification)) {
					return string.Format(Language.GetSystemString("historyLog_Event_RequestPassword_NoJust"), Hostname, Container);
				} else {
					return string.Format(Language.GetSystemString("historyLog_Event_RequestPassword"), Hostname, Container, Justification);
				}
			} else if (Action == HistoryAction.ResetRequest) {
				if (string.IsNullOrWhiteSpace(Justification)) {
					return string.Format(Language.GetSystemString("historyLog_Event_RequestReset_NoJust"), Hostname, Container);
				} else {
					return string.Format(Language.GetSystemString("historyLog_Event_RequestReset"), Hostname, Container, Justification);
				}
			} else if(Action == HistoryAction.AuthoriseRead) {
				if (string.IsNullOrWhiteSpace(Justification)) {
					return string.Format(Language.GetSystemString("historyLog_Event_AuthoriseRead_NoJust"),
						RequestorDomain, RequestorUsername, Hostname, Container);
				} else {
					return string.Format(Language.GetSystemString("historyLog_Event_AuthoriseRead"),
						RequestorDomain, RequestorUsername, Hostname, Container, Justification);
				}
			} else if (Action == HistoryAction.AuthoriseReset) {
				if (string.IsNullOrWhiteSpace(Justification)) {
					return string.Format(Language.GetSystemString("historyLog_Event_AuthoriseReset_NoJust"),
						RequestorDomain, RequestorUsername, Hostname, Container);
				} else {
					return string.Format(Language.GetSystemString("historyLog_Event_AuthoriseReset"),
						RequestorDomain, RequestorUsername, Hostname, Container, Justification);
				}
			} else if (Action == HistoryAction.DenyRead) {
				if (string.IsNullOrWhiteSpace(Justification)) {
					return string.Format(Language.GetSystemString("historyLog_Event_DenyRead_NoJust"),
						RequestorDomain, RequestorUsername, Hostname, Container);
				} else {
					return string.Format(Language.GetSystemString("historyLog_Event_DenyRead"),
						RequestorDomain, RequestorUsername, Hostname, Container, Justification);
				}
			} else if (Action == HistoryAction.DenyReset) {
				if (string.IsNullOrWhiteSpace(Justification)) {
					return string.Format(Language.GetSystemString("historyLog_Event_DenyReset_NoJust"),
						RequestorDomain, RequestorUsername, Hostname, Container);
				} else {
					return string.Format(Language.GetSystemString("historyLog_Event_DenyReset"),
						RequestorDomain, RequestorUsername, Hostname, Container, Justification);
				}
			} else {
				// Any other action gets a fixed English text that is not localised.
				return "Unknown Action";
			}
		}

		/// <summary>
		/// Retrieve metadata for this object
		/// </summary>
		/// <returns>Metadata string</returns>
		public override string GetMetaData() {
			// Only the justification's length is kept in metadata, not its text. Get relies on
			// that length to cut the justification back out of the message, so the two must stay
			// in step with the templates.
			Dictionary<string, string> metaData = new Dictionary<string, string> {
				{ "SelfService", SelfService ? "Y" : "N" },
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
			// This action set must stay the same as the one in Get, or counts and pages will
			// disagree.
			return HistoryLog.CountEntries(
				startDate: startDate,
				endDate: DateTime.UtcNow,
				filter: filter,
				actions: HistoryAction.ReadRequest | HistoryAction.ResetRequest | HistoryAction.AuthoriseRead | HistoryAction.AuthoriseReset | HistoryAction.DenyRead | HistoryAction.DenyReset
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
		public static IReadOnlyList<HLAuthorisationAction> Get(DateTime startDate, string filter = null, int start = 0, int limit = 500) {
			// Paging is applied by the history query before blank messages are dropped, so start
			// and limit count stored rows, not returned items.
			IReadOnlyList<HistoryLog> logs = HistoryLog.ReadHistory(
				startDate: startDate, endDate: DateTime.UtcNow,
				filter: filter,
				actions: HistoryAction.ReadRequest | HistoryAction.ResetRequest | HistoryAction.AuthoriseRead | HistoryAction.AuthoriseReset | HistoryAction.DenyRead | HistoryAction.DenyReset,
				start, limit
			);
			List<HLAuthorisationAction> items = new List<HLAuthorisationAction>();
			foreach (HistoryLog hlog in logs) {
				// Entries with a blank message are skipped, so the returned list may hold fewer
				// items than the limit even when more rows exist.
				if (string.IsNullOrWhiteSpace(hlog.Message)) {
					continue;
				}

				Dictionary<string, string> metaData = MetaDataToAssocArray(hlog.MetaData);

				string pText = hlog.Message;
				// Stays -1 when there is no JustificationLen key or it does not parse, and pText
				// then keeps the whole message.
				int plen = -1;
				// Records written without a justification store JustificationLen as "0", so the
				// Substring takes zero characters and Justification comes back empty.
				if (metaData.ContainsKey("JustificationLen")) {
					if (int.TryParse(metaData["JustificationLen"], out plen)) {
						// Recovers the justification from the end of the stored message, taking
						// plen characters that stop two characters short of its end. This relies
						// on every justified message template ending with the justification
						// followed by exactly two more characters. With a message of length 50 and
						// JustificationLen 10, this reads characters 38 to 47.
						pText = hlog.Message.Substring(hlog.Message.Length - plen - 2, plen);
					}
				}

				// RequestorDomain and RequestorUsername are never written to metadata, so they
				// always read back empty here.
				items.Add(new HLAuthorisationAction {
					Action = hlog.Action,
					UserID = hlog.UserID,
					EventDate = hlog.Timestamp,
					Username = hlog.Username,
					Description = hlog.Message,
					MetaData = hlog.MetaData,
					Hostname = metaData.ContainsKey("Hostname") ? metaData["Hostname"] : "",
					Container = metaData.ContainsKey("Container") ? metaData["Container"] : "",
					SelfService = metaData.ContainsKey("SelfService") && metaData["SelfService"] == "Y",
					Justification = pText
				});
			}
			return items;
		}
		#endregion
	}
}
