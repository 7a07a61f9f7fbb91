/*
 * Returns a computer's BitLocker recovery records from Active Directory as a JSON resource, for a
 * user allowed to read that computer's container. ProcessPreAuthInputs turns the posted container
 * and computer GUIDs into distinguished names. Authorized depends on those names and on either the
 * user's administration flag or the user's permission on the container. ProcessPostAuthInputs
 * fixes the record limit, and LoadData uses all of these fields to query the directory and fill
 * the response. The public DataMember fields (column labels, RecoveryInformation and HasMore) form
 * the serialized output, and each successful read is written to the history log.
 */
#region

using System;
using zentenix.activedirectory;
using zentenix.activedirectory.Computers;
using zentenix.http;
using zentenix.lapsui.configuration;
using zentenix.lapsui.db.LAPSDB.ActiveDirectory;
using zentenix.lapsui.db.LAPSDB.History;
using zentenix.lapsui.db.LAPSDB.Links;
using zentenix.log;
using zentenix.system;
using zentenix.system.ExtensionMethods;
using zentenix.resourcemanager;
using System.Collections.Generic;
using System.Runtime.Serialization;
using UserSettings = zentenix.lapsui.db.LAPSDB.ActiveDirectory.User.UserSetting;

#endregion

namespace zentenix.lapsui.service.JSON.ComputerManagement;

[DResourceAttr("getbitlockerkey.json", 2, 1)]
[DataContract]
internal class GetBitlockerRecoveryKey : DynamicJSONResourceEx
{
    #region Collected inputs

    /// <summary>
    /// -1 only marks the value as unset; ProcessPostAuthInputs replaces any value of zero or less
    /// with the configured default before LoadData uses it.
    /// </summary>
    private int limit = -1;
    private string computerGuid;
    private string containerGuid;
    /// <summary>
    /// containerDN and computerDN stay null or empty when their lookups fail, and both Authorized
    /// and LoadData treat that as a rejected request.
    /// </summary>
    private string containerDN;
    private string computerDN;

    #endregion

    #region Pre-Requisites

    public override void ProcessPreAuthInputs()
    {
        base.ProcessPreAuthInputs();

        //Collect values
        containerGuid = Builder.RequestData.GetString("c", filterType: FilterType.GUID);

        computerGuid = Builder.RequestData.GetString("d", filterType: FilterType.GUID);

        //Get DN of the container to see if it exists
        containerDN = ADContainer.GetContainerDistinguishedNameFromGUID(containerGuid);

        //Now check
        if (string.IsNullOrWhiteSpace(containerDN))
            return;

        //Get the computer by GUID (if it exists) to get its DN
        if (!DomainComputer.GetComputerDetailsByGUID(computerGuid, containerDN, out _, out computerDN,
                ActiveDirectory.DomainComputerQueryConfig(true)))
            computerDN = null;
    }

    public override bool Authorized()
    {
        if (!base.Authorized())
            return false;

        //Need Service configuration to allow users to read Bitlocker keys
        if (!ActiveDirectory.AllowUsersToReadBitlockerRecoveryKey)
        {
            Log.Write("Bitlocker Recover Key retrieval is disabled.", LogCat.ERROR);
            return false;
        }

        //Need information passed to us to at least retrieve the OU
        if (string.IsNullOrWhiteSpace(containerGuid) ||
            string.IsNullOrWhiteSpace(containerDN))
        {
            Log.Write("Get Bitlocker Recovery Key requested without computer container information.", LogCat.ERROR);
            return false;
        }

        if (string.IsNullOrWhiteSpace(computerGuid) || string.IsNullOrWhiteSpace(computerDN))
        {
            Log.Write("Get Bitlocker Recovery Key requested without computer information.", LogCat.ERROR);
            return false;
        }

        //if we're an admin, we can always read
        if ((UserObject.Settings & UserSettings.Administration) == UserSettings.Administration)
            return true;

        if ((UserContainer.GetUserPermissionsByContainerGuid(UserObject.UserID, containerGuid) &
             ContainerPermission.ReadComputerInfo) == ContainerPermission.ReadComputerInfo)

            return true;

        // A request that is otherwise valid but lacks permission is recorded as a security event
        // against the computer's DN before it is refused.
        HistoryLog.Security(UserObject.UserID,
            Builder.GetLanguageString("historyLog_Event_DenyReadBitlocker"),
            computerDN);

        return false;
    }

    public override void ProcessPostAuthInputs()
    {
        base.ProcessPostAuthInputs();

        // Any result of zero or less, including the -1 default, falls back to the configured
        // default count.
        limit = Builder.RequestData.GetInt32("limit", -1, enforcePositive: true);

        if (limit <= 0)
            limit = ActiveDirectory.DefaultNumberOfBitlockerKeysToRetrieve;
    }

    #endregion

    #region Processing

    [DataContract]
    public class BitlockerInfo
    {
        [DataMember] public string RecoveryKey;

        [DataMember] public string RecoveryGuid;

        [DataMember] public string VolumeGuid;

        [DataMember] public string WhenCreated;
        [DataMember] public string WhenChanged;
    }

    [DataMember] public List<BitlockerInfo> RecoveryInformation;
    /// <summary>
    /// These English defaults are serialized only if LoadData exits before the localized labels are
    /// loaded.
    /// </summary>
    [DataMember] public string StrRecoveryKey = "Recovery Key";
    [DataMember] public string StrRecoveryGuid = "Recovery GUID";
    [DataMember] public string StrVolumeGuid = "Volume GUID";
    [DataMember] public string StrWhenCreated = "When Created";
    [DataMember] public string StrWhenChanged = "Last Changed";
    [DataMember] public string StrMore = "Show More";
    [DataMember] public bool HasMore = false;

    protected override void LoadData()
    {
        try
        {
            // Result starts as false, so any early return or exception leaves a failed response
            // with a message.
            Result = false;
            Message = Builder.GetLanguageString("label_Failed");

            //Check that we have a valid DN for the OU and Computer
            if (string.IsNullOrWhiteSpace(containerDN))
            {
                Message = Builder.GetLanguageString("label_InvalidRequest");
                return;
            }

            if (string.IsNullOrWhiteSpace(computerDN))
            {
                Message = Builder.GetLanguageString("label_ComputerNotFound");
                return;
            }

            //Get column headers
            StrRecoveryKey = Builder.GetLanguageString("bitlocker_RecoveryKey");
            StrRecoveryGuid = Builder.GetLanguageString("bitlocker_RecoveryGuid");
            StrVolumeGuid = Builder.GetLanguageString("bitlocker_VolumeGuid");
            StrWhenCreated = Builder.GetLanguageString("label_whenCreated");
            StrWhenChanged = Builder.GetLanguageString("label_lastChanged");
            StrMore = Builder.GetLanguageString("label_More");

            //Get bitlocker recovery information
            BitlockerRecoveryInformation r =
                DomainComputer.GetComputerBitlockerRecoveryInformationByPath(computerGuid,
                    containerDN,
                    limit,
                    ActiveDirectory.DomainComputerQueryConfig(true));

            //Recovery information will be null if there's nothing to retrieve
            if (r is null || r.Count == 0)
            {
                RecoveryInformation = null;

                Message = Builder.GetLanguageString("bitLocker_NotSet");
                return;
            }

            RecoveryInformation = [];

            //Check whether we got more than the limit
            if (r.Count > limit)
            {
                HasMore = true;

                r.RemoveLastElement();
            }

            foreach (BitlockerRecoveryInformationData b in r)
            {
                BitlockerInfo k = new BitlockerInfo();

                k.RecoveryGuid = b.RecoveryGuid;
                k.VolumeGuid = b.VolumeGuid;
                k.RecoveryKey = b.RecoveryPassword;

                // A missing timestamp gets the localized "not set" label rather than null.
                if (b.WhenCreated.HasValue)
                    k.WhenCreated = ConfigHelpers.ToFormattedDateTime(b.WhenCreated.Value, true);
                else
                    k.WhenCreated = Builder.GetLanguageString("label_NotSet");
                
                if (b.WhenChanged.HasValue)
                    k.WhenChanged = ConfigHelpers.ToFormattedDateTime(b.WhenChanged.Value, true);
                else
                    k.WhenChanged = Builder.GetLanguageString("label_NotSet");

                RecoveryInformation.Add(k);
            }

            // This catches the case where trimming or the loop left nothing, and reports "not set"
            // just as an empty query does.
            if (RecoveryInformation.Count == 0)
            {
                RecoveryInformation = null;

                Message = Builder.GetLanguageString("bitLocker_NotSet");
                return;
            }

            Result = true;
            Message = "OK";

            //Record history that we are retrieving an action
            HistoryLog.Insert(HistoryAction.ReadBitlockerRecoveryKey, UserObject.UserID,
                Builder.GetLanguageString("historyLog_Event_ReadBitlocker"),
                computerDN);
        }
        catch (Exception e)
        {
            Log.WriteException("Exception getting Bitlocker Recovery Key", e);
            Message = Builder.GetLanguageString("bitLocker_Exception");
        }
    }

    #endregion
}
