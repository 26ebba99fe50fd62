/*
 * Stand-in for the Windows calls that ValtaRioEngine.exe makes, for Mono off Windows: the job-object
 * calls of kernel32.dll (CreateJobObject, SetInformationJobObject, AssignProcessToJobObject,
 * CloseHandle) and ntdll.dll's NtSuspendProcess and NtResumeProcess. Built into the engine's output
 * folder as libwin32.so and mapped there by the engine's App.config.
 *
 * The job-object calls succeed without enforcing any CPU or memory limit. Suspend and resume send
 * SIGSTOP and SIGCONT to the calling process's child processes, found through /proc, since a Mono
 * process handle carries no pid.
 */
#include <dirent.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define STATUS_SUCCESS 0
#define STATUS_UNSUCCESSFUL ((int32_t)0xC0000001)

void *CreateJobObject(void *attributes, const uint16_t *name)
{
    static char job;
    return &job;
}

int32_t SetInformationJobObject(void *job, int32_t kind, void *data, uint32_t length) { return 1; }

int32_t AssignProcessToJobObject(void *job, void *process) { return 1; }

int32_t CloseHandle(void *handle) { return 1; }

/* Sends the signal to every process whose parent is this one. */
static int32_t SignalChildren(int signal)
{
    DIR *proc = opendir("/proc");
    struct dirent *entry;
    int sent = 0;
    if (proc == NULL) return STATUS_UNSUCCESSFUL;
    while ((entry = readdir(proc)) != NULL)
    {
        char path[288], line[512];
        char *end;
        long pid = strtol(entry->d_name, &end, 10), parent;
        FILE *stat;
        if (*end != '\0' || pid <= 0) continue;
        snprintf(path, sizeof path, "/proc/%s/stat", entry->d_name);
        if ((stat = fopen(path, "r")) == NULL) continue;
        /* The line is "pid (name) state ppid ..."; the name may hold spaces and parentheses. */
        end = fgets(line, sizeof line, stat) ? strrchr(line, ')') : NULL;
        fclose(stat);
        if (end != NULL && sscanf(end + 1, " %*c %ld", &parent) == 1 && parent == getpid() &&
            kill((pid_t)pid, signal) == 0)
            sent++;
    }
    closedir(proc);
    return sent > 0 ? STATUS_SUCCESS : STATUS_UNSUCCESSFUL;
}

int32_t NtSuspendProcess(void *process) { return SignalChildren(SIGSTOP); }

int32_t NtResumeProcess(void *process) { return SignalChildren(SIGCONT); }
