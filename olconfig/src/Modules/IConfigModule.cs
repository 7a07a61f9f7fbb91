/*
 * Module contract: register parameters on a CmdLine and process it, returning an int.
 */
using zentenix.system.Windows;

namespace olconfig.Modules
{
    interface IConfigModule
    {
        void AddCmdLineParams(CmdLine cmd);
        int ProcessModule(CmdLine cmd);
    }
}
