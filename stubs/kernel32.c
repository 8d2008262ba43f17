/* Stand-in for Windows' kernel32.dll: only GetNativeSystemInfo and GetSystemInfo, which ConsoleShell's
   WindowsFunctions imports, filling SYSTEM_INFO from uname and sysconf. Built as kernel32.dll.so. */
#include <stdint.h>
#include <string.h>
#include <sys/utsname.h>
#include <unistd.h>

typedef struct
{
	uint16_t wProcessorArchitecture;
	uint16_t wReserved;
	uint32_t dwPageSize;
	void *lpMinimumApplicationAddress;
	void *lpMaximumApplicationAddress;
	uintptr_t dwActiveProcessorMask;
	uint32_t dwNumberOfProcessors;
	uint32_t dwProcessorType;
	uint32_t dwAllocationGranularity;
	uint16_t wProcessorLevel;
	uint16_t wProcessorRevision;
} SYSTEM_INFO;

void GetNativeSystemInfo(SYSTEM_INFO *info)
{
	struct utsname name;
	memset(info, 0, sizeof(*info));
	info->wProcessorArchitecture = 0xffff;
	if (uname(&name) == 0)
	{
		if (strcmp(name.machine, "x86_64") == 0)
			info->wProcessorArchitecture = 9;
		else if (name.machine[0] == 'i' && name.machine[1] >= '3' && name.machine[1] <= '6' && strcmp(name.machine + 2, "86") == 0)
			info->wProcessorArchitecture = 0;
		else if (strcmp(name.machine, "aarch64") == 0)
			info->wProcessorArchitecture = 12;
	}
	info->dwPageSize = (uint32_t)sysconf(_SC_PAGESIZE);
	info->dwAllocationGranularity = info->dwPageSize;
	info->dwNumberOfProcessors = (uint32_t)sysconf(_SC_NPROCESSORS_ONLN);
}

void GetSystemInfo(SYSTEM_INFO *info)
{
	GetNativeSystemInfo(info);
}
