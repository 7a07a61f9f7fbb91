/*
 * Implements the task that shuts down a remote computer through WMI's
 * Win32_OperatingSystem.Win32ShutdownTracker method. It adds form fields for a comment, a timeout
 * and a force option, and reads the posted values back with fallbacks and clamping. RunTask sends
 * the request, turns the returned code or any caught exception into Result and ResultMessage, and
 * writes one history entry per run through the base class's event.
 */
using zentenix.http.Components;
using zentenix.http.Components.Forms;
using zentenix.http.Components.Icons;
using zentenix.http.DResource;
using zentenix.lapsui.db.LAPSDB.History;
using zentenix.lapsui.db.LAPSDB.Links;
using zentenix.log;
using zentenix.system.Localization;
using System;
using System.Collections.Generic;
using System.Management;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;

namespace zentenix.lapsui.service.Management.ComputerManagement
{
    [DataContract(Name = "Shutdown")]
    internal class Shutdown : ComputerManagementTask
    {
        /// <summary>
        /// Applied twice: as the input's maxlength in the browser and as server-side truncation in
        /// ProcessFormInputs.
        /// </summary>
        private const int MAX_COMMENT_LENGTH = 256;

        public override string NameString { get { return "computerManagement_Shutdown"; } }
        public override string DescriptionString { get { return "computerManagement_Shutdown_Desc"; } }
        public override string SettingsString { get { return "computerManagement_Shutdown_Settings"; } }
        /// <summary>
        /// The base registry matches this value against the configured enabled-task keys and
        /// against the GUID passed to GetByGUID.
        /// </summary>
        public override string GUID { get { return "{5B6136E4-0B49-4EFC-B4FD-F62A6E710130}"; } }
        public override LineAwesomeIcon Icon { get { return LineAwesomeIcon.Power_off_circle; } }
        public override ContainerPermission RequiredPermission { get { return ContainerPermission.Shutdown; } }
        public override bool RequiresConfirmation
        {
            get
            {
                return true;
            }
        }

        [DataMember]
        public string Comment { get; set; }
        /// <summary>
        /// Win32ShutdownTracker's Timeout is in seconds. The default of 30 matches both the form's
        /// initial value and the fallback in ProcessFormInputs.
        /// </summary>
        [DataMember]
        public int Timeout { get; set; } = 30;
        [DataMember]
        public bool Force { get; set; }

        /// <summary>
        /// Needed by the base registry's reflection, which creates an instance to read metadata.
        /// </summary>
        public Shutdown()
        { }
        /// <summary>
        /// Matches the argument list that GetByGUID passes to Activator.CreateInstance.
        /// </summary>
        public Shutdown(string hostname, string computerGuid, long containerId, long userId)
            : base(hostname, computerGuid, containerId, userId)
        { }

        /// <summary>
        /// The input IDs written here must match the keys that ProcessFormInputs reads from the
        /// request.
        /// </summary>
        public override void GetAdditionalFormInputs(ResourceBuilder builder)
        {
            base.GetAdditionalFormInputs(builder);

            using (var formGroup = new FormGroup(builder.HTMLContent))
            {
                formGroup.Initialise();

                using (var label = new Label(builder.HTMLContent, "cmt-shutdown-comment"))
                {
                    label.Required();
                    label.Append(builder.GetLanguageString("computerManagement_Restart_Message"));
                }

                using (var input = Input.Text(builder.HTMLContent, new ComponentAttributes("cmt-shutdown-comment")))
                {
                    input.MaxLength = MAX_COMMENT_LENGTH;
                    input.Required();
                    input.Value = builder.GetLanguageString("computerManagement_Shutdown_DefaultMessage");
                }
            }

            using (var formGroup = new FormGroup(builder.HTMLContent))
            {
                formGroup.Initialise();

                using (var label = new Label(builder.HTMLContent, "cmt-shutdown-timeout"))
                {
                    label.Required();
                    label.Append(builder.GetLanguageString("computerManagement_Restart_Timeout"));
                }

                // The browser-side range of 0 to 86400 seconds (one day) is the same range that
                // ProcessFormInputs enforces.
                using (var input = Input.Number(builder.HTMLContent, 0, 86400, new ComponentAttributes("cmt-shutdown-timeout")))
                {
                    input.Required();
                    input.Value = "30";
                }
            }

            using (var checkbox = new Checkbox(builder.HTMLContent, new ComponentAttributes("cmt-shutdown-force")))
            {
                checkbox.Label = builder.GetLanguageString("computerManagement_Shutdown_Force");
                checkbox.Checked = false;
            }
        }

        /// <summary>
        /// Rewrites invalid input instead of rejecting it. Example: a 300-character comment keeps
        /// its first 256 characters, a blank comment becomes the localized default, and a timeout
        /// of 90000 or -5 becomes 30.
        /// </summary>
        public override void ProcessFormInputs(ResourceBuilder builder)
        {
            base.ProcessFormInputs(builder);

            Comment = builder.RequestData.GetString("cmt-shutdown-comment");
            Timeout = builder.RequestData.GetInt32("cmt-shutdown-timeout", 30);
            // Force is set only when the posted value parses to exactly 1. Any other value, or a
            // missing field with fallback 0, leaves it false.
            Force = builder.RequestData.GetInt32("cmt-shutdown-force", 0) == 1;

            if (string.IsNullOrWhiteSpace(Comment))
                Comment = builder.GetLanguageString("computerManagement_Shutdown_DefaultMessage");
            else if (Comment.Length > MAX_COMMENT_LENGTH)
                Comment = Comment.Substring(0, MAX_COMMENT_LENGTH);

            if (Timeout < 0 || Timeout > 86400)
                Timeout = 30;
        }

        /// <summary>
        /// Moves Result to InProgress before the remote call. Every path then ends with Success,
        /// Failed or Exception, plus one history message.
        /// </summary>
        public override void RunTask()
        {
            try
            {
                Result = ComputerManagementTaskResult.InProgress;

                // Reads only the method's ReturnValue output and casts it to uint. Flags 1
                // requests a shutdown; Force changes it to 5, which adds Win32ShutdownTracker's
                // forced bit of 4.
                uint error = (uint)WMIHelper.RunWMIObjectTask
                (
                    Hostname, ComputerGUID, ContainerID,
                    "root\\CIMV2", "Win32_OperatingSystem", "Win32ShutdownTracker",
                    new Dictionary<string, object>
                        {
                            { "Timeout", (uint)Timeout },
                            { "Comment", Comment },
                            { "ReasonCode", (uint)0x80000000 },
                            { "Flags", Force ? 5 : 1 }
                        },
                    new List<string> { "ReturnValue" }
                )["ReturnValue"];

                Log.Write("WMI Process Creation completed:", LogCat.FULLDEBUG);
                Log.Write("  ReturnValue: {0}", LogCat.FULLDEBUG, error);

                // A ReturnValue of 0 is WMI's success code. Any other value is reported as Failed.
                if (error == 0)
                {
                    SendHistoryLogMsg(HistoryAction.ComputerManagement, UserID,
                        Language.GetSystemString("historyLog_ComputerManagement_Result"),
                        "Shutdown", Hostname, "Success");

                    Result = ComputerManagementTaskResult.Success;
                }
                else
                {
                    // Parsing the number's text into WMIReturnCodes lets the history entry and
                    // ResultMessage show the enum's text for the code instead of bare digits.
                    if (Enum.TryParse(error.ToString(), out WMIReturnCodes msg))
                    {
                        SendHistoryLogMsg(HistoryAction.ComputerManagement, UserID,
                            Language.GetSystemString("historyLog_ComputerManagement_Result"),
                            "Shutdown", Hostname, msg.ToString());

                        Result = ComputerManagementTaskResult.Failed;
                        ResultMessage = "Failed (" + msg.ToString() + ")";
                    }
                    else
                    {
                        SendHistoryLogMsg(HistoryAction.ComputerManagement, UserID,
                            Language.GetSystemString("historyLog_ComputerManagement_Result"),
                            "Shutdown", Hostname, error.ToString());

                        Result = ComputerManagementTaskResult.Failed;
                        ResultMessage = "Failed (" + error.ToString() + ")";
                    }
                }
            }
            catch (ManagementException ex)
            {
                Log.WriteException("An error occurred while trying to execute the WMI method ({0}, {1}).",
                    ex, Hostname, UserID);

                SendHistoryLogMsg(HistoryAction.ComputerManagement, UserID,
                    Language.GetSystemString("historyLog_ComputerManagement_Result"),
                    "Shutdown", Hostname, "Failed: ManagementException");

                Result = ComputerManagementTaskResult.Failed;
                ResultMessage = "Failed: Management Exception (" + ex.Message + ")";
            }
            catch (UnauthorizedAccessException ex)
            {
                Log.WriteException("Connection error (user name or password might be incorrect): " +
                    "({0}, {1}).", ex, Hostname, UserID);

                SendHistoryLogMsg(HistoryAction.ComputerManagement, UserID,
                    Language.GetSystemString("historyLog_ComputerManagement_Result"),
                    "Shutdown", Hostname, "Failed: Access Denied");

                Result = ComputerManagementTaskResult.Failed;
                ResultMessage = "Failed: Connection Error (" + ex.Message + ")";
            }
            catch (COMException ex)
            {
                // Only this HResult is logged and reported as the RPC server being unavailable;
                // other COM errors get a generic error entry. Both branches set Result to
                // Exception afterward.
                if (ex.HResult == unchecked((int)0x800706BA))
                {
                    Log.Write("RPC Server is unavailable for Restart task ({0}, {1}).", LogCat.IMPORTANT, Hostname, UserID);

                    SendHistoryLogMsg(HistoryAction.ComputerManagement, UserID,
                        Language.GetSystemString("historyLog_ComputerManagement_Result"),
                        "Shutdown", Hostname, "Failed: RPC Server Is Unavailable");

                    ResultMessage = "Failed: RPC Server is Unavailable";
                }
                else
                {
                    Log.WriteException("COM Exception in Restart task ({0}, {1}).", ex, Hostname, UserID);

                    SendHistoryLogMsg(HistoryAction.ComputerManagement, UserID,
                        Language.GetSystemString("historyLog_ComputerManagement_Result"),
                        "Shutdown", Hostname, "Failed: Error");

                    ResultMessage = "Failed: Error (" + ex.Message + ")";
                }

                Result = ComputerManagementTaskResult.Exception;
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception in Restart task ({0}, {1}).", ex, Hostname, UserID);

                SendHistoryLogMsg(HistoryAction.ComputerManagement, UserID,
                    Language.GetSystemString("historyLog_ComputerManagement_Result"),
                    "Shutdown", Hostname, "Failed: Error");

                Result = ComputerManagementTaskResult.Exception;
                ResultMessage = "Failed: Generic Exception (" + ex.Message + ")";
            }
        }
    }
}
