namespace zentenix.lapsui.service.Utilities
{
    /// <summary>
    /// The list a computer row came from, posted back as ComputerPostInfo's mode.
    /// </summary>
    public enum InjectionMode
    {
        Container = (int)ComputerPostInfo.RequestFlags.ContainerGUID_ComputerGUID
    }
}
