/*
 * Hourly task that re-fetches SAML identity provider metadata for providers whose own refresh
 * interval has elapsed. Each due provider is passed, together with its metadata URI, to
 * SAMLHandler.RetrieveIdPSAMLMetaData. A provider whose refresh throws is logged and skipped, and
 * is checked again on the next pass. The provider list is saved and dumped only when at least one
 * refresh succeeded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using zentenix.log;
using System.Threading;
using zentenix.lapsui.configuration;
using zentenix.lapsui.configuration.SAMLEntities;
using zentenix.lapsui.service.WebRequestHandler.Login;

namespace zentenix.lapsui.service.Management.Workers
{
	class SAMLIdPMetadataRefresh : ManagementWorkerTask
	{
		public override string Name
		{
			get { return "SAML IdP Metadata Refresh"; }
		}

		public override string Key
		{
			get { return "SAMLIdPMetadataRefresh"; }
		}

		public SAMLIdPMetadataRefresh() : base()
		{
			this.ExecuteFrequencyMins = 60;
			this.StartupDelayMins = 6;
		}

		protected override void RunWorkerTask(CancellationToken cancellationToken)
		{
			if(configuration.SAML.IdentityProviderCount == 0)
			{
				return;
			}

			this.WorkerLog("Running SAML Idp Metadata Refresh task...", LogCat.Information3);

			try
			{
				IReadOnlyList<IdentityProvider> idps = configuration.SAML.GetAllIdentityProviders();

				if(idps == null || idps.Count == 0)
				{
					this.WorkerLog("No IdPs to refresh.", LogCat.Information3);
					return;
				}

				bool anyUpdated = false;

				// loop idp
				foreach(IdentityProvider idp in idps)
				{
					// Only providers with a defined entity descriptor that were set up from
					// metadata are considered; all others are never refreshed here.
					if(idp.EntityDescriptorIsDefined() && idp.FromMetadata)
					{
						// if last update plus frequency is in the past, its time to update
						if(!((idp.LastUpdated + idp.AutoUpdateFrequency) > DateTime.UtcNow))
						{
							this.WorkerLog(string.Format("IdP {0} update from metadata at {1}. Last Update {2}, Frequency: {3}.", 
								idp.Name, idp.MetaDataUri, ConfigHelpers.ToFormattedDateTime(idp.LastUpdated, true), idp.AutoUpdateFrequency), LogCat.Information3);

							try
							{
								SAMLHandler.RetrieveIdPSAMLMetaData(idp.MetaDataUri, idp);

								this.WorkerLog("Finished updating IdP " + idp.Name + " at " + ConfigHelpers.ToFormattedDateTime(idp.LastUpdated, true) + ". Next update: " +
									ConfigHelpers.ToFormattedDateTime(idp.LastUpdated + idp.AutoUpdateFrequency, true), LogCat.Information3);

								anyUpdated = true;
							}
							catch(Exception ex)
							{
								Log.WriteException("Exception refreshing IdP " + idp.Name + " (" + idp.ID + ") from metadata " + idp.MetaDataUri + ".", ex);
							}
						}
					}
				}

				// Saving once after the loop gives a single write per pass. Nothing is written
				// when no provider was due or every refresh failed.
				if(anyUpdated)
				{
					configuration.SAML.SaveIdentityProviders();
					configuration.SAML.Dump();
				}
			}
			catch(Exception ex)
			{
				Log.WriteException("Exception when running SAML Idp Metadata Refresh.", ex);
			}
		}
	}
}
