/*
 * Creates or updates an Entra tenant connection from a posted administration form. LoadData reads
 * every field, normalizes the proxy URL and the certificate selection, and builds the tenant
 * flags. It then validates the required values before writing anything, so a rejected form changes
 * nothing. A positive tid updates that tenant record in place; otherwise a new tenant is added
 * using either certificate or secret authentication. Proxy credentials are stored separately, and
 * only after the tenant row has been saved successfully.
 */
#region

using System;
using zentenix.http;
using zentenix.lapsui.db.LAPSDB.Entra;
using zentenix.log;
using zentenix.system;
using zentenix.system.ExtensionMethods;
using zentenix.resourcemanager;
using System.Runtime.Serialization;
using UserSettings = zentenix.lapsui.db.LAPSDB.ActiveDirectory.User.UserSetting;

#endregion

namespace zentenix.lapsui.service.JSON.Config.Entra;

[DResourceAttr("save-entra-tenant-config.json", 2, 1)]
[DataContract]
internal class SaveTenantConfiguration : DynamicJSONResourceEx
{
    #region Entrypoint

    /// <summary>
    /// Only users with the Administration setting may save tenant configuration.
    /// </summary>
    public override bool Authorized()
    {
        if (!base.Authorized())
            return false;

        //Must have administration permissions
        if ((UserObject.Settings & UserSettings.Administration) != UserSettings.Administration)
            return false;

        return true;
    }

    protected override void LoadData()
    {
        // Result starts as false, so every validation return reports failure along with its own
        // message.
        Result = false;
        // A tid of zero or less, including the -1 default, selects the add path further down.
        long tid = Builder.RequestData.GetInt64("tid", -1);
        var displayName = Builder.RequestData.GetString("conf-tenant-display-name", string.Empty,
            stringFilterType: FilterType.WebSafe, flags: FilterFlags.Trim);
        var graphEndpoint = Builder.RequestData.GetString("conf-tenant-graph-endpoint", string.Empty,
            stringFilterType: FilterType.URI);
        var tenantId = Builder.RequestData.GetString("conf-tenant-id", string.Empty,
            stringFilterType: FilterType.GUID);
        var clientId = Builder.RequestData.GetString("conf-tenant-client-id", string.Empty,
            stringFilterType: FilterType.GUID);
        // This field carries the thumbprint and the store together; they are split further down.
        var certThumbprint = Builder.RequestData.GetString("conf-tenant-cert", string.Empty,
            stringFilterType: FilterType.WebSafe, flags: FilterFlags.ValueList);
        // This is filled only from the certificate field and stays empty when no certificate is
        // chosen.
        var certStore = string.Empty;
        var clientSecret = Builder.RequestData.GetString("conf-tenant-secret", string.Empty,
            stringFilterType: FilterType.WebSafe);
        var disableGroups = Builder.RequestData.GetBoolean("conf-tenant-dis-groups");
        var cacheGroups = Builder.RequestData.GetBoolean("conf-tenant-cache");
        // The group refresh interval defaults to 240 and the page size to 20 when they are not
        // posted.
        var cacheGroupsInterval = Builder.RequestData.GetInt32("conf-tenant-group-refresh", 240, enforcePositive: true);
        var groupsFilter = Builder.RequestData.GetString("conf-tenant-group-filter", filterType: FilterType.WebSafe);
        var groupsPageSize = Builder.RequestData.GetInt32("conf-tenant-group-page-size", 20, enforcePositive: true);
        var proxyUri = Builder.RequestData.GetString("conf-tenant-proxy-uri");
        var proxyUn = Builder.RequestData.GetString("conf-tenant-proxy-pxun");
        var proxyPwd = Builder.RequestData.GetString("conf-tenant-proxy-pxpw");
        EntraTenant.TenantFlags tenantSettings;

        // A blank proxy value is stored as null rather than as an empty string.
        if (string.IsNullOrWhiteSpace(proxyUri))
            proxyUri = null;
        else
        {
            Log.Write("Validating web proxy URL: {0}", LogCat.INFO, proxyUri.SanitizeString());

            // Parsing through Uri both validates the address and normalizes it to its absolute
            // form. An unparsable value is logged and dropped, so the tenant is saved without a
            // proxy instead of the save failing.
            try
            {
                Uri u = new Uri(proxyUri);
                proxyUri = u.AbsoluteUri;
            }
            catch (Exception ex)
            {
                Log.WriteException("Failed to validate proxy URI: {0}. Value will not be set.", ex,
                    proxyUri.SanitizeString());
                proxyUri = null;
            }
        }

        // "NONE", in any letter case, means no certificate. Otherwise the value must be
        // thumbprint|store: "AB12|MY" gives thumbprint AB12 and store MY, while a value with no
        // bar or with extra bars is discarded.
        if (string.Equals(certThumbprint, "NONE", StringComparison.OrdinalIgnoreCase))
            certThumbprint = string.Empty;
        else if (!string.IsNullOrWhiteSpace(certThumbprint))
        {
            string[] ts = certThumbprint.Split('|');

            if (ts.Length != 2)
                certThumbprint = string.Empty;
            else
            {
                certThumbprint = ts[0];
                certStore = ts[1];
            }
        }

        // The flags are rebuilt from the two checkboxes on every save, so an unchecked box clears
        // its flag on an update.
        tenantSettings = EntraTenant.TenantFlags.None;
        if (disableGroups)
            tenantSettings |= EntraTenant.TenantFlags.DisableGroups;

        if (cacheGroups)
            tenantSettings |= EntraTenant.TenantFlags.UseCache;

        if (string.IsNullOrWhiteSpace(displayName))
        {
            Message = Builder.GetLanguageString("entraConfig_TenantConfig_DisplayNameRequired");
            return;
        }

        if (string.IsNullOrWhiteSpace(tenantId))
        {
            Message = Builder.GetLanguageString("entraConfig_TenantConfig_TenantIdRequired");
            return;
        }

        if (string.IsNullOrWhiteSpace(clientId))
        {
            Message = Builder.GetLanguageString("entraConfig_TenantConfig_ClientIdRequired");
            return;
        }

        // At least one authentication method is required, and a malformed certificate value that
        // was discarded above counts as none.
        if (string.IsNullOrWhiteSpace(certThumbprint) && string.IsNullOrWhiteSpace(clientSecret))
        {
            Message = Builder.GetLanguageString("entraConfig_TenantConfig_AuthenticationRequired");
            return;
        }

        // Any page size below 1 falls back to 20.
        if (groupsPageSize < 1)
            groupsPageSize = 20;

        if (tid > 0)
        {
            Log.Write(string.Format("Saving Entra Tenant {0} with database ID {1}.", displayName, tid),
                LogCat.ACTION);

            //Save
            EntraTenant tenant = EntraTenant.GetById(tid);

            if (tenant == null)
            {
                Log.Write(string.Format("Failed to save Entra Tenant {0} with database ID {1}: Tenant not found.",
                        displayName, tid), LogCat.ERROR);
                Message = Builder.GetLanguageString("entraConfig_TenantConfig_NotFound");
                return;
            }

            //Update values
            tenant.DisplayName = displayName;
            tenant.EntraGraphUri = graphEndpoint;
            tenant.TenantID = tenantId;
            tenant.ClientID = clientId;

            // A certificate takes precedence over a secret when both are posted, and choosing one
            // clears the other on the record.
            if (!string.IsNullOrWhiteSpace(certThumbprint))
            {
                tenant.CertificateThumbprint = certThumbprint;
                tenant.SecretValue = null;
            }
            else if (!string.IsNullOrWhiteSpace(clientSecret))
            {
                tenant.CertificateThumbprint = null;
                // A secret ending in this run of asterisks is not stored, so the existing
                // SecretValue is kept while the certificate is still cleared.
                if (!clientSecret.EndsWith("*******************"))
                    tenant.SecretValue = clientSecret;
            }

            tenant.Settings = tenantSettings;
            tenant.GroupRefreshIntervalMins = cacheGroupsInterval;
            tenant.GroupFilter = groupsFilter;
            tenant.GroupPageSize = groupsPageSize;
            tenant.WebProxyAddress = proxyUri;

            // Proxy credentials are written only after the row updates, keyed by the tenant's own
            // TID.
            if (tenant.Update())
            {
                EntraTenant.SetProxyCredentials(tenant.TID, proxyUn, proxyPwd);

                Result = true;
                Message = Builder.GetLanguageString("entraConfig_TenantConfig_TenantSaved");
                Log.Write("Entra Tenant saved.", LogCat.ACTION);
            }
            else
            {
                Message = Builder.GetLanguageString("entraConfig_TenantConfig_SaveFailed");
                Log.Write("Attempt to write Entra Tenant information to the database failed. No error was given.",
                    LogCat.DATABASE);
            }
        }
        else
        {
            //Save new
            if (!string.IsNullOrWhiteSpace(certThumbprint))
            {
                // New tenants follow the same order, certificate before secret. Any store other
                // than MY, including an empty one, is saved as ROOT.
                long newTid = EntraTenant.AddTenantWithCertificate(tenantId, graphEndpoint, clientId, certThumbprint,
                    certStore == "MY" ? "MY" : "ROOT",
                    displayName, tenantSettings, cacheGroupsInterval, groupsFilter, groupsPageSize, proxyUri);

                // A positive ID means the insert succeeded, and only then are the proxy
                // credentials attached to the new tenant.
                if (newTid > 0)
                {
                    EntraTenant.SetProxyCredentials(newTid, proxyUn, proxyPwd);
                    Result = true;
                    Message = Builder.GetLanguageString("entraConfig_TenantConfig_TenantSaved");
                    Log.Write("Entra Tenant added.", LogCat.ACTION);
                }
                else
                {
                    Message = Builder.GetLanguageString("entraConfig_TenantConfig_SaveFailed");
                    Log.Write("Attempt to write Entra Tenant information to the database failed. No error was given.",
                        LogCat.DATABASE);
                }
            }
            else if (!string.IsNullOrWhiteSpace(clientSecret))
            {
                long newTid = EntraTenant.AddTenantWithSecret(tenantId, graphEndpoint, clientId, clientSecret,
                    displayName, tenantSettings, cacheGroupsInterval, groupsFilter, groupsPageSize, proxyUri);

                if (newTid > 0)
                {
                    EntraTenant.SetProxyCredentials(newTid, proxyUn, proxyPwd);
                    Result = true;
                    Message = Builder.GetLanguageString("entraConfig_TenantConfig_TenantSaved");
                    Log.Write("Entra Tenant added.", LogCat.ACTION);
                }
                else
                {
                    Message = Builder.GetLanguageString("entraConfig_TenantConfig_SaveFailed");
                    Log.Write("Attempt to write Entra Tenant information to the database failed. No error was given.",
                        LogCat.DATABASE);
                }
            }
            else
            {
                Message = Builder.GetLanguageString("entraConfig_TenantConfig_SaveFailed");
                Log.Write(
                    "Attempt to write Entra Tenant information to the database failed. No authentication scheme was supplied.",
                    LogCat.DATABASE);
            }
        }
    }

    #endregion
}
