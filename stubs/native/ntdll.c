/*
 * Stand-in for ntdll.dll (Windows native API) under Mono on Linux: exactly the entry points
 * CanaryDefenseService.TrySuspendProcess calls. A process "handle" here is the pid itself;
 * NtSuspendProcess stops the whole process with SIGSTOP, as NtSuspendProcess freezes every
 * thread of a Windows process. NTSTATUS codes as Windows returns them.
 */
#include <errno.h>
#include <signal.h>
#include <stdint.h>
#include <sys/types.h>

typedef int32_t NTSTATUS;
#define STATUS_SUCCESS        ((NTSTATUS)0x00000000)
#define STATUS_INVALID_HANDLE ((NTSTATUS)0xC0000008)
#define STATUS_INVALID_CID    ((NTSTATUS)0xC000000B)
#define STATUS_ACCESS_DENIED  ((NTSTATUS)0xC0000022)

typedef struct { void *UniqueProcess; void *UniqueThread; } CLIENT_ID;

static pid_t handle_pid(void *handle) { intptr_t v = (intptr_t)handle; return v > 0 && v <= INT32_MAX ? (pid_t)v : 0; }

NTSTATUS NtOpenProcess(void **ProcessHandle, uint32_t DesiredAccess, void *ObjectAttributes, const CLIENT_ID *ClientId)
{
    (void)DesiredAccess; (void)ObjectAttributes;
    pid_t pid = ClientId ? handle_pid(ClientId->UniqueProcess) : 0;
    if (!ProcessHandle || pid == 0) return STATUS_INVALID_CID;
    if (kill(pid, 0) != 0) return errno == EPERM ? STATUS_ACCESS_DENIED : STATUS_INVALID_CID;
    *ProcessHandle = (void *)(intptr_t)pid;
    return STATUS_SUCCESS;
}

NTSTATUS NtSuspendProcess(void *ProcessHandle)
{
    pid_t pid = handle_pid(ProcessHandle);
    if (pid == 0) return STATUS_INVALID_HANDLE;
    if (kill(pid, SIGSTOP) != 0) return errno == EPERM ? STATUS_ACCESS_DENIED : STATUS_INVALID_HANDLE;
    return STATUS_SUCCESS;
}

NTSTATUS NtClose(void *Handle)
{
    return handle_pid(Handle) ? STATUS_SUCCESS : STATUS_INVALID_HANDLE;
}
