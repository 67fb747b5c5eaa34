/*
 * Stand-in for Windows' kernel32.dll on Linux (not kernel32 itself): the calls that ShellProcess
 * and ControlServer make, doing the same work with a pseudo-terminal, fork and exec. Built with gcc
 * into libkernel32.dll.so, the file .NET loads for "kernel32.dll" here.
 *
 * Handles: a pipe end is its file descriptor; a console, process, thread or job is a pointer to
 * an object below. Failures leave the Windows error code in errno, where .NET reads the last error.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <poll.h>
#include <pthread.h>
#include <signal.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/ioctl.h>
#include <sys/wait.h>
#include <termios.h>
#include <time.h>
#include <unistd.h>

typedef int BOOL;
typedef uint32_t DWORD;
typedef uint16_t WCHAR;
typedef void *HANDLE;

#define ERROR_INVALID_HANDLE 6
#define ERROR_NOT_ENOUGH_MEMORY 8
#define ERROR_INVALID_PARAMETER 87
#define ERROR_BROKEN_PIPE 109
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NOT_FOUND 1168
#define E_HANDLE ((int)0x80070006)
#define WAIT_TIMEOUT 258
#define WAIT_FAILED 0xFFFFFFFFu
#define STILL_ACTIVE 259
#define KILL_ON_JOB_CLOSE 0x2000
#define PSEUDOCONSOLE_ATTRIBUTE 0x20016
#define EXTENDED_STARTUPINFO_PRESENT 0x80000
#define CREATE_UNICODE_ENVIRONMENT 0x400
#define CREATE_SUSPENDED 0x4
#define INPUT_LIMIT (1 << 20)
#define MAGIC 0x4b333253

enum kind { CONSOLE, PROCESS, THREAD, JOB };

typedef struct { DWORD magic; enum kind kind; } object;

typedef struct {
    object head;
    int master, slave, in, out;
    char path[128];
    volatile int stop;
    pthread_t relay;
} console;

typedef struct {
    object head;
    pid_t pid;
    int exited, status, terminated;
    DWORD code;
    pthread_mutex_t lock;
} process;

typedef struct { object head; int hold; } thread;

typedef struct { object head; DWORD flags; int count; pid_t pids[64]; } job;

typedef struct { short X, Y; } COORD;

typedef struct {
    DWORD cb;
    WCHAR *lpReserved, *lpDesktop, *lpTitle;
    DWORD dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
    uint16_t wShowWindow, cbReserved2;
    uint8_t *lpReserved2;
    HANDLE hStdInput, hStdOutput, hStdError;
} STARTUPINFOW;

typedef struct { STARTUPINFOW StartupInfo; void *lpAttributeList; } STARTUPINFOEXW;

typedef struct { HANDLE hProcess, hThread; DWORD dwProcessId, dwThreadId; } PROCESS_INFORMATION;

typedef struct { console *pseudo_console; } attribute_list;

static BOOL fail(int code) { errno = code; return 0; }

static int is_descriptor(HANDLE handle) { return (uintptr_t)handle < 0x10000; }

static void *as(HANDLE handle, enum kind kind)
{
    object *item = handle;
    if (is_descriptor(handle) || (intptr_t)handle < 0 || item->magic != MAGIC || item->kind != kind) return NULL;
    return item;
}

static void *create(size_t size, enum kind kind)
{
    object *item = calloc(1, size);
    if (item) { item->magic = MAGIC; item->kind = kind; }
    return item;
}

static void destroy(void *item) { ((object *)item)->magic = 0; free(item); }

BOOL CreatePipe(HANDLE *read_end, HANDLE *write_end, void *attributes, DWORD size)
{
    int fds[2];
    if (pipe2(fds, O_CLOEXEC) != 0) return fail(ERROR_NOT_ENOUGH_MEMORY);
    *read_end = (HANDLE)(intptr_t)fds[0];
    *write_end = (HANDLE)(intptr_t)fds[1];
    return 1;
}

static int write_all(int fd, const char *data, ssize_t length)
{
    while (length > 0) {
        ssize_t done = write(fd, data, length);
        if (done < 0 && errno == EINTR) continue;
        if (done <= 0) return -1;
        data += done; length -= done;
    }
    return 0;
}

/* Relays the input pipe to the terminal and the terminal to the output pipe until the console
 * closes; input is taken from the pipe as it comes, so a writer never waits on the shell. */
static void *relay(void *argument)
{
    console *pc = argument;
    char *pending = NULL, chunk[4096];
    size_t length = 0;
    int input_open = 1;
    while (!pc->stop) {
        struct pollfd fds[2] = {
            { pc->master, POLLIN | (length ? POLLOUT : 0), 0 },
            { input_open && length < INPUT_LIMIT ? pc->in : -1, POLLIN, 0 },
        };
        if (poll(fds, 2, 50) <= 0) continue;
        if (fds[1].revents) {
            ssize_t count = read(pc->in, chunk, sizeof chunk);
            if (count > 0) {
                char *grown = realloc(pending, length + count);
                if (grown) { pending = grown; memcpy(pending + length, chunk, count); length += count; }
            } else if (count == 0 || errno != EINTR) {
                input_open = 0;
            }
        }
        if ((fds[0].revents & POLLOUT) && length) {
            ssize_t done = write(pc->master, pending, length);
            if (done > 0) { memmove(pending, pending + done, length - done); length -= done; }
        }
        if (fds[0].revents & POLLIN) {
            ssize_t count = read(pc->master, chunk, sizeof chunk);
            if (count > 0 && write_all(pc->out, chunk, count) != 0) break;
        }
    }
    free(pending);
    close(pc->out);
    pc->out = -1;
    return NULL;
}

int CreatePseudoConsole(COORD size, HANDLE input, HANDLE output, DWORD flags, HANDLE *result)
{
    console *pc = create(sizeof(console), CONSOLE);
    if (!pc) return E_HANDLE;
    struct winsize window = { (unsigned short)size.Y, (unsigned short)size.X, 0, 0 };
    pc->master = posix_openpt(O_RDWR | O_NOCTTY | O_CLOEXEC);
    if (pc->master < 0 || grantpt(pc->master) || unlockpt(pc->master) || ptsname_r(pc->master, pc->path, sizeof pc->path)) {
        if (pc->master >= 0) close(pc->master);
        destroy(pc);
        return E_HANDLE;
    }
    ioctl(pc->master, TIOCSWINSZ, &window);
    fcntl(pc->master, F_SETFL, O_NONBLOCK);
    /* The console keeps its side of the terminal open, as a console outlives its clients. */
    pc->slave = open(pc->path, O_RDWR | O_NOCTTY | O_CLOEXEC);
    pc->in = fcntl((int)(intptr_t)input, F_DUPFD_CLOEXEC, 3);
    pc->out = fcntl((int)(intptr_t)output, F_DUPFD_CLOEXEC, 3);
    pthread_create(&pc->relay, NULL, relay, pc);
    *result = pc;
    return 0;
}

int ResizePseudoConsole(HANDLE handle, COORD size)
{
    console *pc = as(handle, CONSOLE);
    struct winsize window = { (unsigned short)size.Y, (unsigned short)size.X, 0, 0 };
    if (!pc || ioctl(pc->master, TIOCSWINSZ, &window) != 0) return E_HANDLE;
    return 0;
}

void ClosePseudoConsole(HANDLE handle)
{
    console *pc = as(handle, CONSOLE);
    if (!pc) return;
    pc->stop = 1;
    pthread_join(pc->relay, NULL);
    close(pc->master);
    close(pc->slave);
    close(pc->in);
    destroy(pc);
}

BOOL InitializeProcThreadAttributeList(void *list, int count, int flags, size_t *size)
{
    if (!list || *size < sizeof(attribute_list)) { *size = sizeof(attribute_list); return fail(ERROR_INSUFFICIENT_BUFFER); }
    memset(list, 0, sizeof(attribute_list));
    return 1;
}

BOOL UpdateProcThreadAttribute(void *list, DWORD flags, uintptr_t attribute, void *value, size_t size, void *previous, size_t *returned)
{
    if (attribute != PSEUDOCONSOLE_ATTRIBUTE || !as(value, CONSOLE)) return fail(ERROR_INVALID_PARAMETER);
    ((attribute_list *)list)->pseudo_console = value;
    return 1;
}

void DeleteProcThreadAttributeList(void *list) { memset(list, 0, sizeof(attribute_list)); }

HANDLE CreateJobObjectW(void *attributes, const WCHAR *name)
{
    job *item = create(sizeof(job), JOB);
    if (!item) errno = ERROR_NOT_ENOUGH_MEMORY;
    return item;
}

/* Information class 9 is JOBOBJECT_EXTENDED_LIMIT_INFORMATION, whose LimitFlags sit at offset 16. */
BOOL SetInformationJobObject(HANDLE handle, int information_class, void *information, DWORD length)
{
    job *item = as(handle, JOB);
    if (!item) return fail(ERROR_INVALID_HANDLE);
    if (information_class != 9 || length < 20) return fail(ERROR_INVALID_PARAMETER);
    memcpy(&item->flags, (char *)information + 16, sizeof(DWORD));
    return 1;
}

BOOL AssignProcessToJobObject(HANDLE job_handle, HANDLE process_handle)
{
    job *item = as(job_handle, JOB);
    process *child = as(process_handle, PROCESS);
    if (!item || !child) return fail(ERROR_INVALID_HANDLE);
    if (item->count == 64) return fail(ERROR_NOT_ENOUGH_MEMORY);
    item->pids[item->count++] = child->pid;
    return 1;
}

/* UTF-16 to a new UTF-8 string; length -1 reads to the terminating NUL. */
static char *utf8(const WCHAR *text, long length)
{
    if (length < 0) for (length = 0; text[length]; length++) {}
    char *result = malloc(length * 3 + 1), *out = result;
    if (!result) return NULL;
    for (long i = 0; i < length; i++) {
        uint32_t c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < length && text[i + 1] >= 0xDC00 && text[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
        else if (c >= 0xD800 && c < 0xE000)
            c = 0xFFFD;
        if (c < 0x80) *out++ = c;
        else if (c < 0x800) { *out++ = 0xC0 | c >> 6; *out++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *out++ = 0xE0 | c >> 12; *out++ = 0x80 | (c >> 6 & 0x3F); *out++ = 0x80 | (c & 0x3F); }
        else { *out++ = 0xF0 | c >> 18; *out++ = 0x80 | (c >> 12 & 0x3F); *out++ = 0x80 | (c >> 6 & 0x3F); *out++ = 0x80 | (c & 0x3F); }
    }
    *out = 0;
    return result;
}

/* Splits a command line as the Windows argument parser does: the program name ends at its
 * closing quote or at white space; after it, 2n backslashes before a quote give n and a quote
 * that opens or closes, 2n+1 give n and a literal quote, and "" inside quotes is a quote. */
static char **arguments(const char *line)
{
    size_t capacity = strlen(line) + 2, count = 0;
    char **argv = calloc(capacity, sizeof(char *)), *buffer = malloc(strlen(line) + 1);
    const char *p = line;
    if (!argv || !buffer) return NULL;
    while (*p == ' ' || *p == '\t') p++;
    char *out = buffer;
    argv[count++] = out;
    if (*p == '"') { for (p++; *p && *p != '"'; ) *out++ = *p++; if (*p) p++; }
    else while (*p && *p != ' ' && *p != '\t') *out++ = *p++;
    *out++ = 0;
    for (;;) {
        while (*p == ' ' || *p == '\t') p++;
        if (!*p) break;
        argv[count++] = out;
        int quoted = 0;
        while (*p && (quoted || (*p != ' ' && *p != '\t'))) {
            size_t slashes = 0;
            while (*p == '\\') { slashes++; p++; }
            if (*p == '"') {
                for (size_t i = 0; i < slashes / 2; i++) *out++ = '\\';
                if (slashes % 2) *out++ = '"';
                else if (quoted && p[1] == '"') { *out++ = '"'; p++; }
                else quoted = !quoted;
                p++;
            } else {
                for (size_t i = 0; i < slashes; i++) *out++ = '\\';
                if (*p && (quoted || (*p != ' ' && *p != '\t'))) *out++ = *p++;
            }
        }
        *out++ = 0;
    }
    argv[count] = NULL;
    return argv;
}

/* A UTF-16 block of NUL-terminated NAME=value items ending in an empty one. */
static char **environment_block(const WCHAR *block)
{
    size_t count = 0;
    for (const WCHAR *p = block; *p; p++, count++) while (*p) p++;
    char **envp = calloc(count + 1, sizeof(char *));
    if (!envp) return NULL;
    count = 0;
    for (const WCHAR *p = block; *p; p++) {
        const WCHAR *start = p;
        while (*p) p++;
        envp[count++] = utf8(start, p - start);
    }
    return envp;
}

extern char **environ;

/* Starts the program on the pseudo console's terminal in a session of its own. With
 * CREATE_SUSPENDED the child waits before exec until ResumeThread. */
BOOL CreateProcessW(const WCHAR *application, WCHAR *command_line, void *process_attributes, void *thread_attributes,
    BOOL inherit, DWORD flags, void *environment, const WCHAR *directory, STARTUPINFOEXW *startup, PROCESS_INFORMATION *information)
{
    console *pc = (flags & EXTENDED_STARTUPINFO_PRESENT) && startup->lpAttributeList
        ? ((attribute_list *)startup->lpAttributeList)->pseudo_console : NULL;
    if (!pc || !application) return fail(ERROR_INVALID_PARAMETER);
    char *executable = utf8(application, -1), *line = command_line ? utf8(command_line, -1) : strdup(executable);
    char *folder = directory ? utf8(directory, -1) : NULL;
    char **argv = arguments(line);
    char **envp = !environment ? environ : (flags & CREATE_UNICODE_ENVIRONMENT) ? environment_block(environment) : NULL;
    process *child = create(sizeof(process), PROCESS);
    thread *main_thread = create(sizeof(thread), THREAD);
    int hold[2] = { -1, -1 };
    if (!executable || !argv || !envp || !child || !main_thread || pipe2(hold, O_CLOEXEC) != 0) {
        free(child); free(main_thread);
        return fail(ERROR_NOT_ENOUGH_MEMORY);
    }
    pid_t pid = fork();
    if (pid == 0) {
        sigset_t none;
        sigemptyset(&none);
        sigprocmask(SIG_SETMASK, &none, NULL);
        signal(SIGPIPE, SIG_DFL);
        setsid();
        int terminal = open(pc->path, O_RDWR);
        ioctl(terminal, TIOCSCTTY, 0);
        dup2(terminal, 0); dup2(terminal, 1); dup2(terminal, 2);
        if (terminal > 2) close(terminal);
        close(hold[1]);
        char go = 0;
        if (!(flags & CREATE_SUSPENDED)) go = 1;
        else while (read(hold[0], &go, 1) < 0 && errno == EINTR) {}
        if (go != 1 || (folder && *folder && chdir(folder) != 0)) _exit(127);
        execve(executable, argv, envp);
        _exit(127);
    }
    close(hold[0]);
    free(executable); free(line); free(folder); free(argv[0]); free(argv);
    if (environment) { for (char **item = envp; *item; item++) free(*item); free(envp); }
    if (pid < 0) { close(hold[1]); free(child); free(main_thread); return fail(ERROR_NOT_ENOUGH_MEMORY); }
    child->pid = pid;
    pthread_mutex_init(&child->lock, NULL);
    main_thread->hold = (flags & CREATE_SUSPENDED) ? hold[1] : (close(hold[1]), -1);
    information->hProcess = child;
    information->hThread = main_thread;
    information->dwProcessId = information->dwThreadId = (DWORD)pid;
    return 1;
}

DWORD ResumeThread(HANDLE handle)
{
    thread *item = as(handle, THREAD);
    if (!item) { errno = ERROR_INVALID_HANDLE; return 0xFFFFFFFFu; }
    if (item->hold < 0) return 0;
    char go = 1;
    write(item->hold, &go, 1);
    close(item->hold);
    item->hold = -1;
    return 1;
}

static int reap(process *child, int options)
{
    pthread_mutex_lock(&child->lock);
    if (!child->exited && waitpid(child->pid, &child->status, options) == child->pid) child->exited = 1;
    int exited = child->exited;
    pthread_mutex_unlock(&child->lock);
    return exited;
}

DWORD WaitForSingleObject(HANDLE handle, DWORD milliseconds)
{
    process *child = as(handle, PROCESS);
    if (!child) { errno = ERROR_INVALID_HANDLE; return WAIT_FAILED; }
    struct timespec pause = { 0, 10 * 1000000 };
    for (DWORD waited = 0; !reap(child, WNOHANG); waited += 10) {
        if (milliseconds != 0xFFFFFFFFu && waited >= milliseconds) return WAIT_TIMEOUT;
        nanosleep(&pause, NULL);
    }
    return 0;
}

/* The exit status, the code given to TerminateProcess, or 128 and the signal that ended it. */
BOOL GetExitCodeProcess(HANDLE handle, DWORD *code)
{
    process *child = as(handle, PROCESS);
    if (!child) return fail(ERROR_INVALID_HANDLE);
    if (!reap(child, WNOHANG)) *code = STILL_ACTIVE;
    else if (child->terminated) *code = child->code;
    else *code = WIFEXITED(child->status) ? WEXITSTATUS(child->status) : 128 + WTERMSIG(child->status);
    return 1;
}

BOOL TerminateProcess(HANDLE handle, DWORD code)
{
    process *child = as(handle, PROCESS);
    if (!child) return fail(ERROR_INVALID_HANDLE);
    if (reap(child, WNOHANG)) return 1;
    child->terminated = 1;
    child->code = code;
    kill(child->pid, SIGKILL);
    return 1;
}

HANDLE GetCurrentProcess(void) { return (HANDLE)(intptr_t)-1; }

HANDLE GetCurrentThread(void) { return (HANDLE)(intptr_t)-2; }

BOOL DuplicateHandle(HANDLE source_process, HANDLE source, HANDLE target_process, HANDLE *target, DWORD access, BOOL inherit, DWORD options)
{
    if (source == GetCurrentThread()) {
        thread *item = create(sizeof(thread), THREAD);
        if (!item) return fail(ERROR_NOT_ENOUGH_MEMORY);
        item->hold = -1;
        *target = item;
        return 1;
    }
    if (!is_descriptor(source)) return fail(ERROR_INVALID_HANDLE);
    int copy = fcntl((int)(intptr_t)source, F_DUPFD_CLOEXEC, 3);
    if (copy < 0) return fail(ERROR_INVALID_HANDLE);
    *target = (HANDLE)(intptr_t)copy;
    return 1;
}

/* Writes into these pipes are taken up by the console's relay as they come, so no thread is
 * left blocked in one: there is no I/O to cancel. */
BOOL CancelSynchronousIo(HANDLE handle)
{
    if (!as(handle, THREAD)) return fail(ERROR_INVALID_HANDLE);
    return fail(ERROR_NOT_FOUND);
}

/* The bytes waiting in a pipe or socket; false with ERROR_BROKEN_PIPE once the other end is gone
 * and nothing waits. Only a zero-byte peek is served. */
BOOL PeekNamedPipe(HANDLE handle, void *buffer, DWORD size, DWORD *read, DWORD *available, DWORD *left)
{
    int fd = (int)(intptr_t)handle, waiting = 0;
    if (!is_descriptor(handle) || ioctl(fd, FIONREAD, &waiting) != 0) return fail(ERROR_INVALID_HANDLE);
    if (read) *read = 0;
    if (left) *left = 0;
    if (available) *available = waiting;
    if (waiting > 0) return 1;
    struct pollfd probe = { fd, POLLIN | POLLRDHUP, 0 };
    if (poll(&probe, 1, 0) > 0 && (probe.revents & (POLLHUP | POLLRDHUP | POLLERR))) return fail(ERROR_BROKEN_PIPE);
    return 1;
}

static void *reaper(void *argument)
{
    process *child = argument;
    reap(child, 0);
    pthread_mutex_destroy(&child->lock);
    destroy(child);
    return NULL;
}

/* Closing a job with kill-on-close set kills the process group of each of its processes. */
BOOL CloseHandle(HANDLE handle)
{
    if (handle == GetCurrentProcess() || handle == GetCurrentThread()) return 1;
    if (is_descriptor(handle)) return close((int)(intptr_t)handle) == 0 ? 1 : fail(ERROR_INVALID_HANDLE);
    object *item = handle;
    if ((intptr_t)handle < 0 || item->magic != MAGIC) return fail(ERROR_INVALID_HANDLE);
    if (item->kind == JOB) {
        job *group = handle;
        if (group->flags & KILL_ON_JOB_CLOSE)
            for (int i = 0; i < group->count; i++) { kill(-group->pids[i], SIGKILL); kill(group->pids[i], SIGKILL); }
        destroy(group);
    } else if (item->kind == THREAD) {
        if (((thread *)handle)->hold >= 0) close(((thread *)handle)->hold);
        destroy(item);
    } else if (item->kind == PROCESS) {
        process *child = handle;
        pthread_t waiter;
        item->magic = 0;
        if (reap(child, WNOHANG)) { pthread_mutex_destroy(&child->lock); free(child); }
        else if (pthread_create(&waiter, NULL, reaper, child) == 0) pthread_detach(waiter);
    } else {
        return fail(ERROR_INVALID_HANDLE);
    }
    return 1;
}
