using System.Threading;
using Xunit;
using zentenix.lapsui.service.Management;
using zentenix.lapsui.service.Management.ComputerManagement;
using ADContainer = zentenix.lapsui.db.LAPSDB.ActiveDirectory.ADContainer;
using ComputerManagementSettings = zentenix.lapsui.configuration.ComputerManagement;

namespace zentenix.lapsui.service.Tests
{
    /// <summary>
    /// Computer management tasks, queued through compman-enqueue.json, run by the
    /// ComputerManagementWorker through WMI (the stand-in answers for this machine) and served by
    /// compman-results.json.
    /// </summary>
    [Collection("service")]
    public class ComputerManagementTests
    {
        const string RestartTask = "{1DA1E258-2AD8-4351-B267-2F02325376C4}";

        private readonly ServiceFixture service;

        public ComputerManagementTests(ServiceFixture service)
        {
            this.service = service;
        }

        /// <summary>
        /// A restart queued for WS-FIN01 runs in the worker's batch; its name does not resolve here,
        /// so WMI cannot reach it and the result says so. For this machine a restart is reported
        /// done (the stand-in does not carry it out) and a ping answers from its address.
        /// </summary>
        [Fact]
        public void QueuedTaskRunsThroughWmi_AndItsResultIsServed()
        {
            bool enabled = ComputerManagementSettings.TaskIsEnabled(RestartTask);
            ComputerManagementSettings.EnableTask(RestartTask);
            string container = ADContainer.GetContainerGUIDFromDistinguishedName(WorkerTests.FinanceDN);
            long containerId = ADContainer.GetContainerIDFromDistinguishedName(WorkerTests.FinanceDN);
            string fin01 = WorkerTests.ComputerGuid(WorkerTests.WsFin01);
            try
            {
                using (ServiceClient admin = service.Admin())
                {
                    admin.Post("compman-enqueue.json", ("type", RestartTask), ("container", container), ("guid", fin01), ("cmt-restart-comment", "workers"), ("cmt-restart-timeout", "0"));
                    Assert.Contains("\"Result\":true", admin.LastBody);

                    // A task is taken once its start time (whole seconds) has passed.
                    Thread.Sleep(1100);
                    ComputerManagementWorker.Start();
                    try
                    {
                        for (int i = 0; i < 40 && !admin.LastBody.Contains(fin01); i++)
                        {
                            Thread.Sleep(500);
                            admin.Post("compman-results.json", ("type", RestartTask), ("computers[]", fin01));
                        }
                    }
                    finally
                    {
                        ComputerManagementWorker.Stop();
                    }
                    Assert.Contains("\"Result\":false,\"Status\":\"Failed: RPC Server is Unavailable\"", admin.LastBody);
                }

                var restart = new Restart("localhost", fin01, containerId, WorkerTests.AdminId);
                restart.RunTask();
                Assert.Equal(ComputerManagementTaskResult.Success, restart.Result);
                var ping = new PingTask("localhost", fin01, containerId, WorkerTests.AdminId);
                ping.RunTask();
                Assert.Equal(ComputerManagementTaskResult.Success, ping.Result);
                Assert.Equal("127.0.0.1", ping.IPAddress);
            }
            finally
            {
                if (!enabled) ComputerManagementSettings.DisableTask(RestartTask);
                WorkerTests.Scalar("DELETE FROM ComputerManagementData");
            }
        }
    }
}
