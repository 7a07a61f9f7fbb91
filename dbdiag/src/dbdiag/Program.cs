/*
 * Entry point that finds every concrete function and test class by reflection, keys each instance
 * by its CmdLine, and dispatches the first argument to one of them. With no arguments or a help
 * switch, it prints both lists. A matching command followed by /help prints that command's Help
 * text. Otherwise the command's ParseArgs receives the full argument array, and its RunTask or
 * RunTest result becomes the exit code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using dbdiag.DatabaseFunctions;
using dbdiag.DatabaseTests;

namespace dbdiag
{
	class Program
	{
		static int Main(string[] args)
		{
			Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
			// Only types that are not abstract, not interfaces and not sealed are kept, so a
			// sealed subclass is never offered as a command.
			var functionTypes = assemblies.SelectMany(assembly => assembly.GetTypes()).Where(type => !type.IsAbstract && !type.IsInterface && !type.IsSealed && typeof(FunctionDefinitionBase).IsAssignableFrom(type));
			var testTypes = assemblies.SelectMany(assembly => assembly.GetTypes()).Where(type => !type.IsAbstract && !type.IsInterface && !type.IsSealed && typeof(TestDefinitionBase).IsAssignableFrom(type));

			Dictionary<string, FunctionDefinitionBase> functions = new Dictionary<string, FunctionDefinitionBase>();
			foreach (var functionType in functionTypes)
			{
				// Each type needs a public parameterless constructor. Two types with the same
				// CmdLine make Dictionary.Add throw, which stops the program before any command
				// runs.
				var function = (FunctionDefinitionBase)Activator.CreateInstance(functionType);
				functions.Add(function.CmdLine, function);
			}

			Dictionary<string, TestDefinitionBase> tests = new Dictionary<string, TestDefinitionBase>();
			foreach (var testType in testTypes)
			{
				var test = (TestDefinitionBase)Activator.CreateInstance(testType);
				tests.Add(test.CmdLine, test);
			}

			if ((args == null) || (args.Length == 0) || ((args.Length > 0) && ((args[0] == "/?") || (args[0] == "--help"))))
			{
				Console.WriteLine("Available Functions:");
				foreach (var key in functions.Keys)
				{
					Console.WriteLine("  " + key);
					Console.WriteLine("    " + functions[key].Name + " - " + functions[key].Description);
				}
				Console.WriteLine(" ");
				Console.WriteLine("Available Tests:");
				foreach (var key in tests.Keys)
				{
					Console.WriteLine("  " + key);
					Console.WriteLine("    " + tests[key].Name + " - " + tests[key].Description);
				}
				Console.WriteLine(" ");
				Console.WriteLine("Use \"dbdiag.exe <function/test> /help\" for more information.");
				return 0;
			}

			// The argument is lowercased, but dictionary keys are compared exactly, so a CmdLine
			// containing capitals could never match. The CmdLine values in these files are all
			// lowercase.
			string name = args[0].ToLowerInvariant();
			if (functions.ContainsKey(name))
			{
				if ((args.Length > 1) && (args[1].ToLowerInvariant() == "/help"))
				{
					Console.WriteLine(functions[name].Help);
					return 0;
				}

                functions[name].ParseArgs(args);
				return functions[name].RunTask();
			}
			else if (tests.ContainsKey(name))
			{
				if ((args.Length > 1) && (args[1].ToLowerInvariant() == "/help"))
				{
					Console.WriteLine(tests[name].Help);
					return 0;
				}

                tests[name].ParseArgs(args);
				return (int)tests[name].RunTest();
			}
			else
			{
				// An unknown name returns -1, the same code Export and Import use for a missing
				// source.
				Console.WriteLine("Function or Test not found: {0}", name);
				return -1;
			}
		}
	}
}
