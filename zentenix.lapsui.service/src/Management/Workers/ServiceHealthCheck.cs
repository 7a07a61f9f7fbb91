/*
 * Daily self-test of the embedded web host, aimed at around 02:30. When the host reports it is
 * listening, the task requests the root URL over HTTP and/or HTTPS on each known host address. It
 * counts consecutive runs in which no request succeeded. Once that count reaches the configured
 * threshold, the task flushes the log and asks the management worker to restart immediately. Host
 * addresses are resolved once in the constructor: from the saved list, otherwise all local
 * addresses, or else the single configured address.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using zentenix.log;
using zentenix.lapsui.configuration;

namespace zentenix.lapsui.service.Management.Workers
{
	class ServiceHealthCheck : ManagementWorkerTask
	{
		public override string Name
		{
			get { return "Service Health Check"; }
		}

		public override string Key
		{
			get { return "ServiceHealthCheck"; }
		}

		/// <summary>
		/// Fixed at construction, so later address changes are not picked up by this instance.
		/// </summary>
		private List<string> _hostAddressList = new List<string>();
		/// <summary>
		/// Reset when a check passes, so only failed runs in a row are counted.
		/// </summary>
		private int _failCount;

		public ServiceHealthCheck() : base()
		{
			// run daily
			this.ExecuteFrequencyMins = 60 * 24;

			// start at 1 hours after manager worker start
			this.StartupDelayMins = 60;

			// set the desired start time of day
			this.DesiredStartTime = new TimeSpan(2, 30, 0);
			this.DesiredStartTimeTolerance = 4;

			// Sets the process-wide protocol for ServicePointManager connections to TLS 1.2 only,
			// which affects more than these checks.
			ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

			this._hostAddressList = WebHost.ReadHostAddressList();

			// With an empty saved list, all local addresses are used when no host IP is
			// configured; otherwise only that one address is used.
			if(this._hostAddressList.Count == 0)
			{
				if(string.IsNullOrWhiteSpace(WebHost.HostIPAddress))
				{
					this._hostAddressList = zentenix.http.WebHost.GetHostIPAddresses().ToList();
				}
				else
				{
					this._hostAddressList.Add(WebHost.HostIPAddress);
				}
			}
		}

		protected override void RunWorkerTask(CancellationToken cancellationToken)
		{
			this.WorkerLog("Running Service Health Check task...", LogCat.Information3);

			try
			{
				if(ServiceHandler.IsWebHostListening())
				{
					this.WorkerLog("HTTP host is initialised and listening for requests.", LogCat.Information2);

					bool passedConnectionTest = false;

					// A single successful request on any address or scheme counts as a pass for
					// the whole run. For example, HTTP failing on one address while HTTPS succeeds
					// on another still resets the count.
					foreach(string host in this._hostAddressList)
					{
						if(WebHost.HTTPEnabled)
						{
							this.WorkerLog("Checking HTTP connection on {0}:{1}...", LogCat.Information2, host, WebHost.HTTPPort);

							if(this.checkConnection("http://" + host + ":" + WebHost.HTTPPort.ToString()))
							{
								passedConnectionTest = true;
							}
						}

						if(WebHost.HTTPSEnabled)
						{
							this.WorkerLog("Checking HTTPS connection on {0}:{1}...", LogCat.Information2, host, WebHost.HTTPSPort);

							if(this.checkConnection("https://" + host + ":" + WebHost.HTTPSPort.ToString()))
							{
								passedConnectionTest = true;
							}
						}
					}

					if(passedConnectionTest)
					{
						this._failCount = 0;
					}

					// A threshold of zero or less disables counting, so failed runs then only log
					// their per-request errors.
					if(!passedConnectionTest && WebHost.AutomaticRestartOnXHealthCheckFails > 0)
					{
						this._failCount++;

						// With a threshold of 3, three failed daily runs in a row trigger the
						// restart; any pass in between resets the count to zero.
						if(this._failCount >= WebHost.AutomaticRestartOnXHealthCheckFails)
						{
							this.WorkerLog("Connection test has failed {0} times. This has now reached the threshold for an automatic service restart.", LogCat.ErrorCritical, this._failCount);
							// Flushed before the restart request so the critical message is
							// written out.
							Log.Flush();

							ManagementWorker.InitiateImmediateRestart();
						}
						else
						{
							this.WorkerLog("Connection test has failed {0} times. This is not yet at the threshold for an automatic service restart. " +
								"Restart will occur if the test fails {1} more times.", LogCat.Error, this._failCount, WebHost.AutomaticRestartOnXHealthCheckFails - this._failCount);
						}
					}
				}
				else
				{
					// This path neither increments nor resets the failure count.
					this.WorkerLog("HTTP host is either NOT initialised or is NOT listening for requests.", LogCat.ErrorCritical);
				}
			}
			catch(Exception ex)
			{
				Log.WriteException("Exception checking Service Health.", ex);
			}

			this.WorkerLog("Finished Service Health Check task...", LogCat.Information3);
		}

		/// <summary>
		/// Returns true when the page downloads and false on any error except the 401 case below.
		/// Errors are logged, not thrown.
		/// </summary>
		private bool checkConnection(string url)
		{
			using(WebClient webClient = new WebClient())
			{
				// Disables caching so each check reaches the live server.
				webClient.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);

				try
				{
					webClient.DownloadString(url);
					return true;
				}
				catch(WebException ex)
				{
					// if WIA and we get a 401, it's considered a "pass"
					if(Security.EnforceWIA && ex.Message.Contains("Unauthorized"))
					{
						// The match is on the exception message text, so it only works while the
						// message contains "Unauthorized".
						return true;
					}

					this.WorkerLog("WebException attempting to read data from {0}: {1}", LogCat.ErrorCritical, url, ex.Message);
					return false;
				}
				catch(Exception ex)
				{
					this.WorkerLog("Exception attempting to read data from {0}: {1}", LogCat.ErrorCritical, url, ex.Message);
					return false;
				}
			}
		}
	}
}
