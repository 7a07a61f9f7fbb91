/*
 * Defines a one-method interface, SetDefaults, for resetting an item to default values.
 */
namespace zentenix.lapsui.configuration
{
    interface IConfigurationItem
    {
        void SetDefaults();
    }
}
