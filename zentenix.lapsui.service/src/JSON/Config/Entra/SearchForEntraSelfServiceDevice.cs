/*
 * Searches every configured Entra tenant for devices matching an administrator's search text, and
 * returns matches up to a limit. ProcessPostAuthInputs reads the search text and the limit.
 * LoadData then queries each tenant's devices connector in turn, adding each new device with its
 * tenant ID to Devices until the limit is reached. Results from different tenants are merged, and
 * repeated IDs are skipped.
 */
#region

using System;
using zentenix.http;
using zentenix.lapsui.configuration;
using zentenix.lapsui.db.LAPSDB.Entra;
using zentenix.lapsui.entra;
using zentenix.log;
using zentenix.system.ExtensionMethods;
using zentenix.resourcemanager;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using UserSettings = zentenix.lapsui.db.LAPSDB.ActiveDirectory.User.UserSetting;

#endregion

namespace zentenix.lapsui.service.JSON.Config.Entra;

[DResourceAttr("find-entra-self-service-device.json", 2, 1)]
[DataContract]
internal class SearchForEntraSelfServiceDevice : DynamicJSONResourceEx
{
    #region Collected Inputs

    private string _displayNameSearch;

    #endregion

    #region Entrypoint

    public override bool Authorized()
    {
        if (!base.Authorized())
            return false;

        //Must have administration permissions
        if ((UserObject.Settings & UserSettings.Administration) != UserSettings.Administration)
            return false;

        return true;
    }

    public override void ProcessPostAuthInputs()
    {
        base.ProcessPostAuthInputs();
        _displayNameSearch = Builder.RequestData.GetString("s", filterType: FilterType.TextSafe);
        // enforcePositive is false, so a zero or negative limit passes through. With such a limit,
        // the first added device already makes addedCount >= _limit true, so at most one device is
        // returned.
        _limit = Builder.RequestData.GetInt32("limit", 20, enforcePositive: false);
    }

    protected override void LoadData()
    {
        Result = false;
        int addedCount = 0;

        // Empty search text returns Result false without setting a message and without contacting
        // any tenant.
        if (string.IsNullOrWhiteSpace(_displayNameSearch))
            return;

        IReadOnlyList<EntraTenant> tenants = EntraTenant.GetAllTenants();

        foreach (EntraTenant tenant in tenants)
        {
            List<EntraDeviceItem> r =
                ((EntraConnector.GetConnector<EntraDevicesConnector>(tenant.TID) as EntraDevicesConnector)!)
                    .SearchDevice(_displayNameSearch);

            if (r is not null && r.Count > 0)
                foreach (EntraDeviceItem device in r)
                    //Just in case we have duplicates from multiple Tenants, returning the same LAPS entity
                    if (!Devices.Any(d => d.ID.Equals(device.DeviceId, StringComparison.InvariantCultureIgnoreCase)))
                    {
                        // The returned ID is the device's DeviceId when the global setting asks
                        // for it and one is present; otherwise it is the item's ID.
                        if (GlobalEntraSettings.UseDeviceIdForLocalCreds && !string.IsNullOrWhiteSpace(device.DeviceId))
                            Devices.Add(new EntraDeviceResult
                            {
                                DisplayName = device.DisplayName, ID = device.DeviceId!, TenantID = tenant.TID
                            });
                        else
                            Devices.Add(new EntraDeviceResult
                            {
                                DisplayName = device.DisplayName, ID = device.ID!, TenantID = tenant.TID
                            });

                        addedCount++;

                        // This inner break ends the current tenant's list, and the check after the
                        // loop stops any remaining tenants. For example, a limit of 20 with 15
                        // matches from the first tenant takes at most 5 from the next.
                        if (addedCount >= _limit) break;
                    }

            if (addedCount >= _limit) break;
        }

        if (Devices.Count == 0)
        {
            Result = false;
            Message = Builder.GetLanguageString("selfService_EntraDeviceSearch_NotFound");
        }
        else
            Result = true;
    }

    #endregion

    #region Outputs

    [DataContract]
    public class EntraDeviceResult
    {
        [DataMember] public string DisplayName { get; set; }

        [DataMember] public string ID { get; set; }

        [DataMember] public long TenantID { get; set; }
    }

    [DataMember] public List<EntraDeviceResult> Devices { get; set; } = [];

    /// <summary>
    /// The default of 20 is overwritten in ProcessPostAuthInputs before LoadData reads it.
    /// </summary>
    private int _limit = 20;

    #endregion
}
