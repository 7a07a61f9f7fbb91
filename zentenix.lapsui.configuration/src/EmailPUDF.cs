using System;

namespace zentenix.lapsui.configuration
{
    /// <summary>
    /// Settings for delivery by pickup drop folder. These share the "Email" settings group.
    /// </summary>
    public static class EmailPUDF
    {
        #region Private fields
        /// <summary>
        /// Null means no folder, which keeps EmailIsEnabled false for this service.
        /// </summary>
        private static StringConfigProperty _pickupFolder = new StringConfigProperty(null);
        #endregion

        #region Public properties
        /// <summary>
        /// Specifies the Pickup-Drop folder.
        /// </summary>
        public static string PickupDirectoryFolder
        {
            get
            {
                if (!_pickupFolder.HasValue)
                {
                    _pickupFolder.Value = lapsui.db.common.Settings.SystemSettings.GetString("Email", "PickupDropFolder", _pickupFolder.DefaultValue);
                }

                return _pickupFolder.Value;
            }
            set
            {
                _pickupFolder.Value = value;
                lapsui.db.common.Settings.SystemSettings.SetValue("Email", "PickupDropFolder", _pickupFolder.Value);
            }
        }
        #endregion

        #region Public methods

        /// <summary>
        /// Applies defaults on DB creation.
        /// </summary>
        public static void SetDefaults()
        {
            lapsui.db.common.Settings.SystemSettings.SetDefault("Email", "PickupDropFolder", _pickupFolder.DefaultValue);
        }

        /// <summary>
        /// Applies any updates in version updates.
        /// </summary>
        /// <param name="newVersion">Version number of new database - update from previous version.</param>
        public static void ApplyUpdates(int newVersion)
        {
            // nothing here
        }
        #endregion
    }
}
