/* A stand-in for the Windows API on Linux: the kernel32.dll and PowrProf.dll members that
 * src/EnvironmentGuard.cs declares, and only those, each doing its work with Linux means.
 * src/App.config maps both DLL names to this library under Mono. A process handle is a pidfd,
 * a Job is a set of process groups, and the system's suspend and resume events are the signals
 * SIGUSR1 and SIGUSR2. A member that fails leaves the Windows error code in errno, which Mono
 * hands on as the last error. */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <dirent.h>
#include <dlfcn.h>
#include <poll.h>
#include <pthread.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/syscall.h>
#include <time.h>
#include <unistd.h>

typedef int BOOL;
typedef void *HANDLE;
typedef uint16_t WCHAR;

#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define WAIT_TIMEOUT 0x102
#define WAIT_FAILED 0xffffffffu

/* This library's handles are the slots of one table, numbered from HANDLE_BASE so that they
 * never meet a file descriptor: a pipe's handle is the fd that Mono's runtime opened for it. */
enum kind { FREE, PROCESS, THREAD, JOB };
#define JOB_GROUPS 16
struct handle {
    enum kind kind;
    pid_t pid;                 /* process: its pid */
    int fd;                    /* process: its pidfd; thread: the pipe that lets it run */
    uint32_t limits;           /* Job: the limit flags */
    int groups;                /* Job: the process groups it holds */
    pid_t group[JOB_GROUPS];
};
#define KILL_ON_JOB_CLOSE 0x2000
#define HANDLE_BASE 0x40000
#define HANDLE_COUNT 256
static struct handle handles[HANDLE_COUNT];
static pthread_mutex_t table = PTHREAD_MUTEX_INITIALIZER;

static BOOL fail(int code) { errno = code; return 0; }

static HANDLE new_handle(enum kind kind, pid_t pid, int fd)
{
    pthread_mutex_lock(&table);
    for (int i = 0; i < HANDLE_COUNT; i++)
        if (handles[i].kind == FREE) {
            handles[i] = (struct handle){ .kind = kind, .pid = pid, .fd = fd };
            pthread_mutex_unlock(&table);
            return (HANDLE)(intptr_t)(HANDLE_BASE + i);
        }
    pthread_mutex_unlock(&table);
    if (fd >= 0) close(fd);
    errno = ERROR_INVALID_PARAMETER;
    return NULL;
}

/* The slot behind a handle of that kind, or NULL with errno set to "invalid handle". */
static struct handle *slot(HANDLE value, enum kind kind)
{
    intptr_t i = (intptr_t)value - HANDLE_BASE;
    if (i < 0 || i >= HANDLE_COUNT || handles[i].kind == FREE
        || (kind != FREE && handles[i].kind != kind)) {
        errno = ERROR_INVALID_HANDLE;
        return NULL;
    }
    return &handles[i];
}

static uint64_t milliseconds(clockid_t clock)
{
    struct timespec now;
    clock_gettime(clock, &now);
    return (uint64_t)now.tv_sec * 1000 + (uint64_t)now.tv_nsec / 1000000;
}

/* Like Windows' tick count, the boot-time clock is monotonic and goes on during a suspend. */
uint64_t GetTickCount64(void) { return milliseconds(CLOCK_BOOTTIME); }

/* Access 1 (terminate) is refused with "access denied" where the process may not be signalled. */
HANDLE OpenProcess(uint32_t access, BOOL inherit, int pid)
{
    int fd = pid > 0 ? (int)syscall(SYS_pidfd_open, pid, 0) : -1;
    if (fd < 0) { errno = errno == EPERM ? 5 : ERROR_INVALID_PARAMETER; return NULL; }
    if ((access & 1) && kill(pid, 0) != 0 && errno == EPERM) { close(fd); errno = 5; return NULL; }
    return new_handle(PROCESS, pid, fd);
}

/* Fields of /proc/PID/stat: the state letter, the process group and the start time in clock
 * ticks since boot. Returns 0, or -1 when the process is gone. */
static int process_stat(pid_t pid, char *state, pid_t *group, unsigned long long *start)
{
    char path[64], text[1024];
    snprintf(path, sizeof path, "/proc/%d/stat", (int)pid);
    FILE *file = fopen(path, "re");
    if (!file) return -1;
    size_t length = fread(text, 1, sizeof text - 1, file);
    fclose(file);
    text[length] = 0;
    char *fields = strrchr(text, ')');  /* the name before it may hold spaces and brackets */
    int group_value;
    if (!fields || sscanf(fields + 1, " %c %*d %d %*d %*d %*d %*u %*u %*u %*u %*u %*u %*u %*d %*d"
            " %*d %*d %*d %*d %llu", state, &group_value, start) != 3)
        return -1;
    *group = group_value;
    return 0;
}

/* created: the start time as a FILETIME, 100 ns units since 1601, from the boot time and the
 * process's start; the other three are left zero. */
BOOL GetProcessTimes(HANDLE handle, uint64_t *created, uint64_t *exited, uint64_t *kernel,
    uint64_t *user)
{
    struct handle *process = slot(handle, PROCESS);
    unsigned long long start, boot = 0;
    char state, line[256];
    pid_t group;
    if (!process) return 0;
    if (process_stat(process->pid, &state, &group, &start) != 0) return fail(ERROR_INVALID_PARAMETER);
    FILE *file = fopen("/proc/stat", "re");
    while (file && fgets(line, sizeof line, file) && sscanf(line, "btime %llu", &boot) != 1) { }
    if (file) fclose(file);
    long hertz = sysconf(_SC_CLK_TCK);
    *created = 116444736000000000ULL + boot * 10000000ULL
        + start / hertz * 10000000ULL + start % hertz * 10000000ULL / hertz;
    *exited = *kernel = *user = 0;
    return 1;
}

/* The path of the process's executable, as UTF-16; length is in characters, both ways. */
BOOL QueryFullProcessImageNameW(HANDLE handle, uint32_t flags, WCHAR *name, uint32_t *length)
{
    struct handle *process = slot(handle, PROCESS);
    char path[64], image[4096];
    if (!process) return 0;
    snprintf(path, sizeof path, "/proc/%d/exe", (int)process->pid);
    ssize_t size = readlink(path, image, sizeof image - 1);
    if (size < 0) return fail(errno == EACCES ? 5 : ERROR_INVALID_PARAMETER);
    uint32_t count = 0;
    for (ssize_t i = 0; i < size; ) {
        uint32_t code = (unsigned char)image[i++];
        int more = code >= 0xf0 ? 3 : code >= 0xe0 ? 2 : code >= 0xc0 ? 1 : 0;
        code &= more ? 0x3f >> more : 0x7f;
        while (more-- && i < size) code = code << 6 | ((unsigned char)image[i++] & 0x3f);
        if (count + (code > 0xffff ? 2 : 1) >= *length) return fail(ERROR_INSUFFICIENT_BUFFER);
        if (code > 0xffff) {
            name[count++] = (WCHAR)(0xd800 + ((code - 0x10000) >> 10));
            code = 0xdc00 + (code & 0x3ff);
        }
        name[count++] = (WCHAR)code;
    }
    name[count] = 0;
    *length = count;
    return 1;
}

BOOL TerminateProcess(HANDLE handle, uint32_t code)
{
    struct handle *process = slot(handle, PROCESS);
    if (!process) return 0;
    if (syscall(SYS_pidfd_send_signal, process->fd, SIGKILL, NULL, 0) == 0) return 1;
    return fail(errno == EPERM ? 5 : ERROR_INVALID_PARAMETER);
}

/* A pidfd becomes readable once its process has exited, a zombie included. */
uint32_t WaitForSingleObject(HANDLE handle, uint32_t ms)
{
    struct handle *process = slot(handle, PROCESS);
    if (!process) return WAIT_FAILED;
    uint64_t end = milliseconds(CLOCK_MONOTONIC) + ms;
    for (;;) {
        uint64_t now = milliseconds(CLOCK_MONOTONIC);
        int wait = ms == 0xffffffffu ? -1 : now >= end ? 0 : (int)(end - now);
        struct pollfd event = { process->fd, POLLIN, 0 };
        int ready = poll(&event, 1, wait);
        if (ready > 0) return 0;
        if (ready == 0) return WAIT_TIMEOUT;
        if (errno != EINTR) return WAIT_FAILED;
    }
}

/* Pipes are made and closed by Mono's own System.IO.MonoIO, reached through the embedding API
 * that the mono executable exports, because Mono's FileStream takes only handles that its runtime
 * opened and lists, and it must stop listing one that is closed. */
static BOOL mono_io(const char *method, int count, void **arguments)
{
    void *(*corlib)(void) = dlsym(RTLD_DEFAULT, "mono_get_corlib");
    void *(*class_named)(void *, const char *, const char *) = dlsym(RTLD_DEFAULT, "mono_class_from_name");
    void *(*method_named)(void *, const char *, int) = dlsym(RTLD_DEFAULT, "mono_class_get_method_from_name");
    void *(*invoke)(void *, void *, void **, void **) = dlsym(RTLD_DEFAULT, "mono_runtime_invoke");
    void *(*unbox)(void *) = dlsym(RTLD_DEFAULT, "mono_object_unbox");
    void *found = corlib && class_named && method_named && invoke && unbox
        ? method_named(class_named(corlib(), "System.IO", "MonoIO"), method, count) : NULL;
    void *exception = NULL, *result = found ? invoke(found, NULL, arguments, &exception) : NULL;
    if (!result || exception) return fail(ERROR_INVALID_PARAMETER);
    int32_t error = *(int32_t *)arguments[count - 1];
    return *(uint8_t *)unbox(result) || fail(error ? error : ERROR_INVALID_PARAMETER);
}

/* Flag 1, inherit: an fd that is not inherited is closed on exec. */
BOOL SetHandleInformation(HANDLE handle, uint32_t mask, uint32_t flags)
{
    int fd = (int)(intptr_t)handle, now = fcntl(fd, F_GETFD);
    if (now < 0 || (intptr_t)handle >= HANDLE_BASE) return fail(ERROR_INVALID_HANDLE);
    if (mask & 1) now = (flags & 1) ? now & ~FD_CLOEXEC : now | FD_CLOEXEC;
    return fcntl(fd, F_SETFD, now) == 0 || fail(ERROR_INVALID_HANDLE);
}

struct security_attributes { uint32_t size; void *descriptor; BOOL inherit; };

/* The ends are inheritable as the attributes say; CreateProcess passes on only those it is given. */
BOOL CreatePipe(HANDLE *read_end, HANDLE *write_end, struct security_attributes *attributes,
    uint32_t size)
{
    int32_t error = 0;
    void *arguments[] = { read_end, write_end, &error };
    if (!mono_io("CreatePipe", 3, arguments)) return 0;
    SetHandleInformation(*read_end, 1, attributes && attributes->inherit);
    SetHandleInformation(*write_end, 1, attributes && attributes->inherit);
    return 1;
}

static void terminate_job(struct handle *job)
{
    for (int i = 0; i < job->groups; i++) kill(-job->group[i], SIGKILL);
}

BOOL CloseHandle(HANDLE handle)
{
    if ((intptr_t)handle > 0 && (intptr_t)handle < HANDLE_BASE) {
        int32_t error = 0;
        void *arguments[] = { &handle, &error };
        return mono_io("Close", 2, arguments);
    }
    pthread_mutex_lock(&table);
    struct handle *closed = slot(handle, FREE);
    if (closed && closed->kind == JOB && (closed->limits & KILL_ON_JOB_CLOSE)) terminate_job(closed);
    if (closed && closed->fd >= 0) close(closed->fd);
    if (closed) closed->kind = FREE;
    pthread_mutex_unlock(&table);
    return closed != NULL || fail(ERROR_INVALID_HANDLE);
}

/* A thread handle is the first thread of a process created suspended, which waits before its
 * exec until this writes into its pipe. */
uint32_t ResumeThread(HANDLE handle)
{
    struct handle *thread = slot(handle, THREAD);
    if (!thread) return 0xffffffffu;
    if (thread->fd < 0) return 0;
    if (write(thread->fd, "", 1) != 1) { errno = ERROR_INVALID_HANDLE; return 0xffffffffu; }
    close(thread->fd);
    thread->fd = -1;
    return 1;
}

/* Windows' strings are UTF-16; the result is UTF-8, from malloc. */
static char *narrow(const WCHAR *text)
{
    size_t length = 0;
    while (text[length]) length++;
    char *result = malloc(length * 3 + 1), *out = result;
    for (size_t i = 0; i < length; i++) {
        uint32_t code = text[i];
        if (code >= 0xd800 && code < 0xdc00 && text[i + 1] >= 0xdc00 && text[i + 1] < 0xe000)
            code = 0x10000 + ((code - 0xd800) << 10) + (text[++i] - 0xdc00);
        if (code < 0x80) *out++ = (char)code;
        else {
            int more = code < 0x800 ? 1 : code < 0x10000 ? 2 : 3;
            *out++ = (char)((0xf00 >> more) | (code >> (6 * more)));
            while (more--) *out++ = (char)(0x80 | ((code >> (6 * more)) & 0x3f));
        }
    }
    *out = 0;
    return result;
}

/* Splits a command line by Windows' rules, the inverse of the program's Quote: 2n backslashes
 * before a quote stand for n and the quote opens or closes a quoted part, 2n+1 for n and a
 * literal quote; other backslashes are literal. The strings are written into out, which has room
 * for the line; the array comes from malloc. */
static char **split_command(const char *line, char *out)
{
    char **argv = calloc(strlen(line) / 2 + 2, sizeof *argv);
    int count = 0;
    for (const char *p = line;;) {
        while (*p == ' ' || *p == '\t') p++;
        if (!*p) break;
        argv[count++] = out;
        for (int quoted = 0; *p && (quoted || (*p != ' ' && *p != '\t'));) {
            size_t slashes = strspn(p, "\\");
            if (p[slashes] == '"') {
                memset(out, '\\', slashes / 2);
                out += slashes / 2;
                if (slashes % 2) *out++ = '"'; else quoted = !quoted;
                p += slashes + 1;
            } else if (slashes) {
                memcpy(out, p, slashes);
                out += slashes;
                p += slashes;
            } else *out++ = *p++;
        }
        *out++ = 0;
    }
    return argv;
}

struct startup_info {
    uint32_t size;
    WCHAR *reserved, *desktop, *title;
    uint32_t x, y, width, height, columns, rows, fill, flags;
    uint16_t show, reserved_size;
    void *reserved_bytes;
    HANDLE input, output, error;
};
struct startup_info_ex { struct startup_info startup; void *attributes; };
struct process_info { HANDLE process, thread; uint32_t pid, tid; };
#define CREATE_SUSPENDED 4
#define EXTENDED_STARTUPINFO_PRESENT 0x80000

/* A thread attribute list holds one attribute, the handle list (0x20002): the handles that a
 * child inherits. */
#define HANDLE_LIST_ATTRIBUTE 0x20002
#define LISTED_HANDLES 4
struct attribute_list { size_t count; intptr_t handle[LISTED_HANDLES]; };

BOOL InitializeProcThreadAttributeList(struct attribute_list *list, int count, int flags,
    size_t *size)
{
    if (!list || *size < sizeof *list) { *size = sizeof *list; return fail(ERROR_INSUFFICIENT_BUFFER); }
    if (count != 1 || flags) return fail(ERROR_INVALID_PARAMETER);
    list->count = 0;
    return 1;
}

BOOL UpdateProcThreadAttribute(struct attribute_list *list, uint32_t flags, uintptr_t attribute,
    const intptr_t *value, size_t size, void *previous, size_t *returned)
{
    if (attribute != HANDLE_LIST_ATTRIBUTE || size % sizeof *value
        || size / sizeof *value > LISTED_HANDLES)
        return fail(ERROR_INVALID_PARAMETER);
    memcpy(list->handle, value, size);
    list->count = size / sizeof *value;
    return 1;
}

void DeleteProcThreadAttributeList(struct attribute_list *list) { list->count = 0; }

/* Runs name in its own process group, with its standard handles on /dev/null, in the folder
 * cwd and with this process's environment (the program passes no block of its own). It gets no
 * other descriptor of this process's, but for the handles of an inherited handle list: those
 * keep their numbers and, in the list's order, are also fds 3 and 4, where Chromium on Linux
 * reads and writes its --remote-debugging-pipe. */
BOOL CreateProcessW(const WCHAR *name, const WCHAR *command, void *process_attributes,
    void *thread_attributes, BOOL inherit, uint32_t flags, void *environment, const WCHAR *cwd,
    struct startup_info_ex *startup, struct process_info *info)
{
    extern char **environ;
    char *path = narrow(name), *folder = cwd ? narrow(cwd) : NULL, *line = narrow(command);
    char *arguments = malloc(strlen(line) + 1), **argv = split_command(line, arguments);
    int go[2] = { -1, -1 }, null = open("/dev/null", O_RDWR | O_CLOEXEC);
    struct attribute_list *list = inherit && (flags & EXTENDED_STARTUPINFO_PRESENT)
        ? startup->attributes : NULL;
    size_t passed = list ? list->count : 0;
    pid_t pid = -1;
    if (access(path, X_OK) != 0) errno = errno == ENOENT ? 2 : 5;
    else if (null < 0 || ((flags & CREATE_SUSPENDED) && pipe2(go, O_CLOEXEC) != 0))
        errno = ERROR_INVALID_PARAMETER;
    else if ((pid = fork()) == 0) {
        char ready;
        setpgid(0, 0);
        for (int fd = 0; fd < 3; fd++) dup2(null, fd);
        syscall(SYS_close_range, 3, ~0u, 4 /* CLOSE_RANGE_CLOEXEC */);
        int copy[LISTED_HANDLES];
        for (size_t i = 0; i < passed; i++) copy[i] = fcntl((int)list->handle[i], F_DUPFD_CLOEXEC, 5);
        for (size_t i = 0; i < passed; i++) {
            if (i < 2) dup2(copy[i], 3 + (int)i);
            if (list->handle[i] > 4) dup2(copy[i], (int)list->handle[i]);
        }
        if (folder && chdir(folder) != 0) _exit(127);
        if (go[0] >= 0 && (close(go[1]) != 0 || read(go[0], &ready, 1) != 1)) _exit(127);
        execve(path, argv, environ);
        _exit(127);
    } else if (pid > 0) {
        setpgid(pid, pid);
        info->pid = info->tid = (uint32_t)pid;
        info->process = new_handle(PROCESS, pid, (int)syscall(SYS_pidfd_open, pid, 0));
        info->thread = new_handle(THREAD, pid, go[1]);
        go[1] = -1;
    } else errno = ERROR_INVALID_PARAMETER;
    int saved = errno;
    if (null >= 0) close(null);
    if (go[0] >= 0) close(go[0]);
    if (go[1] >= 0) close(go[1]);
    free(path); free(folder); free(line); free(arguments); free(argv);
    errno = saved;
    return pid > 0;
}

/* Jobs: each holds the process groups of the processes assigned to it, and so every process
 * that those start. */
HANDLE CreateJobObjectW(void *attributes, const WCHAR *name)
{
    if (name) { errno = ERROR_INVALID_PARAMETER; return NULL; }
    return new_handle(JOB, 0, -1);
}

/* Class 9, the extended limits: the flags are kept (kill-on-job-close among them). */
BOOL SetInformationJobObject(HANDLE handle, int class, const uint8_t *limits, uint32_t size)
{
    struct handle *job = slot(handle, JOB);
    if (!job) return 0;
    if (class != 9 || size < 20) return fail(ERROR_INVALID_PARAMETER);
    memcpy(&job->limits, limits + 16, sizeof job->limits);
    return 1;
}

/* The Job's live processes: those of its groups that are not zombies. */
static uint32_t job_processes(struct handle *job)
{
    uint32_t count = 0;
    DIR *proc = opendir("/proc");
    struct dirent *entry;
    while (job->groups && proc && (entry = readdir(proc))) {
        pid_t pid = atoi(entry->d_name), group;
        unsigned long long start;
        char state;
        if (pid <= 0 || process_stat(pid, &state, &group, &start) != 0 || state == 'Z') continue;
        for (int i = 0; i < job->groups; i++) if (job->group[i] == group) { count++; break; }
    }
    if (proc) closedir(proc);
    return count;
}

/* Class 1, the basic accounting: the processes it holds now, in TotalProcesses and
 * ActiveProcesses; the times and counts besides are left zero. */
struct job_accounting { int64_t times[4]; uint32_t faults, total, active, terminated; };

BOOL QueryInformationJobObject(HANDLE handle, int class, struct job_accounting *data,
    uint32_t size, uint32_t *returned)
{
    struct handle *job = slot(handle, JOB);
    if (!job) return 0;
    if (class != 1 || size < sizeof *data) return fail(ERROR_INVALID_PARAMETER);
    memset(data, 0, sizeof *data);
    data->total = data->active = job_processes(job);
    if (returned) *returned = sizeof *data;
    return 1;
}

/* The process leads its own process group, so the group holds it and all that it starts. */
BOOL AssignProcessToJobObject(HANDLE job_handle, HANDLE process_handle)
{
    pthread_mutex_lock(&table);
    struct handle *job = slot(job_handle, JOB), *process = slot(process_handle, PROCESS);
    BOOL done = job && process && job->groups < JOB_GROUPS;
    if (done) job->group[job->groups++] = getpgid(process->pid);
    else if (job && process) errno = ERROR_INVALID_PARAMETER;
    pthread_mutex_unlock(&table);
    return done;
}

BOOL TerminateJobObject(HANDLE handle, uint32_t code)
{
    struct handle *job = slot(handle, JOB);
    if (!job) return 0;
    terminate_job(job);
    return 1;
}

/* PowrProf: the callback hears of a suspend (4) on SIGUSR1 and of a resume (18) on SIGUSR2. It
 * runs on a thread of this library's, which the signal handler wakes through a pipe, because a
 * signal handler must not run managed code. */
typedef uint32_t (*power_callback)(void *context, uint32_t type, void *setting);
struct power_parameters { power_callback callback; void *context; };
static struct power_parameters recipient;
static int power_pipe[2] = { -1, -1 };

static void on_power_signal(int signal)
{
    int saved = errno;
    char type = signal == SIGUSR1 ? 4 : 18;
    if (write(power_pipe[1], &type, 1) < 0) { }
    errno = saved;
}

static void *power_events(void *unused)
{
    char type;
    ssize_t got;
    while ((got = read(power_pipe[0], &type, 1)) == 1 || (got < 0 && errno == EINTR))
        if (got == 1 && recipient.callback) recipient.callback(recipient.context, type, NULL);
    return NULL;
}

uint32_t PowerRegisterSuspendResumeNotification(uint32_t flags,
    struct power_parameters *parameters, HANDLE *registration)
{
    pthread_t thread;
    if (flags != 2 || !parameters || power_pipe[0] >= 0) return ERROR_INVALID_PARAMETER;
    if (pipe2(power_pipe, O_CLOEXEC) != 0) return (uint32_t)errno;
    recipient = *parameters;
    struct sigaction action = { .sa_handler = on_power_signal, .sa_flags = SA_RESTART };
    sigaction(SIGUSR1, &action, NULL);
    sigaction(SIGUSR2, &action, NULL);
    pthread_create(&thread, NULL, power_events, NULL);
    pthread_detach(thread);
    *registration = &recipient;
    return 0;
}

uint32_t PowerUnregisterSuspendResumeNotification(HANDLE registration)
{
    if (registration != &recipient) return ERROR_INVALID_PARAMETER;
    signal(SIGUSR1, SIG_IGN);
    signal(SIGUSR2, SIG_IGN);
    recipient.callback = NULL;
    /* The thread ends at the pipe's end of file, so that it does not hold the runtime open. */
    close(power_pipe[1]);
    return 0;
}
