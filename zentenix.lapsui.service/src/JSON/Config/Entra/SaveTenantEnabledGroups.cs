/*
 * Lets an administrator switch an Entra tenant's groups on or off in one post. LoadData requires a
 * positive tenant ID. It then applies the posted enable list followed by the disable list,
 * skipping either list when it is missing or empty.
 */
#region

using System;
using zentenix.http;
using zentenix.lapsui.db.LAPSDB.Entra;
using zentenix.log;
using zentenix.resourcemanager;
using System.Runtime.Serialization;
using UserSettings = zentenix.lapsui.db.LAPSDB.ActiveDirectory.User.UserSetting;

#endregion

namespace zentenix.lapsui.service.JSON.Config.Entra;

[DResourceAttr("save-entra-tenant-groups.json", 2, 1)]
[DataContract]
internal class SaveTenantEnabledGroups : DynamicJSONResourceEx
{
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

    protected override void LoadData()
    {
        Result = false;
        long t = Builder.RequestData.GetInt64("tid", -1);
        // A missing or non-positive tid stops the request before any change is made.
        if (t <= 0)
        {
            Message = Builder.GetLanguageString("entraConfig_TenantGroupSelect_NoTenant");
            return;
        }

        try
        {
            long[] enable = Builder.RequestData.GetIntArray("groupsenable", Request.PostDataType.Form, true);

            if (enable is not null && enable.Length > 0)
            {
                Log.Write("Enabling Entra Groups (Tenant {0}): {1}", LogCat.INFO, t, string.Join(", ", enable));
                EntraGroup.EnableGroups(t, enable);
            }

            long[] disable = Builder.RequestData.GetIntArray("groupsdisable", Request.PostDataType.Form, true);

            if (disable is not null && disable.Length > 0)
            {
                Log.Write("Disabling Entra Groups (Tenant {0}): {1}", LogCat.INFO, t, string.Join(", ", disable));

                EntraGroup.DisableGroups(t, disable);
            }

            // A form with both lists empty still reports success, because Result is set once both
            // lists are handled without an error.
            Result = true;
        }
        catch (Exception e)
        {
            // The exception text itself becomes the Message and Result stays false. Any enabling
            // that finished before the exception is not undone here.
            Log.WriteException("Exception updating enabled Entra groups.", e);
            Message = e.Message;
        }
    }

    #endregion
}
