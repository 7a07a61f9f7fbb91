/*
 * Returns BitLocker recovery keys for an Entra device, reached through a tenant container, as a
 * JSON resource. ProcessPreAuthInputs collects the container and device GUIDs, the key limit and
 * count, and the container DN. Authorized checks the setting, the inputs, and either
 * administration rights or container permission. ProcessPostAuthInputs maps a tenant-type
 * container to its virtual container ID. LoadData resolves the tenant, confirms the device belongs
 * to the posted group, and fills RecoveryInformation. Each step reads fields written by the steps
 * before it.
 */
#region

using System;
using zentenix.http;
using zentenix.lapsui.configuration;
using zentenix.lapsui.db.LAPSDB.ActiveDirectory;
using zentenix.lapsui.db.LAPSDB.Entra;
using zentenix.lapsui.db.LAPSDB.History;
using zentenix.lapsui.db.LAPSDB.Links;
using zentenix.lapsui.entra;
using zentenix.log;
using zentenix.system;
using zentenix.system.ExtensionMethods;
using zentenix.resourcemanager;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using UserSettings = zentenix.lapsui.db.LAPSDB.ActiveDirectory.User.UserSetting;

#endregion

namespace zentenix.lapsui.service.JSON.ComputerManagement;

[DResourceAttr("getbitlockerkey_entra.json", 2, 1)]
[DataContract]
internal class GetBitlockerRecoveryKeyEntra : DynamicJSONResourceEx
{
    #region Collected inputs

    /// <summary>
    /// This stays -1 when the container fails to load or is not a tenant container.
    /// </summary>
    private long tenantVcId = -1;
    private string computerGuid;
    private string containerGuid;
    private string containerDN;
    /// <summary>
    /// bitlockerKeyLimit caps how many keys are fetched. totalBitlockerKeyCount is the caller's own
    /// count and is used only to decide whether to offer more. Both are read from the query string
    /// and default to 1.
    /// </summary>
    private int bitlockerKeyLimit = 1;
    private int totalBitlockerKeyCount;


    #endregion

    #region Pre-Requisites

    public override void ProcessPreAuthInputs()
    {
        base.ProcessPreAuthInputs();

        //Collect values
        containerGuid = Builder.RequestData.GetString("c", filterType: FilterType.GUID);

        computerGuid = Builder.RequestData.GetString("d", filterType: FilterType.GUID);

        bitlockerKeyLimit = Builder.RequestData.GetInt32("limit", 1, Request.PostDataType.QueryString, false);

        totalBitlockerKeyCount = Builder.RequestData.GetInt32("count", 1, Request.PostDataType.QueryString, false);

        //Get OU by its GUID to get the DN
        containerDN =  ADContainer.GetContainerDistinguishedNameFromGUID(containerGuid);
    }

    public override bool Authorized()
    {
        if (!base.Authorized())
            return false;

        //Need Service configuration to allow users to read Bitlocker keys
        if (!ActiveDirectory.AllowUsersToReadBitlockerRecoveryKey)
        {
            Log.Write("Bitlocker Recover Key (Entra) retrieval is disabled.", LogCat.ERROR);
            return false;
        }

        //Need information passed to us to at least retrieve the OU
        if (string.IsNullOrWhiteSpace(containerGuid) ||
            string.IsNullOrWhiteSpace(containerDN))
        {
            Log.Write("Get Bitlocker Recovery Key (Entra) requested without computer container information.",
                LogCat.ERROR);
            return false;
        }

        if (string.IsNullOrWhiteSpace(computerGuid))
        {
            Log.Write("Get Bitlocker Recovery Key (Entra) requested without computer information.", LogCat.ERROR);
            return false;
        }

        //if we're an admin, we can always read
        if ((UserObject.Settings & UserSettings.Administration) == UserSettings.Administration)
            return true;

        if ((UserContainer.GetUserPermissionsByContainerGuid(UserObject.UserID, containerGuid) &
             ContainerPermission.ReadComputerInfo) == ContainerPermission.ReadComputerInfo)

            return true;

        // The denial is logged against the device GUID, because no device DN is resolved in this
        // resource.
        HistoryLog.Security(UserObject.UserID,
            Builder.GetLanguageString("historyLog_Event_DenyReadBitlocker"),
            computerGuid);

        return false;
    }

    public override void ProcessPostAuthInputs()
    {
        base.ProcessPostAuthInputs();

        ADContainer con = new ADContainer();

        // A container that fails to load or is not a tenant leaves tenantVcId at -1.
        if (!con.LoadByGUID(containerGuid, false, false))
            return;

        if (con.ContainerType != ADContainer.ContainerTypeValue.Tenant)
            return;

        tenantVcId = con.ParentID;
    }

    #endregion

    #region Processing

    [DataContract]
    public class BitlockerInfo
    {
        [DataMember] public string RecoveryKey;

        [DataMember] public string WhenCreated;
    }

    [DataMember] public List<BitlockerInfo> RecoveryInformation;
    [DataMember] public string StrRecoveryKey = "Recovery Key";
    [DataMember] public string StrWhenCreated = "When Created";
    [DataMember] public bool More = false;
    [DataMember] public string MoreText = "";

    protected override void LoadData()
    {
        try
        {
            Result = false;
            Message = Builder.GetLanguageString("label_Failed");

            // The list is created early so the early returns below serialize an empty list; only
            // the no-keys case sets it to null.
            RecoveryInformation = [];

            //Check that we have a valid DN for the OU and Computer
            if (string.IsNullOrWhiteSpace(containerDN))
            {
                Message = Builder.GetLanguageString("label_InvalidRequest");
                return;
            }

            //Get column headers
            StrRecoveryKey = Builder.GetLanguageString("bitlocker_RecoveryKey");
            StrWhenCreated = Builder.GetLanguageString("label_whenCreated");

            //Get bitlocker recovery information
            long tId= EntraTenant.GetIdByVirtualContainerId(tenantVcId);

            // When no tenant ID above zero is found, nothing below runs, and the response keeps
            // Result false with the generic failure message.
            if (tId > 0)
            {
                EntraConnector cb = (EntraConnector.GetConnector<EntraConnector>(tId)!);

                // The device (by its device ID) must be a member of the posted group.
                if (!((EntraGroupsConnector)EntraConnector.GetConnector<EntraGroupsConnector>(tId)!).GetGroupDevices(containerGuid, null, false)
                        .Any(m => string.Equals(m.DeviceId, computerGuid, StringComparison.InvariantCultureIgnoreCase)))
                    return;

                List<EntraBitlockerKeyItem> r =
                    cb.GetBitlockerKeys(computerGuid, computerGuid, bitlockerKeyLimit);

                //Recovery information will be null if there's nothing to retrieve
                if (r is null || r.Count == 0)
                {
                    RecoveryInformation = null;

                    Message = Builder.GetLanguageString("bitLocker_NotSet");
                    return;
                }

                foreach (EntraBitlockerKeyItem b in r)
                {
                    BitlockerInfo k = new BitlockerInfo();

                    k.RecoveryKey = b.Key;
                    // A missing creation date leaves WhenCreated null instead of using a "not set"
                    // label.
                    k.WhenCreated = b.CreatedDateTime.HasValue? ConfigHelpers.ToFormattedDateTime(b.CreatedDateTime.Value) : null;

                    RecoveryInformation.Add(k);
                }

                // More depends on the caller's count, not on how many keys came back. For example,
                // a limit of 1 with a count of 3 sets More, while a count of 1 leaves it false.
                if (totalBitlockerKeyCount > bitlockerKeyLimit)
                {
                    More = true;
                    MoreText = Builder.GetLanguageString("label_More");
                }

                Result = true;
                Message = "OK";

                //Record history that we are retrieving an action
                HistoryLog.Insert(HistoryAction.ReadBitlockerRecoveryKey, UserObject.UserID,
                    Builder.GetLanguageString("historyLog_Event_ReadBitlocker"),
                    computerGuid);
            }
        }
        catch (Exception e)
        {
            Log.WriteException("Exception getting Bitlocker Recovery Key", e);
            Message = Builder.GetLanguageString("bitLocker_Exception");
        }
    }

    #endregion
}
