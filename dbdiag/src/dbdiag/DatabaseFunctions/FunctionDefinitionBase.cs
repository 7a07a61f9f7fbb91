/*
 * Base for database functions. Program returns the int from RunTask as the process exit code.
 */
namespace dbdiag.DatabaseFunctions
{
	abstract class FunctionDefinitionBase : ProgramFunctionBase
	{
		public abstract int RunTask();
	}
}
