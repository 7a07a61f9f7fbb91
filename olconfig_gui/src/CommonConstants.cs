namespace olconfig_gui
{
    /// <summary>
    /// Defines common constants used by this applicaiton
    /// </summary>
    internal class CommonConstants
    {
        /// <summary>
        /// Documentation location
        /// </summary>
        public const string DOCUMENTATION_LOCATION = "https://vendor.example/overlaps/docs/";
    }
}
