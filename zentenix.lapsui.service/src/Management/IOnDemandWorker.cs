using System;
using System.Threading;

namespace zentenix.lapsui.service.Management
{
    /// <summary>
    /// Background job that can be started on request; IEquatable lets callers recognise a worker
    /// that is already queued or running.
    /// </summary>
    internal interface IOnDemandWorker : IEquatable<IOnDemandWorker>
    {
        /// <summary>
        /// Helpful name of this worker for debug logging.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Run the worker process.
        /// </summary>
        void RunOnDemandWorker(CancellationToken cancellationToken);

        /// <summary>
        /// Allow the progress to be checked.
        /// </summary>
        /// <returns></returns>
        double GetProgress();
    }
}
