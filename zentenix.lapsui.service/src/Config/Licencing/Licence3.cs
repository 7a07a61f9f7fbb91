namespace zentenix.lapsui.service.Config.Licencing
{
    /// <summary>
    /// A version 3 licence. Its information is not refreshed from the licence server.
    /// </summary>
    public class Licence3 : LicenceBase
    {
    }
}
