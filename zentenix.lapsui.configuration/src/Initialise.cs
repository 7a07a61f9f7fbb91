/*
 * Coordinates start-up of the configuration settings: SetDefaults seeds store defaults for each of
 * the listed settings sections, RunInitialisation prepares shared state and notifies subscribers,
 * and RunPostInitialisation runs the follow-up work.
 */
namespace zentenix.lapsui.configuration
{
    public static class Initialise
    {
        public delegate void InitialisationEventHandler();

        public static event InitialisationEventHandler InitialisationEvent;

        public static void RunInitialisation()
        {
            // The phonetic alphabet is reloaded before the event fires so handlers already see it;
            // with no subscribers the null-conditional call does nothing.
            Customisation.ReloadPhoneticAlphabet();

            InitialisationEvent?.Invoke();
        }


        public static void SetDefaults()
        {
            zentenix.log.Log.Write("Updating default configuration settings...");

            // If any section's SetDefaults throws, the closing log message below is not written.
            ActiveDirectory.SetDefaults();
            Customisation.SetDefaults();
            Email.SetDefaults();
            EmailPUDF.SetDefaults();
            EmailSMTP.SetDefaults();
            GlobalEntraSettings.SetDefaults();
            LogSettings.SetDefaults();
            ProgramUpdate.SetDefaults();
            RemoteManagementClient.SetDefaults();
            Security.SetDefaults();
            UserSettings.SetDefaults();
            WebHost.SetDefaults();
            ComputerManagement.SetDefaults();
            Worker.SetDefaults();
            SAML.SetDefaults();

            zentenix.log.Log.Write("Finished updating default settings in the database.");
        }

        public static void RunPostInitialisation()
        {
            ConfigUpdateHandler.CheckForUpdates();

            SAML.Dump();
        }
    }
}
