/*
 * Stand-in for the few kernel32.dll entry points that the project's own code calls for
 * standby and wake timers, built as libkernel32.so for Mono on Linux. Each call answers
 * success; nothing keeps the machine awake or wakes it up here.
 * Windows' BOOL is a 4-byte int. The timer name is never read, so the A and W names of
 * CreateWaitableTimer are the same function.
 */
#include <stdint.h>

typedef int32_t BOOL;
typedef uint32_t DWORD;
typedef void *HANDLE;

#define TRUE 1
#define ES_CONTINUOUS 0x80000000u

#if defined(__i386__)
#define WINAPI __attribute__((stdcall))
#else
#define WINAPI
#endif

#define EXPORT __attribute__((visibility("default")))

static DWORD execution_state = ES_CONTINUOUS;
static intptr_t next_handle = 0x1000;

/* EXECUTION_STATE SetThreadExecutionState(EXECUTION_STATE esFlags): returns the previous state.
   Without ES_CONTINUOUS the call is a one-time reset and the state stays as it was. */
EXPORT DWORD WINAPI SetThreadExecutionState(DWORD flags)
{
    DWORD previous = execution_state;
    if (flags & ES_CONTINUOUS) execution_state = flags;
    return previous;
}

/* HANDLE CreateWaitableTimer(LPSECURITY_ATTRIBUTES, BOOL bManualReset, LPCTSTR lpTimerName) */
EXPORT HANDLE WINAPI CreateWaitableTimer(void *attributes, BOOL manual_reset, const void *name)
{
    (void)attributes; (void)manual_reset; (void)name;
    return (HANDLE)__sync_add_and_fetch(&next_handle, 4);
}

EXPORT HANDLE WINAPI CreateWaitableTimerA(void *attributes, BOOL manual_reset, const void *name)
{
    return CreateWaitableTimer(attributes, manual_reset, name);
}

EXPORT HANDLE WINAPI CreateWaitableTimerW(void *attributes, BOOL manual_reset, const void *name)
{
    return CreateWaitableTimer(attributes, manual_reset, name);
}

/* BOOL SetWaitableTimer(HANDLE, const LARGE_INTEGER *pDueTime, LONG lPeriod,
                         PTIMERAPCROUTINE, LPVOID, BOOL fResume) */
EXPORT BOOL WINAPI SetWaitableTimer(HANDLE timer, const int64_t *due_time, int32_t period,
                                    void *routine, void *arg, BOOL resume)
{
    (void)timer; (void)due_time; (void)period; (void)routine; (void)arg; (void)resume;
    return TRUE;
}

/* BOOL CancelWaitableTimer(HANDLE) */
EXPORT BOOL WINAPI CancelWaitableTimer(HANDLE timer)
{
    (void)timer;
    return TRUE;
}

/* BOOL CloseHandle(HANDLE) */
EXPORT BOOL WINAPI CloseHandle(HANDLE handle)
{
    (void)handle;
    return TRUE;
}
