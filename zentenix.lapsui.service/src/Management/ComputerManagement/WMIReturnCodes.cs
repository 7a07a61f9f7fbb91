namespace zentenix.lapsui.service.Management.ComputerManagement
{
    /// <summary>
    /// Return values of the WMI Win32_Process Create method.
    /// </summary>
    public enum WMIReturnCodes : uint
    {
        SuccessfulCompletion = 0,
        AccessDenied = 2,
        InsufficientPrivilege = 3,
        UnknownFailure = 8,
        PathNotFound = 9,
        InvalidParameter = 21
    }
}
