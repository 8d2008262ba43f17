// Stand-in for the CLR's Windows debugging API (Microsoft.Samples.Debugging.CorDebug), which no registry
// serves: only the members ConsoleShell calls, handing the work on to ClrMD (Microsoft.Diagnostics.Runtime).
using System.Collections.Generic;
using System.Linq;
using Microsoft.Diagnostics.Runtime;

namespace Microsoft.Samples.Debugging.CorDebug
{
	public class CLRRuntimeInfo
	{
	}

	public class CLRMetaHost
	{
		// One entry per runtime loaded in the process; throws for a process that can't be read.
		public IEnumerable<CLRRuntimeInfo> EnumerateLoadedRuntimes(int processId)
		{
			using (DataTarget dataTarget = DataTarget.AttachToProcess(processId, suspend: false))
			{
				return dataTarget.ClrVersions.Select(version => new CLRRuntimeInfo()).ToList();
			}
		}
	}
}
