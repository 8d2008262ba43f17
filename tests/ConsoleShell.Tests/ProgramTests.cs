/*
 * Runs the built ConsoleShell against this test process and checks its printed text, except one
 * test that checks StartupArguments directly. The dump test parks two background threads on one
 * event so their identical stacks print as a single group, then releases them in finally.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace ConsoleShell.Tests
{
	public class ProgramTests
	{
		private static readonly Process Self = Process.GetCurrentProcess();

		// Runs the built ConsoleShell as a user does and returns what it prints; both modes exit 0.
		private static string Run(params string[] args)
		{
			var startInfo = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "ConsoleShell")) { RedirectStandardOutput = true };
			foreach (var arg in args) startInfo.ArgumentList.Add(arg);
			using (var process = Process.Start(startInfo))
			{
				string output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				// Passing the output as the message shows what the shell printed when it exits
				// nonzero.
				Assert.True(process.ExitCode == 0, output);
				return output;
			}
		}

		/// <summary>
		/// Kept as its own method so its name appears as a frame the dump test can look for.
		/// </summary>
		private static void Park(ManualResetEvent release)
		{
			release.WaitOne();
		}

		[Fact]
		public void ListHoldsThisProcess()
		{
			Assert.Contains(string.Format("{0}\t{1}\t{2}\n", Self.Id, Self.ProcessName, Self.MainModule.FileName), Run());
		}

		[Fact]
		public void DumpGroupsThreadsWithTheSameStackUnderOneStack()
		{
			var release = new ManualResetEvent(false);
			var started = new CountdownEvent(2);
			try
			{
				for (int i = 0; i < 2; i++)
				{
					new Thread(() => { started.Signal(); Park(release); }) { IsBackground = true }.Start();
				}
				started.Wait();
				// Gives both threads time to pass Signal and block inside Park before the dump.
				Thread.Sleep(500);

				string output = Run(Self.Id.ToString());

				Assert.StartsWith(string.Format("{0} X64\n---\n{1} {2} v{3}\n---\n", Environment.OSVersion.Version, Self.Id, Self.MainModule.FileName, Environment.Version), output);
				// Groups are separated by blank lines; only the group whose stack shows Park with
				// a ProgramTests.cs position is kept.
				string group = output.Split("\n\n").Single(g => g.Contains("\nConsoleShell.Tests.ProgramTests.Park\n\tProgramTests.cs:"));
				Assert.Equal(2, group.Split('\n').Count(line => Regex.IsMatch(line, @"^\d+, \(\d+, Wait, ")));
			}
			finally
			{
				release.Set();
			}
		}

		[Fact]
		public void NumbersAreIdsAndTheRestNames()
		{
			// "3x" is not a whole number, so it counts as a name.
			var startupArguments = new StartupArguments(new[] { "12", "dotnet", "3x" });

			Assert.Equal(new[] { 12 }, startupArguments.ProcessIds);
			Assert.Equal(new[] { "dotnet", "3x" }, startupArguments.ProcessNames);
		}

		[Fact]
		public void ProcessMatchedByIdAndByNameIsReportedOnce()
		{
			// The upper-cased name still matches this process, so name matching ignores case.
			string output = Run(Self.Id.ToString(), Self.ProcessName.ToUpperInvariant());

			// Splitting on the process header gives one piece more than its occurrences, so one
			// piece after Skip(1) means it was reported once.
			Assert.Single(output.Split("\n---\n" + Self.Id + " ").Skip(1));
		}

		[Fact]
		public void NameThatMatchesNoProcessPrintsOnlyTheFirstLine()
		{
			Assert.Equal(string.Format("{0} X64\n", Environment.OSVersion.Version), Run("no-such-process"));
		}
	}
}
