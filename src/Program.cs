/*
 * Runs a console tool that lists managed processes or, when given process ids or names, prints a
 * thread and stack report for each match. StartupArguments splits the arguments into ids and
 * names. EnumerateProcesses supplies only processes with a CLR runtime loaded. SystemInfo works
 * out the OS architecture once and caches it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using Microsoft.Samples.Debugging.CorDebug;

namespace ConsoleShell
{
	public class StartupArguments
	{
		/// <summary>
		/// Each argument that parses as an int becomes an id and anything else becomes a name, so
		/// "1234 notepad" gives ids [1234] and names ["notepad"].
		/// </summary>
		public StartupArguments(IEnumerable<string> args)
		{
			var processIds = new List<int>();
			var processNames = new List<string>();
			foreach (var argument in args)
			{
				int processId;
				if (int.TryParse(argument, out processId))
				{
					processIds.Add(processId);
				}
				else
				{
					processNames.Add(argument);
				}
			}
			ProcessIds = processIds.ToArray();
			ProcessNames = processNames.ToArray();
		}

		public int[] ProcessIds { get; private set; }
		public string[] ProcessNames { get; private set; }
	}

	public class WindowsFunctions
	{
		internal const ushort PROCESSOR_ARCHITECTURE_INTEL = 0;
		internal const ushort PROCESSOR_ARCHITECTURE_IA64 = 6;
		internal const ushort PROCESSOR_ARCHITECTURE_AMD64 = 9;
		internal const ushort PROCESSOR_ARCHITECTURE_UNKNOWN = 0xffff;

		[System.Runtime.InteropServices.DllImport("kernel32.dll")]
		internal static extern void GetNativeSystemInfo(ref SYSTEM_INFO lpSystemInfo);

		[System.Runtime.InteropServices.DllImport("kernel32.dll")]
		public static extern void GetSystemInfo(ref SYSTEM_INFO lpSystemInfo);

		public struct SYSTEM_INFO
		{
			public ushort wProcessorArchitecture;
			public ushort wReserved;
			public uint dwPageSize;
			public IntPtr lpMinimumApplicationAddress;
			public IntPtr lpMaximumApplicationAddress;
			public UIntPtr dwActiveProcessorMask;
			public uint dwNumberOfProcessors;
			public uint dwProcessorType;
			public uint dwAllocationGranularity;
			public ushort wProcessorLevel;
			public ushort wProcessorRevision;
		}
	}


	public enum Platform
	{
		X86,
		X64,
		Unknown,
	}

	public static class SystemInfo
	{
		private static Platform? _platform;
		public static Platform Platform
		{
			get
			{
				// GetPlatform runs on first access only, and later reads return the cached value.
				if (!_platform.HasValue) _platform = GetPlatform();
				return _platform.Value;
			}
		}

		public static bool IsWow64
		{
			get
			{
				// True when the OS is 64-bit but this process uses 4-byte pointers, that is, when
				// it runs as a 32-bit process.
				return Platform == Platform.X64 && IntPtr.Size == 4;
			}
		}

		private static Platform GetPlatform()
		{
			WindowsFunctions.SYSTEM_INFO systemInfo = new WindowsFunctions.SYSTEM_INFO();

			// GetNativeSystemInfo is called on OS version 5.1 and later, and older versions fall
			// back to GetSystemInfo.
			if (Environment.OSVersion.Version.Major > 5 || (Environment.OSVersion.Version.Major == 5 && Environment.OSVersion.Version.Minor >= 1))
			{
				WindowsFunctions.GetNativeSystemInfo(ref systemInfo);
			}
			else
			{
				WindowsFunctions.GetSystemInfo(ref systemInfo);
			}

			switch (systemInfo.wProcessorArchitecture)
			{
				case WindowsFunctions.PROCESSOR_ARCHITECTURE_AMD64:
				// IA64 is also reported as X64, so X64 here covers both 64-bit architectures the
				// switch names.
				case WindowsFunctions.PROCESSOR_ARCHITECTURE_IA64:
					return Platform.X64;

				case WindowsFunctions.PROCESSOR_ARCHITECTURE_INTEL:
					return Platform.X86;

				default:
					return Platform.Unknown;
			}
		}
	}

	class Program
	{
		static int Main(string[] args)
		{
			try
			{
				Trace.Listeners.Remove("Default");

				Console.OutputEncoding = Encoding.UTF8;

				var startupArguments = new StartupArguments(args);

				// With no arguments the tool lists processes; otherwise it reports on the matching
				// ones.
				if (startupArguments.ProcessIds.Length == 0 && startupArguments.ProcessNames.Length == 0)
					DisplayProcessList();
				else
					DisplayProcessInfos(startupArguments.ProcessIds, startupArguments.ProcessNames);

				return 0;
			}
			catch (Exception ex)
			{
				// Any exception ends the run with its full text printed and exit code 1.
				Console.WriteLine(ex.ToString());
				return 1;
			}
		}

		private static void DisplayProcessList()
		{
			foreach (var process in EnumerateProcesses())
			{
				Console.WriteLine("{0}\t{1}{3}\t{2}{3}",
				  process.Id, process.ProcessName, process.MainModule.FileName, SystemInfo.IsWow64 ? " *32" : string.Empty);
			}
		}

		private static void DisplayProcessInfos(int[] processIds, string[] processNames)
		{
			Console.WriteLine("{0} {1}", Environment.OSVersion.Version, SystemInfo.Platform);

			// A process matches if its id is in the id list or its name equals any given name,
			// ignoring case under the current culture; a process matched both ways is still
			// reported once.
			var processes = from p in EnumerateProcesses()
							where processIds.Any(id => id == p.Id) || processNames.Any(pn => string.Compare(pn, p.ProcessName, StringComparison.CurrentCultureIgnoreCase) == 0)
							select p;

			var first = true;
			foreach (var process in processes)
			{
				// Writes a blank line between reports but not before the first.
				if (!first) Console.WriteLine();
				Console.WriteLine(ProcessInformationGenerator.CreateProcessInformation(process));

				first = false;
			}
		}

		public static IEnumerable<Process> EnumerateProcesses()
		{
			foreach (var proc in Process.GetProcesses())
			{
				// The tool's own process is never yielded.
				if (Process.GetCurrentProcess().Id == proc.Id) continue;

				try
				{
					// A process is skipped when no loaded runtime is reported or when the query
					// throws for any reason; as an iterator, each process is checked only when the
					// caller asks for the next one.
					IEnumerable<CLRRuntimeInfo> runtimes =
						new CLRMetaHost().EnumerateLoadedRuntimes(proc.Id);

					// enumerate it once to make sure it works...
					if (!runtimes.GetEnumerator().MoveNext())
						continue;
				}
				catch
				{
					continue;
				}
				yield return proc;
			}
		}
	}
}
