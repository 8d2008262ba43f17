// Stand-in for the managed debugger engine (Microsoft.Samples.Debugging.MdbgEngine), which no registry
// serves: only the members ConsoleShell calls, handing the work on to ClrMD (Microsoft.Diagnostics.Runtime)
// and reading source positions from portable PDBs with System.Reflection.Metadata.
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Threading;
using Microsoft.Diagnostics.Runtime;

namespace Microsoft.Samples.Debugging.MdbgEngine
{
	public static class MdbgVersionPolicy
	{
		// "v" + the runtime's version, the name of the folder that holds the process's libcoreclr.so.
		public static string GetDefaultAttachVersion(int processId)
		{
			ProcessModule coreclr = Process.GetProcessById(processId).Modules.Cast<ProcessModule>().First(m => m.ModuleName == "libcoreclr.so");
			return "v" + Path.GetFileName(Path.GetDirectoryName(coreclr.FileName));
		}
	}

	public class MDbgEngine
	{
		// Attaches and stops the process until the returned process is detached.
		public MDbgProcess Attach(int processId, string version)
		{
			DataTarget dataTarget = DataTarget.AttachToProcess(processId, suspend: true);
			try
			{
				ClrInfo clrInfo = dataTarget.ClrVersions[0];
				// The DAC beside the runtime is the one built with it.
				string dac = Path.Combine(Path.GetDirectoryName(clrInfo.ModuleInfo.FileName), "libmscordaccore.so");
				return new MDbgProcess(dataTarget, clrInfo.CreateRuntime(dac, ignoreMismatch: true));
			}
			catch
			{
				dataTarget.Dispose();
				throw;
			}
		}
	}

	public class MDbgProcess
	{
		private readonly DataTarget _dataTarget;
		private readonly ClrRuntime _runtime;

		internal MDbgProcess(DataTarget dataTarget, ClrRuntime runtime)
		{
			_dataTarget = dataTarget;
			_runtime = runtime;
		}

		public IEnumerable Threads
		{
			get { return _runtime.Threads.Where(t => t.IsAlive).Select(t => new MDbgThread(t)); }
		}

		// The process is already stopped once attached.
		public WaitHandle Go()
		{
			return new ManualResetEvent(true);
		}

		// Lets the process run on.
		public void Detach()
		{
			_runtime.Dispose();
			_dataTarget.Dispose();
		}
	}

	public class MDbgThread
	{
		private readonly ClrThread _thread;

		internal MDbgThread(ClrThread thread)
		{
			_thread = thread;
		}

		public int Id
		{
			get { return (int)_thread.OSThreadId; }
		}

		public IEnumerable<MDbgFrame> Frames
		{
			get { return _thread.EnumerateStackTrace().Select(f => new MDbgFrame(f)); }
		}
	}

	public class MDbgFrame
	{
		internal MDbgFrame(ClrStackFrame frame)
		{
			ClrMethod method = frame.Method;
			if (method == null) return;
			Function = new MDbgFunction(method.Type?.Name + "." + method.Name);
			SourcePosition = ReadSourcePosition(method, frame.InstructionPointer);
		}

		public MDbgFunction Function { get; private set; }
		public MDbgSourcePosition SourcePosition { get; private set; }

		// The last visible sequence point at or before the frame's IL offset, from the portable PDB beside the module.
		private static MDbgSourcePosition ReadSourcePosition(ClrMethod method, ulong instructionPointer)
		{
			string module = method.Type?.Module?.Name;
			if (module == null) return null;
			string pdb = Path.ChangeExtension(module, ".pdb");
			if (!File.Exists(pdb)) return null;

			int ilOffset = method.GetILOffset(instructionPointer);
			using (MetadataReaderProvider provider = MetadataReaderProvider.FromPortablePdbStream(File.OpenRead(pdb)))
			{
				MetadataReader reader = provider.GetMetadataReader();
				MethodDefinitionHandle handle = MetadataTokens.MethodDefinitionHandle(method.MetadataToken);
				return reader.GetMethodDebugInformation(handle).GetSequencePoints()
					.Where(p => !p.IsHidden && p.Offset <= ilOffset)
					.Select(p => new MDbgSourcePosition(reader.GetString(reader.GetDocument(p.Document).Name), p.StartLine))
					.LastOrDefault();
			}
		}
	}

	public class MDbgFunction
	{
		internal MDbgFunction(string fullName)
		{
			FullName = fullName;
		}

		public string FullName { get; private set; }
	}

	public class MDbgSourcePosition
	{
		internal MDbgSourcePosition(string path, int line)
		{
			Path = path;
			Line = line;
		}

		public string Path { get; private set; }
		public int Line { get; private set; }
	}
}
