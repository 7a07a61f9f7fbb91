/*
 * Defines remote computer management tasks and the WMI plumbing they share. Restart and GPUpdate
 * build a dictionary of WMI input parameters and hand it to WMIHelper. They read named output
 * values back and turn the return code, or any caught exception, into a
 * ComputerManagementTaskResult, an optional ResultMessage and a history log entry. PingTask uses
 * an ICMP echo instead, with a retry counter kept on the instance. WMIHelper picks credentials in
 * this order: the computer's local administrator password from the directory lookup, then the
 * domain query account, then none. It then connects a ManagementScope to \\host\namespace and
 * either invokes a method or updates a property.
 */
using zentenix.activedirectory.Computers;
using zentenix.http;
using zentenix.http.Components;
using zentenix.http.Components.Forms;
using zentenix.http.Components.Icons;
using zentenix.http.DResource;
using zentenix.http.Request;
using zentenix.lapsui.configuration;
using zentenix.lapsui.db.LAPSDB.ActiveDirectory;
using zentenix.lapsui.db.LAPSDB.History;
using zentenix.lapsui.db.LAPSDB.Links;
using zentenix.lapsui.language;
using zentenix.log;
using zentenix.system;
using zentenix.system.ExtensionMethods;
using zentenix.system.Localization;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;

namespace zentenix.lapsui.service.Management.ComputerManagement
{
	/// <summary>
	/// Restarts a remote Windows machine through the Win32ShutdownTracker method of
	/// Win32_OperatingSystem. Comment, Force and Timeout are collected from form inputs and passed
	/// as the WMI inputs.
	/// </summary>
	[DataContract(Name="Restart")]
	internal class Restart : ComputerManagementTask
	{

		#region "Properties"

		public override string NameString
		{
			get
			{
				return "computerManagement_Restart";
			}
		}

		public override string DescriptionString
		{
			get
			{
				return "computerManagement_Restart_Desc";
			}
		}

		public override string SettingsString
		{
			get
			{
				return "computerManagement_Restart_Settings";
			}
		}

		/// <summary>
		/// Fixed identifier for the task type; each of the three task classes here returns a
		/// different value.
		/// </summary>
		public override string GUID
		{
			get
			{
				return "{1DA1E258-2AD8-4351-B267-2F02325376C4}";
			}
		}

		public override LineAwesomeIcon Icon
		{
			get
			{
				return LineAwesomeIcon.Power_off;
			}
		}

		/// <summary>
		/// Running this task requires the RestartComputers permission on the computer's container.
		/// </summary>
		public override ContainerPermission RequiredPermission
		{
			get
			{
				return ContainerPermission.RestartComputers;
			}
		}

		/// <summary>
		/// Restart is the only one of the three tasks here that returns true.
		/// </summary>
		public override bool RequiresConfirmation
		{
			get
			{
				return true;
			}
		}

        /// <summary>
        /// Message sent with the shutdown. ProcessFormInputs replaces a blank value with the
        /// localized default text.
        /// </summary>
        [DataMember]
        public string Comment { get; set; } = null;

        [DataMember]
        public bool Force { get; set; } = false;

        /// <summary>
        /// Delay in seconds passed to Win32ShutdownTracker. ProcessFormInputs keeps it within 0 to
        /// 86400, and it defaults to 30.
        /// </summary>
        [DataMember]
        public int Timeout { get; set; } = 30;


        #endregion

        #region "Constructors"

        public Restart() { }
		/// <summary>
		/// Forwards the target computer, its container and the requesting user to the base task.
		/// </summary>
		public Restart(string hostname, string computerGuid, long containerId, long userId) : base(hostname, computerGuid, containerId, userId) { }

        #endregion


        #region "Functions"

        /// <summary>
        /// Adds a required comment box, a required timeout box and a force checkbox. Their ids are
        /// the keys ProcessFormInputs reads back, so renaming one means renaming the other.
        /// </summary>
        public override void GetAdditionalFormInputs(ResourceBuilder builder)
        {
            base.GetAdditionalFormInputs(builder);

            using (FormGroup group = new FormGroup(builder.HTMLContent))
            {
                group.Initialise();

                using (Label label = new Label(builder.HTMLContent, "cmt-restart-comment"))
                {
                    label.Required();
                    label.Append(builder.GetLanguageString("computerManagement_Restart_Message"));
                }

                using (Input input = Input.Text(builder.HTMLContent, new ComponentAttributes("cmt-restart-comment", "cmt-restart-comment")))
                {
                    input.Required();
                    // Prefilled with the same localized default that ProcessFormInputs falls back
                    // to when the comment arrives blank.
                    input.Value = builder.GetLanguageString("computerManagement_Restart_DefaultMessage");
                }
            }

            using (FormGroup group = new FormGroup(builder.HTMLContent))
            {
                group.Initialise();

                using (Label label = new Label(builder.HTMLContent, "cmt-restart-timeout"))
                {
                    label.Required();
                    label.Append(builder.GetLanguageString("computerManagement_Restart_Timeout"));
                }

                // ProcessFormInputs enforces the same 0 to 86400 range again on the server side.
                using (Input input = Input.Number(builder.HTMLContent, 0, 86400, new ComponentAttributes("cmt-restart-timeout", "cmt-restart-timeout")))
                {
                    input.Required();
                    input.Value = "30";
                }
            }

            using (Checkbox checkbox = new Checkbox(builder.HTMLContent, new ComponentAttributes("cmt-restart-force", "cmt-restart-force")))
            {
                checkbox.Label = builder.GetLanguageString("computerManagement_Restart_Force");
                checkbox.Checked = false;
            }
        }

        /// <summary>
        /// Reads the posted values back into the properties and replaces unusable ones with
        /// defaults, so RunTask gets a comment and an in-range timeout.
        /// </summary>
        public override void ProcessFormInputs(ResourceBuilder builder)
        {
            base.ProcessFormInputs(builder);

            // The comment is sanitised with HTML filtering before it is stored and sent to the
            // remote machine.
            Comment = builder.RequestData.GetString("cmt-restart-comment", filterType: FilterType.Sanitise, filterFlags: FilterFlags.HTML);
            Timeout = builder.RequestData.GetInt32("cmt-restart-timeout", defaultValue: 30, strict: true);
            // The checkbox counts as ticked only when it posts the integer 1. A missing field
            // takes the default 0 and gives false.
            Force = builder.RequestData.GetInt32("cmt-restart-force", defaultValue: 0, strict: true) == 1;

            if (string.IsNullOrWhiteSpace(Comment))
            {
                Comment = builder.GetLanguageString("computerManagement_Restart_DefaultMessage");
            }

            // Out-of-range values reset to the default rather than being clamped: 90000 or -5 both
            // become 30, while 0 and 86400 are kept.
            if (Timeout < 0 || Timeout > 86400)
            {
                Timeout = 30;
            }
        }

        /// <summary>
        /// Calls Win32ShutdownTracker on the remote operating system object and records the outcome
        /// in Result, ResultMessage and the history log. Exceptions from the WMI work are mapped to
        /// a result here instead of propagating.
        /// </summary>
        public override void RunTask()
        {
            try
            {
                Result = ComputerManagementTaskResult.InProgress;

                // WMI: root/CIMV2, Win32_OperatingSystem, Win32ShutdownTracker
                // Input Parameters: Timeout, Comment, ReasonCode, Flags

                Dictionary<string, object> ipDict = new Dictionary<string, object> {
                    { nameof(Timeout), (uint)this.Timeout },
                    { nameof(Comment), this.Comment },
                    { "ReasonCode", WMIHelper.SHTDN_REASON_FLAG_PLANNED },
                    { "Flags", this.Force ? (int)WMIHelper.Win32ShutdownFlags.Forced | (int)WMIHelper.Win32ShutdownFlags.Reboot : (int)WMIHelper.Win32ShutdownFlags.Reboot }
                };
                // Of the inputs above, Flags is Reboot (2), or Forced | Reboot = 4 | 2 = 6 when
                // Force is set. ReasonCode is the planned flag, and Timeout is cast to uint. Only
                // ReturnValue is read back.
                List<string> opList = new List<string>() { "ReturnValue" };

                // This is an object task: the method is invoked on the first Win32_OperatingSystem
                // instance the helper finds, not on the class.
                IReadOnlyDictionary<string, object>  result = WMIHelper.RunWMIObjectTask(Hostname, ComputerGUID, ContainerID, @"root\CIMV2", "Win32_OperatingSystem", "Win32ShutdownTracker", ipDict, opList);

                // The value is unboxed directly as uint. A null value would throw and be caught
                // below as a generic exception.
                uint returnValue = (uint)result["ReturnValue"];

                Log.Write("WMI Process Creation completed:", LogCat.INFO);
                Log.Write("  ReturnValue: {0}", LogCat.INFO, returnValue);

                // Zero is the only return value treated as success.
                if (returnValue == 0)
                {
                    this.SendHistoryLogMsg(HistoryAction.ComputerManagement, this.UserID, Language.GetSystemString("historyLog_ComputerManagement_Result"), new string[] { "Restart", this.Hostname, "Success" });
                    this.Result = ComputerManagementTaskResult.Success;
                }
                else
                {
                    // Enum.TryParse also succeeds for a numeric string with no named member, and
                    // then code.ToString() is just the number. The else branch reports the raw
                    // number.
                    if (System.Enum.TryParse(returnValue.ToString(), out WMIReturnCodes code))
                    {
                        this.SendHistoryLogMsg(HistoryAction.ComputerManagement, this.UserID, Language.GetSystemString("historyLog_ComputerManagement_Result"), new string[] { "Restart", this.Hostname, code.ToString() });
                        this.Result = ComputerManagementTaskResult.Failed;
                        this.ResultMessage = "Failed (" + code.ToString() + ")";
                    }
                    else
                    {
                        this.SendHistoryLogMsg(HistoryAction.ComputerManagement, this.UserID, Language.GetSystemString("historyLog_ComputerManagement_Result"), new string[] { "Restart", this.Hostname, returnValue.ToString() });
                        this.Result = ComputerManagementTaskResult.Failed;
                        this.ResultMessage = "Failed (" + returnValue.ToString() + ")";
                    }
                }
            }
            catch (ManagementException mex)
            {
                // Errors raised by WMI itself count as Failed, while the COM and unexpected errors
                // below count as Exception.
                Log.WriteException("An error occurred while trying to execute the WMI method ({0}, {1}).", mex, this.Hostname, this.UserID);
                this.SendHistoryLogMsg(HistoryAction.ComputerManagement, this.UserID, Language.GetSystemString("historyLog_ComputerManagement_Result"), new string[] { "Restart", this.Hostname, "Failed: ManagementException" });
                this.Result = ComputerManagementTaskResult.Failed;
                this.ResultMessage = "Failed: Management Exception (" + mex.Message + ")";
            }
            catch (UnauthorizedAccessException ex)
            {
                // Access denied while connecting or calling counts as Failed, with the exception
                // text kept in ResultMessage.
                Log.WriteException("Connection error (user name or password might be incorrect): ({0}, {1}).", ex, this.Hostname, this.UserID);
                this.SendHistoryLogMsg(HistoryAction.ComputerManagement, this.UserID, Language.GetSystemString("historyLog_ComputerManagement_Result"), new string[] { "Restart", this.Hostname, "Failed: Access Denied" });
                this.Result = ComputerManagementTaskResult.Failed;
                this.ResultMessage = "Failed: Connection Error (" + ex.Message + ")";
            }
            catch (COMException comEx)
            {
                // This HResult is the one the code labels RPC Server Unavailable. It is logged as
                // a plain warning without the exception, while other COM errors are logged in
                // full.
                if (comEx.HResult == -2147023174)
                {
                    Log.Write("RPC Server is unavailable for Restart task ({0}, {1}).", LogCat.WARNING, this.Hostname, this.UserID);
                    this.SendHistoryLogMsg(HistoryAction.ComputerManagement, this.UserID, Language.GetSystemString("historyLog_ComputerManagement_Result"), new string[] { "Restart", this.Hostname, "Failed: RPC Server Is Unavailable" });
                    this.ResultMessage = "Failed: RPC Server is Unavailable";
                }
                else
                {
                    Log.WriteException("COM Exception in Restart task ({0}, {1}).", comEx, this.Hostname, this.UserID);
                    this.SendHistoryLogMsg(HistoryAction.ComputerManagement, this.UserID, Language.GetSystemString("historyLog_ComputerManagement_Result"), new string[] { "Restart", this.Hostname, "Failed: Error" });
                    this.ResultMessage = "Failed: Error (" + comEx.Message + ")";
                }

                // Both COM branches end as Exception after setting their own messages.
                this.Result = ComputerManagementTaskResult.Exception;
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception in Restart task ({0}, {1}).", ex, this.Hostname, this.UserID);
                this.SendHistoryLogMsg(HistoryAction.ComputerManagement, this.UserID, Language.GetSystemString("historyLog_ComputerManagement_Result"), new string[] { "Restart", this.Hostname, "Failed: Error" });
                this.Result = ComputerManagementTaskResult.Exception;
                this.ResultMessage = "Failed: Generic Exception (" + ex.Message + ")";
            }
        }

        #endregion

    }

	/// <summary>
	/// Starts gpupdate.exe on the remote machine through the static Win32_Process.Create method. It
	/// needs no form input and no confirmation.
	/// </summary>
	[DataContract(Name="GPUpdate")]
	internal class GPUpdate : ComputerManagementTask
	{

		#region "Properties"

		public override string NameString
		{
			get
			{
				return "computerManagement_GPUpdate";
			}
		}

		public override string DescriptionString
		{
			get
			{
				return "computerManagement_GPUpdate_Desc";
			}
		}

		public override string SettingsString
		{
			get
			{
				return "computerManagement_GPUpdate_Settings";
			}
		}

		public override string GUID
		{
			get
			{
				return "{1883DD02-0F73-4251-850D-D90E6AEF4104}";
			}
		}

        public override LineAwesomeIcon Icon
        {
            get
            {
                return LineAwesomeIcon.Cogs;
            }
        }

        public override ContainerPermission RequiredPermission
        {
            get
            {
                // Needs GPUpdate permission, unlike Restart, which needs RestartComputers.
                return ContainerPermission.GPUpdate;
            }
        }

        public override bool RequiresConfirmation
        {
            get
            {
                return false;
            }
        }

        #endregion

        #region "Constructors"

        public GPUpdate() { }
		public GPUpdate(string hostname, string computerGuid, long containerId, long userId) : base(hostname, computerGuid, containerId, userId) { }

        #endregion

        #region "Functions"

        /// <summary>
        /// Launches the process and maps Create's ReturnValue to a result. Only the launch is
        /// checked, not what gpupdate itself later does.
        /// </summary>
        public override void RunTask()
        {
            try
            {
                Result = ComputerManagementTaskResult.InProgress;

                // WMI: root/CIMV2, Win32_Process, Create -> gpupdate.exe
                // Input Parameters: CommandLine
                // Create(string CommandLine)
                // Output Parameters: ProcessID, ReturnValue

                Dictionary<string, object> ipDict = new Dictionary<string, object> { { "CommandLine", "gpupdate.exe" } };
                // Create reports the new process ID and a status code, and both are logged.
                List<string> opList = new List<string>() { "ProcessId", "ReturnValue" };

                // This is a class task: Create is called on the class itself, without fetching an
                // instance.
                IReadOnlyDictionary<string, object> result = WMIHelper.RunWMIClassTask(Hostname, ComputerGUID, ContainerID, @"root\CIMV2", "Win32_Process", "Create", ipDict, opList);

                // Missing outputs read as 0, so a null ReturnValue is handled like success.
                uint processId = result["ProcessId"] == null ? 0 : (uint)result["ProcessId"];
                uint returnValue = result["ReturnValue"] == null ? 0 : (uint)result["ReturnValue"];

                Log.Write("WMI Process Creation completed:", LogCat.INFO);
                Log.Write("  ProcessId: {0}", LogCat.INFO, processId);
                Log.Write("  ReturnValue: {0}", LogCat.INFO, returnValue);

                // Each non-zero code gets a label only in the history log entry. These branches
                // leave ResultMessage as it was.
                switch (returnValue)
                {
                    case 0:
                        this.SendHistoryLogMsg(HistoryAction.ComputerManagement, this.UserID, Language.GetSystemString("historyLog_ComputerManagement_Result"), new string[] { "GPUpdate", this.Hostname, returnValue.ToString() });
                        this.Result = ComputerManagementTaskResult.Success;
                        break;
                    case 2:
                        this.SendHistoryLogMsg(HistoryAction.ComputerManagement, this.UserID, Language.GetSystemString("historyLog_ComputerManagement_Result"), new string[] { "GPUpdate", this.Hostname, returnValue.ToString() + " (Access Denied)" });
                        this.Result = ComputerManagementTaskResult.Failed;
                        break;
                    case 3:
                        this.SendHistoryLogMsg(HistoryAction.ComputerManagement, this.UserID, Language.GetSystemString("historyLog_ComputerManagement_Result"), new string[] { "GPUpdate", this.Hostname, returnValue.ToString() + " (Insufficient Privilege)" });
                        this.Result = ComputerManagementTaskResult.Failed;
                        break;
                    case 8:
                        this.SendHistoryLogMsg(HistoryAction.ComputerManagement, this.UserID, Language.GetSystemString("historyLog_ComputerManagement_Result"), new string[] { "GPUpdate", this.Hostname, returnValue.ToString() + " (Unknown Failure)" });
                        this.Result = ComputerManagementTaskResult.Failed;
                        break;
                    case 9:
                        this.SendHistoryLogMsg(HistoryAction.ComputerManagement, this.UserID, Language.GetSystemString("historyLog_ComputerManagement_Result"), new string[] { "GPUpdate", this.Hostname, returnValue.ToString() + " (Path Not Found)" });
                        this.Result = ComputerManagementTaskResult.Failed;
                        break;
                    case 21:
                        this.SendHistoryLogMsg(HistoryAction.ComputerManagement, this.UserID, Language.GetSystemString("historyLog_ComputerManagement_Result"), new string[] { "GPUpdate", this.Hostname, returnValue.ToString() + " (Invalid Parameter)" });
                        this.Result = ComputerManagementTaskResult.Failed;
                        break;
                    default:
                        this.SendHistoryLogMsg(HistoryAction.ComputerManagement, this.UserID, Language.GetSystemString("historyLog_ComputerManagement_Result"), new string[] { "GPUpdate", this.Hostname, returnValue.ToString() + " (Unknown Error)" });
                        this.Result = ComputerManagementTaskResult.Failed;
                        break;
                }
            }
            catch (ManagementException mex)
            {
                // The handlers follow the same mapping as Restart: WMI and access errors become
                // Failed, and COM and other errors become Exception.
                Log.WriteException("An error occurred while trying to execute the WMI method ({0}, {1}).", mex, this.Hostname, this.UserID);
                this.SendHistoryLogMsg(HistoryAction.ComputerManagement, this.UserID, Language.GetSystemString("historyLog_ComputerManagement_Result"), new string[] { "GPUpdate", this.Hostname, "Failed: ManagementException" });
                this.Result = ComputerManagementTaskResult.Failed;
                this.ResultMessage = "Failed: Management Exception (" + mex.Message + ")";
            }
            catch (UnauthorizedAccessException ex)
            {
                Log.WriteException("Connection error (user name or password might be incorrect): ({0}, {1}).", ex, this.Hostname, this.UserID);
                this.SendHistoryLogMsg(HistoryAction.ComputerManagement, this.UserID, Language.GetSystemString("historyLog_ComputerManagement_Result"), new string[] { "GPUpdate", this.Hostname, "Failed: Access Denied" });
                this.Result = ComputerManagementTaskResult.Failed;
                this.ResultMessage = "Failed: Connection Error (" + ex.Message + ")";
            }
            catch (COMException comEx)
            {
                // Same HResult check as in Restart, labelled RPC Server Unavailable.
                if (comEx.HResult == -2147023174)
                {
                    Log.Write("RPC Server is unavailable for GP Update task ({0}, {1}).", LogCat.WARNING, this.Hostname, this.UserID);
                    this.SendHistoryLogMsg(HistoryAction.ComputerManagement, this.UserID, Language.GetSystemString("historyLog_ComputerManagement_Result"), new string[] { "GPUpdate", this.Hostname, "Failed: RPC Server Is Unavailable" });
                    this.ResultMessage = "Failed: RPC Server is Unavailable";
                }
                else
                {
                    Log.WriteException("COM Exception in GP Update task ({0}, {1}).", comEx, this.Hostname, this.UserID);
                    this.SendHistoryLogMsg(HistoryAction.ComputerManagement, this.UserID, Language.GetSystemString("historyLog_ComputerManagement_Result"), new string[] { "GPUpdate", this.Hostname, "Failed: Error" });
                    this.ResultMessage = "Failed: Error (" + comEx.Message + ")";
                }

                this.Result = ComputerManagementTaskResult.Exception;
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception in GP Update task ({0}, {1}).", ex, this.Hostname, this.UserID);
                this.SendHistoryLogMsg(HistoryAction.ComputerManagement, this.UserID, Language.GetSystemString("historyLog_ComputerManagement_Result"), new string[] { "GPUpdate", this.Hostname, "Failed: Error" });
                this.Result = ComputerManagementTaskResult.Exception;
                this.ResultMessage = "Failed: Generic Exception (" + ex.Message + ")";
            }
        }

        #endregion

    }

	/// <summary>
	/// Checks reachability with an ICMP echo and records the replying address. Failed replies are
	/// retried by calling RunTask again until the counter runs out.
	/// </summary>
	[DataContract(Name="Ping")]
	internal class PingTask : ComputerManagementTask
	{

        #region "Properties"

        /// <summary>
        /// Static, so the timeout, TTL and try count are shared by every PingTask instance rather
        /// than set per task.
        /// </summary>
        [DataMember]
        public static int TimeoutMS { get; set; } = 1500;

        [DataMember]
        public static int TTL { get; set; } = 128;

        /// <summary>
        /// Number of retries after the first attempt. With 3, a host that never answers is pinged
        /// up to 4 times.
        /// </summary>
        [DataMember]
        public static int TryCount { get; set; } = 3;

        /// <summary>
        /// Null until the first RunTask call seeds it from TryCount. It lives on the instance, so
        /// it carries over to later RunTask calls on the same object.
        /// </summary>
        private int? remainingTries = null;


        public override string NameString
		{
			get
			{
				return "computerManagement_Ping";
			}
		}

		public override string DescriptionString
		{
			get
			{
				return "computerManagement_Ping_Desc";
			}
		}

		public override string SettingsString
		{
			get
			{
				return "computerManagement_Ping_Settings";
			}
		}

		public override string GUID
		{
			get
			{
				return "{27FBA095-D180-4D1A-9D99-D660BEAE6773}";
			}
		}

		public override LineAwesomeIcon Icon
		{
			get
			{
				return LineAwesomeIcon.Network_wired;
			}
		}

		public override ContainerPermission RequiredPermission
		{
			get
			{
				return ContainerPermission.Ping;
			}
		}

		public override bool RequiresConfirmation
		{
			get
			{
				return false;
			}
		}

        /// <summary>
        /// Set only on success, from the address in the reply.
        /// </summary>
        [DataMember]
        public string IPAddress { get; private set; } = null;

        /// <summary>
        /// Set on the final failed reply (its IPStatus name) or when an exception is caught. It
        /// stays null after a success.
        /// </summary>
        [DataMember]
        public string StatusText { get; private set; } = null;


        #endregion

        #region "Constructors"

        public PingTask() { }
		public PingTask(string hostname, string computerGuid, long containerId, long userId) : base(hostname, computerGuid, containerId, userId) { }

        #endregion


        #region "Functions"

        /// <summary>
        /// Sends one echo per call. On a non-success reply it decrements remainingTries and
        /// recurses, so only the innermost call sets the final result and history entry.
        /// </summary>
        public override void RunTask()
        {
            try
            {
                Result = ComputerManagementTaskResult.InProgress;

                // Seeding only when null keeps the count across the recursive calls below.
                if (remainingTries == null)
                {
                    remainingTries = TryCount;
                }

                Log.Write("Pinging {0} for {1} (retries: {2}).", LogCat.INFO, Hostname, UserID, remainingTries);

                // Fixed 32-byte ASCII payload for the echo request.
                string data = "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa";
                byte[] buffer = Encoding.ASCII.GetBytes(data);

                Ping pingSender = new Ping();
                // PingOptions sets the TTL and the don't-fragment flag. TimeoutMS caps the wait
                // for each attempt.
                PingReply reply = pingSender.Send(Hostname, TimeoutMS, buffer, new PingOptions(TTL, true));

                if (reply.Status == IPStatus.Success)
                {
                    Log.Write("Successful ping, return time: {0}ms.", LogCat.INFO, reply.RoundtripTime);

                    // A successful reply gives the responding address, which also goes into the
                    // history log entry.
                    this.IPAddress = reply.Address.ToString();
                    this.Result = ComputerManagementTaskResult.Success;

                    SendHistoryLogMsg(HistoryAction.ComputerManagement, UserID, Language.GetSystemString("historyLog_ComputerManagement_Result"), new string[] { "Ping", Hostname, IPAddress });
                }
                else
                {
                    Log.Write("Ping failed for {0}, return time: {1}ms, result: {2} - {3}.", LogCat.WARNING, Hostname, reply.RoundtripTime, (int)reply.Status, reply.Status.ToString());

                    // Trace with TryCount 3: replies fail at counts 3, 2 and 1, and each one
                    // decrements and recurses. The fourth failure sees 0 and marks the task
                    // Failed.
                    if (remainingTries > 0)
                    {
                        remainingTries--;
                        // The recursive call has its own try/catch, so an exception during a retry
                        // is handled there and this frame just returns.
                        RunTask();
                    }
                    else
                    {
                        this.Result = ComputerManagementTaskResult.Failed;
                        this.StatusText = reply.Status.ToString();

                        SendHistoryLogMsg(HistoryAction.ComputerManagement, UserID, Language.GetSystemString("historyLog_ComputerManagement_Result"), new string[] { "Ping", Hostname, "Failed" });
                    }
                }
            }
            catch (Exception ex)
            {
                // The HResult the code treats as an unknown host ends the task as Failed. Any
                // other exception becomes Exception, and neither case is retried.
                if (ex.HResult == -2146233079)
                {
                    Log.Write("Ping failed for {0}: No such host is known.", LogCat.WARNING, Hostname);
                    this.Result = ComputerManagementTaskResult.Failed;
                    this.ResultMessage = "No such host is known";
                    this.StatusText = "No such host is known";

                    SendHistoryLogMsg(HistoryAction.ComputerManagement, UserID, Language.GetSystemString("historyLog_ComputerManagement_Result"), new string[] { "Ping", Hostname, "No such host is known" });

                    return;
                }
                else
                {
                    Log.WriteException("Exception in Ping task ({0}, {1}).", ex, Hostname, UserID);
                    this.Result = ComputerManagementTaskResult.Exception;
                    this.ResultMessage = "Exception (" + ex.Message + ")";
                    this.StatusText = "Exception";

                    SendHistoryLogMsg(HistoryAction.ComputerManagement, UserID, Language.GetSystemString("historyLog_ComputerManagement_Result"), new string[] { "Ping", Hostname, "An exception occurred" });
                }
            }
        }

        #endregion

    }


    /// <summary>
    /// Shared WMI plumbing for the tasks: choose credentials, connect to \\host\namespace, then
    /// call a method or set a property.
    /// </summary>
    internal static class WMIHelper
    {
        /// <summary>
        /// Passed by Restart as ReasonCode. It is declared uint because the high bit is set.
        /// </summary>
        public const uint SHTDN_REASON_FLAG_PLANNED     = 0x80000000;

        /// <summary>
        /// Values combine bitwise: Forced (4) is added to an action, as Restart does with Reboot to
        /// get 6.
        /// </summary>
        public enum Win32ShutdownFlags : int
        {
            LogOff      = 0x0,
            Shutdown    = 0x1,
            Reboot      = 0x2,
            PowerOff    = 0x8,
            Forced      = 0x4
        }


        /// <summary>
        /// Builds connection options in order of preference. First comes the computer's own local
        /// administrator password, when that setting is on and a non-blank password is found. Next
        /// is the domain query account, when both its user name and password are set. Otherwise it
        /// returns options with no credentials.
        /// </summary>
        public static ConnectionOptions GetConnectionOptions(string computerGuid, long containerId)
        {
            ConnectionOptions conOpt = new ConnectionOptions();
            // Loaded up front because the same configuration serves the directory lookup below and
            // the fallback account.
            zentenix.activedirectory.DomainQueryConfig qc = ActiveDirectory.DomainComputerQueryConfig(true);

            bool credentialsSet = false;

            if (zentenix.lapsui.configuration.ComputerManagement.UseLocalAdminCredentials == true)
            {
                // Get the Local Administrator credentials for the given computer.

                string containerDN = ADContainer.GetContainerDistinguishedNameFromID(containerId);

                // Looks up the computer by GUID under the container's distinguished name. A failed
                // lookup and a blank password both fall through to the domain account.
                if (DomainComputer.GetComputerLAPSPasswordAndExpiryByPath(computerGuid, containerDN, out string domainName, out string computerName, out string computerPassword, out DateTime computerExpiry, qc) == true)
                {
                    if (string.IsNullOrWhiteSpace(computerPassword) == true)
                    {
                        Log.Write("No Local Administrator credentials for computer with GUID {0}. Global credential settings will be used.", LogCat.WARNING, computerGuid);
                    }
                    else
                    {
                        // The user name comes from configuration, the password from the
                        // per-computer lookup, and the authority from the domain the lookup
                        // returned.
                        conOpt.Username = zentenix.lapsui.configuration.ComputerManagement.LocalAdminUsername;
                        conOpt.Password = computerPassword;
                        // The ntlmdomain: prefix tells WMI to authenticate with NTLM against that
                        // domain.
                        conOpt.Authority = "ntlmdomain:" + domainName;
                        conOpt.Impersonation = ImpersonationLevel.Impersonate;

                        credentialsSet = true;
                    }
                }
                else
                {
                    Log.Write("Could not get Local Administrator credentials for computer with GUID {0}. Global credential settings will be used.", LogCat.WARNING, computerGuid);
                }
            }

            // credentialsSet keeps a found local admin password from being overwritten by the
            // domain account.
            if ((credentialsSet == false) && (string.IsNullOrWhiteSpace(qc.Username) == false) && (string.IsNullOrWhiteSpace(qc.Password) == false))
            {
                string domainName = null;
                string userName = null;
                // Splits the configured account into domain and user parts. Authority is set only
                // when a domain part comes back.
                qc.Username.SplitUsername(ref domainName, ref userName);

                conOpt.Username = userName;
                conOpt.Password = qc.Password;

                if (string.IsNullOrWhiteSpace(domainName) == false)
                {
                    conOpt.Authority = "ntlmdomain:" + domainName;
                }
            }

            // When neither source is usable, the options carry no user name or password.
            return conOpt;
        }


        /// <summary>
        /// Connects, fills the method's input parameters and invokes the method on the first
        /// instance of the class. It returns the requested output values keyed by name, and is used
        /// by Restart for an instance method.
        /// </summary>
        public static IReadOnlyDictionary<string, object> RunWMIObjectTask(string hostname, string computerGuid, long containerId, string wmiNamespace, string wmiClass, string method, Dictionary<string, object> inParameters, List<string> expectedOutParameters)
        {
            ConnectionOptions conOpt = WMIHelper.GetConnectionOptions(computerGuid, containerId);

            ManagementScope managementScope = new ManagementScope($"\\\\{hostname}\\{wmiNamespace}", conOpt);

            if (zentenix.lapsui.configuration.ComputerManagement.UseLocalAdminCredentials == true)
            {
                // Privileges are enabled only when local admin credentials are configured, which
                // is the same setting GetConnectionOptions checks.
                managementScope.Options.EnablePrivileges = true;
            }

            // Connect must come before the class is bound to the scope and fetched.
            managementScope.Connect();

            ManagementClass managementClass = new ManagementClass(managementScope, new ManagementPath(wmiClass), null);
            // Get loads the class definition so that GetMethodParameters can describe the method's
            // inputs.
            managementClass.Get();

            ManagementBaseObject methodParameters = managementClass.GetMethodParameters(method);

            if ((inParameters != null) && (inParameters.Count > 0))
            {
                foreach (KeyValuePair<string, object> ip in inParameters)
                {
                    try
                    {
                        // A key the method does not declare throws here. The error is logged with
                        // the key and rethrown to the calling task.
                        methodParameters[ip.Key] = ip.Value;
                    }
                    catch (Exception ex)
                    {
                        Log.WriteException("Exception writing input parameter '{0}'.", ex, ip.Key);
                        throw;
                    }
                }
            }

            ManagementBaseObject outParameters = null;
            // Only the first instance is used. If the class returns no instances, outParameters
            // stays null and reading results below throws.
            foreach (ManagementObject instance in managementClass.GetInstances())
            {
                outParameters = instance.InvokeMethod(method, methodParameters, null);
                break;
            }

            Dictionary<string, object> results = new Dictionary<string, object>();

            // Every requested key is copied, so a duplicate key in expectedOutParameters throws
            // from Add.
            foreach (string key in expectedOutParameters)
            {
                results.Add(key, outParameters[key]);
            }

            return results;
        }


        /// <summary>
        /// Same steps as RunWMIObjectTask, but the method is invoked on the class itself, which is
        /// how GPUpdate calls the static Win32_Process.Create.
        /// </summary>
        public static IReadOnlyDictionary<string, object> RunWMIClassTask(string hostname, string computerGuid, long containerId, string wmiNamespace, string wmiClass, string method, Dictionary<string, object> inParameters, List<string> expectedOutParameters)
        {
            ConnectionOptions conOpt = WMIHelper.GetConnectionOptions(computerGuid, containerId);

            ManagementScope managementScope = new ManagementScope($"\\\\{hostname}\\{wmiNamespace}", conOpt);

            if (zentenix.lapsui.configuration.ComputerManagement.UseLocalAdminCredentials == true)
            {
                managementScope.Options.EnablePrivileges = true;
            }

            managementScope.Connect();

            ManagementClass managementClass = new ManagementClass(managementScope, new ManagementPath(wmiClass), null);
            managementClass.Get();

            ManagementBaseObject methodParameters = managementClass.GetMethodParameters(method);

            if ((inParameters != null) && (inParameters.Count > 0))
            {
                foreach (KeyValuePair<string, object> ip in inParameters)
                {
                    try
                    {
                        methodParameters[ip.Key] = ip.Value;
                    }
                    catch (Exception ex)
                    {
                        Log.WriteException("Exception writing input parameter '{0}'.", ex, ip.Key);
                        throw;
                    }
                }
            }

            // There is no instance enumeration here, so the method is invoked exactly once.
            ManagementBaseObject outParameters = managementClass.InvokeMethod(method, methodParameters, null);

            Dictionary<string, object> results = new Dictionary<string, object>();

            foreach (string key in expectedOutParameters)
            {
                results.Add(key, outParameters[key]);
            }

            return results;
        }


        /// <summary>
        /// Runs a WQL query in the given namespace and sets propertyName on each returned object
        /// that has it. Every object is written back with UpdateOnly, and the result is true when
        /// at least one object had the property.
        /// </summary>
        public static bool SetWMIPropertyValue(string hostname, string computerGuid, long containerId, string wmiNamespace, string wmiObjectQuery, string propertyName, object newValue)
        {
            try
            {
                ConnectionOptions conOpt = WMIHelper.GetConnectionOptions(computerGuid, containerId);

                ManagementScope managementScope = new ManagementScope($"\\\\{hostname}\\{wmiNamespace}", conOpt);

                if (zentenix.lapsui.configuration.ComputerManagement.UseLocalAdminCredentials == true)
                {
                    managementScope.Options.EnablePrivileges = true;
                }
                
                managementScope.Connect();

                ObjectQuery objQuery = new ObjectQuery(wmiObjectQuery);

                ManagementObjectSearcher searcher = new ManagementObjectSearcher(managementScope, objQuery);

                bool valueSet = false;
                foreach (ManagementObject obj in searcher.Get())
                {
                    PutOptions options = new PutOptions();
                    // UpdateOnly makes Put change an existing object and never create one.
                    options.Type = PutType.UpdateOnly;

                    foreach (PropertyData prop in obj.Properties)
                    {
                        // Matching is case-sensitive string equality on the property name.
                        if (prop.Name == propertyName)
                        {
                            obj.SetPropertyValue(propertyName, newValue);
                            valueSet = true;
                        }
                    }

                    // Put runs for every returned object, whether or not the property was found on
                    // it.
                    obj.Put(options);
                }

                // False when the query returned nothing or no object had the property.
                return valueSet;
            }
            catch (ManagementException)
            {
                throw;
            }
        }
    }
}
