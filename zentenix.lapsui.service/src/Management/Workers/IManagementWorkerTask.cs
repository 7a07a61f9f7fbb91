using System.Threading;
using System.Threading.Tasks;

namespace zentenix.lapsui.service.Management.Workers
{
    /// <summary>
    /// Interface for management worker tasks.
    /// Each task runs periodically.
    /// </summary>
    internal interface IManagementWorkerTask
    {
        /// <summary>
        /// Gets the execution frequency in minutes.
        /// </summary>
        int ExecuteFrequencyMins { get; }

        /// <summary>
        /// Gets the initial delay before first execution in minutes.
        /// </summary>
        int StartupDelayMins { get; }

        /// <summary>
        /// Runs the task synchronously.
        /// </summary>
        /// <param name="cancellationToken">Cancellation token.</param>
        void RunTask(CancellationToken cancellationToken);

        /// <summary>
        /// Runs the task asynchronously.
        /// </summary>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>Task representing async execution.</returns>
        Task RunTaskAsync(CancellationToken cancellationToken);
    }
}
