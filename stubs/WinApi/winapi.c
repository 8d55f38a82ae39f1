/* Stand-in for the Windows calls that Mono lacks on Linux: kernel32's GetTickCount,
 * GetTickCount64 and QueryPerformanceCounter, and ntdll's NtQueryInformationProcess (the
 * parent-process query). App.config maps the DLL names onto this library with Mono's dllmap. */
#include <stdint.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

static int64_t monotonic_ns(void)
{
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    return (int64_t)now.tv_sec * 1000000000 + now.tv_nsec;
}

uint32_t GetTickCount(void)
{
    return (uint32_t)(monotonic_ns() / 1000000);
}

int64_t GetTickCount64(void)
{
    return monotonic_ns() / 1000000;
}

/* The counter is in nanoseconds of the same clock. */
int32_t QueryPerformanceCounter(int64_t *count)
{
    *count = monotonic_ns();
    return 1;
}

/* PROCESS_BASIC_INFORMATION: ExitStatus, PebBaseAddress, AffinityMask, BasePriority,
 * UniqueProcessId, InheritedFromUniqueProcessId. */
typedef struct
{
    intptr_t fields[6];
} ProcessBasicInformation;

/* Answers the basic information of the calling process, whatever the handle and class. */
int32_t NtQueryInformationProcess(void *process, int32_t infoClass, ProcessBasicInformation *info,
                                  int32_t length, int32_t *returnLength)
{
    memset(info, 0, sizeof(*info));
    info->fields[4] = getpid();
    info->fields[5] = getppid();
    if (returnLength != NULL)
    {
        *returnLength = sizeof(*info);
    }
    return 0;
}
