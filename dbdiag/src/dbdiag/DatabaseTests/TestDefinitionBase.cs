/*
 * Base for diagnostic tests. Program casts the TestResult from RunTest to the process exit code:
 * 0, 1 or 2.
 */
namespace dbdiag.DatabaseTests
{
	abstract class TestDefinitionBase : ProgramFunctionBase
	{
		public enum TestResult
		{
			Success = 0,
			Failed = 1,
			Error = 2
		};

		public abstract TestResult RunTest();
	}
}
