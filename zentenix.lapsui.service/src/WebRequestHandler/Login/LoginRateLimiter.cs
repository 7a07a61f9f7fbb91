using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using zentenix.log;

namespace zentenix.lapsui.service.WebRequestHandler.Login
{
	/// <summary>
	/// Counts login attempts per address within a sliding window; at defaults, the sixth attempt
	/// within 10 minutes is refused.
	/// </summary>
	internal class LoginRateLimiter
	{
		private readonly int _maxRequests;
		private readonly TimeSpan _timeWindow;
		private readonly ConcurrentDictionary<string, List<DateTime>> _requests;

		public LoginRateLimiter(int maxRequests = 5, int timeWindowMinutes = 10)
		{
			_maxRequests = maxRequests;
			_timeWindow = TimeSpan.FromMinutes(timeWindowMinutes);
			_requests = new ConcurrentDictionary<string, List<DateTime>>();
		}

		public bool AllowRequest(string ipAddress)
		{
			// Clean up old entries first
			CleanupOldRequests();

			var now = DateTime.UtcNow;
			var timeLimit = now - _timeWindow;

			// Get or add the request list for this IP
			var requestTimes = _requests.GetOrAdd(ipAddress, _ => new List<DateTime>());

			// Thread-safe access to this IP's request list
			lock (requestTimes)
			{
				// Remove old timestamps
				requestTimes.RemoveAll(timestamp => timestamp < timeLimit);

				// Check if we're over the limit
				if (requestTimes.Count >= _maxRequests)
				{
					Log.Write(string.Format("Rejected login as there have been {0} requests made in the last {1} minutes.", requestTimes.Count, _timeWindow.TotalMinutes), LogCat.WARNING);
					return false;
				}

				// Add new request timestamp
				requestTimes.Add(now);
			}

			return true;
		}

		/// <summary>
		/// Walks every address on each call, so addresses that stop sending do not keep their
		/// entries.
		/// </summary>
		private void CleanupOldRequests()
		{
			var now = DateTime.UtcNow;
			var timeLimit = now - _timeWindow;

			// Check each IP in the dictionary
			foreach (var kvp in _requests)
			{
				lock (kvp.Value)
				{
					// Remove old timestamps
					kvp.Value.RemoveAll(timestamp => timestamp < timeLimit);
					// If list is empty, remove the IP entry
					if (kvp.Value.Count == 0)
					{
						// An entry removed here may already be held by another call, which then
						// adds a timestamp to a list no longer in the dictionary.
						_requests.TryRemove(kvp.Key, out _);
					}
				}
			}
		}
	}
}
