/*
 * Looks up the ConfigAttr on each public static field of the runtime type and returns null.
 */
using System.Reflection;

namespace zentenix.lapsui.configuration
{
    class ConfigurationItem
    {
        public string GetConfigurationItemData()
        {
            foreach (FieldInfo fi in GetType().GetFields(BindingFlags.Static | BindingFlags.Public))
            {
                ConfigAttr attr = (ConfigAttr)fi.GetCustomAttribute(typeof(ConfigAttr), true);
            }

            return null;
        }
    }
}
