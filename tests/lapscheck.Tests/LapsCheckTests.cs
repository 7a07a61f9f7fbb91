/*
 * Runs lapscheck.exe with a computer's distinguished name and a bind account against the test
 * directory, and checks the printed report and the exit code. A run where every check passes gives
 * 0; a failed check gives 1 together with its message.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace lapscheck.Tests
{
	/// <summary>
	/// Runs lapscheck.exe with mono against the Samba test domain, which must be running at
	/// 127.0.0.1:389 (stubs/ad/testdomain.sh).
	/// </summary>
	public class LapsCheckTests
	{
		private static (int ExitCode, string Output) Run(string distinguishedName)
		{
			var start = new ProcessStartInfo("mono", $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "lapscheck.exe")}\" \"{distinguishedName}\" Administrator@test.lan Test#Admin2024")
			{
				UseShellExecute = false,
				RedirectStandardOutput = true,
			};
			using (Process process = Process.Start(start))
			{
				string output = process.StandardOutput.ReadToEnd();
				// Fails the test if the process has not exited within one minute.
				Assert.True(process.WaitForExit(60000));
				return (process.ExitCode, output);
			}
		}

		[Fact]
		public void SeededComputer_AllChecksPass()
		{
			var result = Run("CN=WS-FIN01,OU=Finance,OU=Workstations,DC=test,DC=lan");

			// Exit code 0 must come with each per-check line of the report.
			Assert.Equal(0, result.ExitCode);
			Assert.Contains("Class: computer", result.Output);
			Assert.Contains("Windows LAPS schema: Installed", result.Output);
			Assert.Contains("msLAPS-Password: Readable", result.Output);
			Assert.Contains("msLAPS-PasswordExpirationTime: 2099-01-01 00:00:00 UTC", result.Output);
			Assert.Contains("All checks passed.", result.Output);
		}

		/// <summary>
		/// First case: no such object in the directory. Second case: the object exists but no LAPS
		/// password can be read for it.
		/// </summary>
		[Theory]
		[InlineData("CN=WS-NOPE99,OU=Workstations,DC=test,DC=lan", "Failed to open distinguished name: [0x80072030]")]
		[InlineData("CN=SRV-NOLAPS01,OU=Servers,DC=test,DC=lan", "Error: no LAPS password could be read for this computer.")]
		public void FailedCheck_StopsWithItsMessageAndExitCode1(string distinguishedName, string message)
		{
			var result = Run(distinguishedName);

			Assert.Equal(1, result.ExitCode);
			Assert.Contains(message, result.Output);
			Assert.Contains("Checks failed.", result.Output);
		}
	}
}
