/*
 * Lists the states and outcomes a computer management task can report.
 */
using System;

namespace zentenix.lapsui.service.Management.ComputerManagement
{
    internal enum ComputerManagementTaskResult
    {
        Queued,
        Failed,
        Exception,
        InProgress,
        Success
    }
}
