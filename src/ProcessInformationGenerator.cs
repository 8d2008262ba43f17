/*
 * Builds a text report for one managed process by attaching the debugger engine, reading each
 * thread's call stack and then detaching. CreateProcessInformation writes a header, attaches and
 * resumes the target, and has GetThreadInfos pair debugger threads with operating system thread
 * data. Threads are grouped by identical stack text. Detach sits in a finally block, so the target
 * is released even if stack collection throws.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Samples.Debugging.MdbgEngine;

namespace ConsoleShell
{
	public static class ProcessInformationGenerator
	{
		public static readonly MDbgEngine _engine = new MDbgEngine();

		public static string CreateProcessInformation(Process process)
		{
			// The runtime version picked here is both printed in the header and passed to Attach,
			// so the two always agree.
			string attachVersion = MdbgVersionPolicy.GetDefaultAttachVersion(process.Id);

			StringBuilder builder = new StringBuilder();
			builder.AppendLine("---");
			builder.AppendLine(string.Format("{0} {1}{2} {3}", process.Id, process.MainModule.FileName, SystemInfo.IsWow64 ? " *32" : string.Empty, attachVersion));
			builder.AppendLine("---");

			MDbgProcess attachedProcess = null;
			Dictionary<string, List<string>> threadInfos;
			try
			{
				attachedProcess = _engine.Attach(process.Id, attachVersion);
				// Resumes the attached process and blocks until the returned handle is signaled,
				// and only then are threads and frames read.
				attachedProcess.Go().WaitOne();
				threadInfos = GetThreadInfos(attachedProcess, process);
			}
			finally
			{
				if (attachedProcess != null) attachedProcess.Detach();
			}

			// Each group prints its thread lines first and then the shared stack text, so a stack
			// appears once however many threads share it.
			foreach (var threadInfo in threadInfos)
			{
				foreach (var threadId in threadInfo.Value)
				{
					builder.AppendLine(threadId);
				}
				builder.AppendLine(threadInfo.Key);
			}
			return builder.ToString();
		}

		private static Dictionary<string, List<string>> GetThreadInfos(MDbgProcess attachedProcess, Process process)
		{
			var processThreadsById = process.Threads.Cast<ProcessThread>().ToDictionary(i => i.Id);

			// group threads which have the same stack trace
			Dictionary<string, List<string>> threadInfos = new Dictionary<string, List<string>>();

			foreach (MDbgThread attachedProcessThread in attachedProcess.Threads)
			{
				if (!processThreadsById.ContainsKey(attachedProcessThread.Id))
				{
					// can happen, e.g when we attach just as thread exits
					continue;
				}
				ProcessThread processThread = processThreadsById[attachedProcessThread.Id];

				// The wait reason is null, and so prints as empty, unless the thread is in the
				// Wait state; index 4 is used twice to print the start date and then its time of
				// day.
				string threadId = string.Format("{0}, ({1}, {2}, {3}, {4:d} {4:HH:mm:ss.ffff}): {5}",
					attachedProcessThread.Id,
					processThread.Id,
					processThread.ThreadState,
					processThread.ThreadState == ThreadState.Wait ? (ThreadWaitReason?)processThread.WaitReason : null,
					processThread.StartTime,
					processThread.TotalProcessorTime);

				StringBuilder stackBuilder = new StringBuilder();
				foreach (MDbgFrame frame in attachedProcessThread.Frames)
				{
					stackBuilder.AppendLine(frame.Function == null ? "(unknown)" : frame.Function.FullName);
					if (frame.SourcePosition != null)
					{
						stackBuilder.AppendLine(string.Format("\t{0}:{1}", Path.GetFileName(frame.SourcePosition.Path), frame.SourcePosition.Line));
					}
				}
				string stackTrace = stackBuilder.ToString();

				List<string> threadIds;
				// The whole stack text is the key, so threads share an entry only when every frame
				// name and source line matches exactly.
				if (!threadInfos.TryGetValue(stackTrace, out threadIds))
				{
					threadIds = new List<string>();
					threadInfos.Add(stackTrace, threadIds);
				}
				threadIds.Add(threadId);
			}
			return threadInfos;
		}
	}
}
