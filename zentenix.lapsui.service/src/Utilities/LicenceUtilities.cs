using zentenix.lapsui.service.Config.Licencing;

namespace zentenix.lapsui.service.Utilities
{
    public static class LicenceUtilities
    {
        /// <summary>
        /// Asks the licence server for the licence of the customer reference and key given.
        /// </summary>
        public static bool RefreshLicence(string crn, string key)
        {
            LicenceRefresh refresh = new LicenceRefresh();
            return refresh.RefreshLicence(crn, key, (LicenceBase.CurrentLicence as Licence4)?.Created);
        }
    }
}
