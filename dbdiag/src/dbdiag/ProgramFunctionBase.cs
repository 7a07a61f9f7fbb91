/*
 * Shared contract for every command. Program lists Name and Description, matches CmdLine against
 * the first argument, prints Help on request, and calls ParseArgs with the full argument array.
 */
namespace dbdiag
{
	abstract class ProgramFunctionBase
	{
		public abstract string Name { get; }
		public abstract string CmdLine { get; }
		public abstract string Description { get; }
		public abstract string Help { get; }
		public abstract void ParseArgs(string[] args);
	}
}
