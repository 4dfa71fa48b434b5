/*
 * Stand-in for the Windows API (user32, shell32, wtsapi32, kernel32, advapi32, userenv,
 * wintrust) under Mono on Linux: exactly the entry points that the desktop code P/Invokes,
 * mapped to this library by the <dllentry> lines of mono.config. Each one answers as Windows
 * would on a PC where it cannot do the thing, unless Linux gives the same fact cheaply
 * (known folders under $HOME, memory from /proc/meminfo) or can do the work (a console
 * session while $DISPLAY is set, where the service's own token starts a process for real).
 * errno is what Mono hands back as the last Win32 error.
 *
 * Build (from the repository root): gcc -shared -fPIC -O2 -o stubs/winapi/libwinapi.so stubs/winapi/winapi.c
 */
#define _GNU_SOURCE
#include <errno.h>
#include <pthread.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <sys/syscall.h>
#include <sys/wait.h>
#include <time.h>
#include <unistd.h>

typedef int32_t BOOL;
typedef uint32_t DWORD;
typedef uint16_t WCHAR;
typedef void *HANDLE;
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_PRIVILEGE_NOT_HELD 1314
#define ERROR_NO_SUCH_LOGON_SESSION 1312
#define WAIT_TIMEOUT 0x102
#define CONSOLE_SESSION 1
#define TRUST_E_NOSIGNATURE ((int32_t)0x800B0100)

static BOOL fail(int error) { errno = error; return 0; }

/* UTF-8 to a malloc'd UTF-16 string, as Mono marshals LPWStr (and frees it with free). */
static WCHAR *utf16(const char *s)
{
    size_t n = strlen(s), i = 0, o = 0;
    WCHAR *w = malloc((n + 1) * sizeof(WCHAR));
    if (!w) return NULL;
    while (i < n) {
        unsigned char c = (unsigned char)s[i];
        uint32_t cp;
        int len = c < 0x80 ? 1 : c < 0xE0 ? 2 : c < 0xF0 ? 3 : 4;
        cp = len == 1 ? c : len == 2 ? c & 0x1F : len == 3 ? c & 0x0F : c & 0x07;
        for (int k = 1; k < len && i + k < n; k++) cp = (cp << 6) | ((unsigned char)s[i + k] & 0x3F);
        i += len;
        if (cp >= 0x10000) { cp -= 0x10000; w[o++] = 0xD800 | (cp >> 10); w[o++] = 0xDC00 | (cp & 0x3FF); }
        else w[o++] = (WCHAR)cp;
    }
    w[o] = 0;
    return w;
}

/* ---- user32 ---- */

/* No window to flash: returns "was not active". */
BOOL FlashWindowEx(void *info) { (void)info; return 0; }

/* There is one desktop, "Default", and it always takes the input. */
static int default_desktop;

HANDLE OpenInputDesktop(DWORD flags, BOOL inherit, DWORD access)
{
    (void)flags; (void)inherit; (void)access;
    return &default_desktop;
}

HANDLE OpenDesktopW(const WCHAR *name, DWORD flags, BOOL inherit, DWORD access)
{
    static const char def[] = "default";
    (void)flags; (void)inherit; (void)access;
    for (int i = 0; ; i++) {
        WCHAR c = name ? name[i] : 0;
        if (c >= 'A' && c <= 'Z') c += 'a' - 'A';
        if (c != (unsigned char)def[i]) { errno = ERROR_FILE_NOT_FOUND; return NULL; }
        if (c == 0) return &default_desktop;
    }
}

BOOL SetThreadDesktop(HANDLE desktop) { return desktop == &default_desktop ? 1 : fail(ERROR_INVALID_HANDLE); }

BOOL CloseDesktop(HANDLE desktop) { return desktop == &default_desktop ? 1 : fail(ERROR_INVALID_HANDLE); }

BOOL GetUserObjectInformationW(HANDLE obj, int index, void *info, DWORD length, DWORD *needed)
{
    static const WCHAR name[] = { 'D', 'e', 'f', 'a', 'u', 'l', 't', 0 };
    if (obj != &default_desktop) return fail(ERROR_INVALID_HANDLE);
    if (index != 2 /* UOI_NAME */) return fail(ERROR_INVALID_PARAMETER);
    if (needed) *needed = sizeof name;
    if (!info || length < sizeof name) return fail(ERROR_INSUFFICIENT_BUFFER);
    memcpy(info, name, sizeof name);
    return 1;
}

/* Nothing here takes injected input: none of the events goes in, as when Windows blocks them. */
DWORD SendInput(DWORD count, void *inputs, int size)
{
    (void)count; (void)inputs; (void)size;
    return fail(ERROR_ACCESS_DENIED);
}

/* ---- shell32 ---- */

/* The user's Desktop, Documents and Downloads under $HOME. A Windows profile always has
 * them, and $HOME stands for that profile: a missing one is made. Mono ignores PreserveSig = false
 * on a DllImport: it passes no out parameter and takes the returned pointer as the string
 * (and frees it), so this returns the path, or NULL (a null string) where Windows fails. */
WCHAR *SHGetKnownFolderPath(const GUID *id, DWORD flags, HANDLE token)
{
    static const struct { GUID id; const char *folder; } known[] = {
        { { 0xB4BFCC3A, 0xDB2C, 0x424C, { 0xB0, 0x29, 0x7F, 0xE9, 0x9A, 0x87, 0xC6, 0x41 } }, "Desktop" },
        { { 0xFDD39AD0, 0x238F, 0x46AF, { 0xAD, 0xB4, 0x6C, 0x85, 0x48, 0x03, 0x69, 0xC7 } }, "Documents" },
        { { 0x374DE290, 0x123F, 0x4565, { 0x91, 0x64, 0x39, 0xC4, 0x92, 0x5E, 0x46, 0x7B } }, "Downloads" },
    };
    const char *home = getenv("HOME");
    char full[4096];
    struct stat st;
    (void)flags; (void)token;
    for (size_t i = 0; i < sizeof known / sizeof known[0]; i++) {
        if (memcmp(id, &known[i].id, sizeof(GUID)) != 0) continue;
        if (!home || snprintf(full, sizeof full, "%s/%s", home, known[i].folder) >= (int)sizeof full
            || (mkdir(full, 0755) != 0 && errno != EEXIST) || stat(full, &st) != 0 || !S_ISDIR(st.st_mode))
            return NULL;
        return utf16(full);
    }
    return NULL;
}

/* ---- Handles this library hands out: tokens, and the processes it starts with their threads ---- */

enum kind { TOKEN = 1, PROCESS, THREAD };
typedef struct { enum kind kind; DWORD session; pid_t pid; int exited; } OBJECT;

static OBJECT *objects[256];
static pthread_mutex_t objects_lock = PTHREAD_MUTEX_INITIALIZER;

static HANDLE new_object(enum kind kind, DWORD session, pid_t pid)
{
    OBJECT *o = calloc(1, sizeof *o);
    if (!o) return NULL;
    *o = (OBJECT){ kind, session, pid, 0 };
    pthread_mutex_lock(&objects_lock);
    for (size_t i = 0; i < sizeof objects / sizeof objects[0]; i++)
        if (!objects[i]) { objects[i] = o; pthread_mutex_unlock(&objects_lock); return o; }
    pthread_mutex_unlock(&objects_lock);
    free(o);
    return NULL;
}

/* The object behind a handle of this library, or NULL; with take, the handle is closed too. */
static OBJECT *object(HANDLE h, enum kind kind, int take)
{
    OBJECT *found = NULL;
    pthread_mutex_lock(&objects_lock);
    for (size_t i = 0; i < sizeof objects / sizeof objects[0]; i++)
        if (h && objects[i] == h && (!kind || objects[i]->kind == kind)) {
            found = objects[i];
            if (take) objects[i] = NULL;
        }
    pthread_mutex_unlock(&objects_lock);
    return found;
}

/* ---- wtsapi32: no user session this process could reach ---- */

/* Only session 0, the services' one, with nobody connected. */
typedef struct { DWORD SessionId; char *WinStationName; int State; } WTS_SESSION_INFOA;

BOOL WTSQueryUserToken(DWORD session, HANDLE *token)
{
    (void)session;
    *token = NULL;
    return fail(ERROR_PRIVILEGE_NOT_HELD);
}

BOOL WTSEnumerateSessionsA(HANDLE server, DWORD reserved, DWORD version, WTS_SESSION_INFOA **sessions, DWORD *count)
{
    static char services[] = "Services";
    static WTS_SESSION_INFOA only = { 0, services, 4 /* WTSDisconnected */ };
    (void)server; (void)reserved; (void)version;
    *sessions = &only;
    *count = 1;
    return 1;
}

void WTSFreeMemory(void *memory) { (void)memory; }

/* ---- kernel32 ---- */

/* With a display there is a console session (nobody is logged on to it, see WTSQueryUserToken);
 * without one, no session is attached to the console. */
DWORD WTSGetActiveConsoleSessionId(void) { return getenv("DISPLAY") ? CONSOLE_SESSION : 0xFFFFFFFF; }

/* Only the handles this library handed out are valid. */
BOOL CloseHandle(HANDLE h)
{
    OBJECT *o = object(h, 0, 1);
    if (!o) return fail(ERROR_INVALID_HANDLE);
    free(o);
    return 1;
}

/* Has the process ended? Reaps it the first time. */
static int exited(OBJECT *p)
{
    int status;
    if (!p->exited) {
        pid_t r = waitpid(p->pid, &status, WNOHANG);
        p->exited = r == p->pid || (r < 0 && errno == ECHILD);
    }
    return p->exited;
}

/* A process started here: WAIT_OBJECT_0 once it has ended, WAIT_TIMEOUT after ms. */
DWORD WaitForSingleObject(HANDLE h, DWORD ms)
{
    OBJECT *p = object(h, PROCESS, 0);
    struct timespec step = { 0, 10 * 1000 * 1000 };
    if (!p) { errno = ERROR_INVALID_HANDLE; return 0xFFFFFFFF; /* WAIT_FAILED */ }
    for (DWORD waited = 0; !exited(p); waited += 10) {
        if (ms != 0xFFFFFFFF /* INFINITE */ && waited >= ms) return WAIT_TIMEOUT;
        nanosleep(&step, NULL);
    }
    return 0;
}

BOOL TerminateProcess(HANDLE h, DWORD code)
{
    OBJECT *p = object(h, PROCESS, 0);
    (void)code;
    if (!p) return fail(ERROR_INVALID_HANDLE);
    if (!exited(p)) kill(p->pid, SIGKILL);
    return 1;
}

/* There are no drive letters: "\\.\C:" is not found. */
HANDLE CreateFileW(const WCHAR *name, DWORD access, DWORD share, void *security, DWORD mode, DWORD attributes, HANDLE model)
{
    (void)name; (void)access; (void)share; (void)security; (void)mode; (void)attributes; (void)model;
    errno = ERROR_FILE_NOT_FOUND;
    return (HANDLE)(intptr_t)-1; /* INVALID_HANDLE_VALUE */
}

BOOL DeviceIoControl(HANDLE device, DWORD code, void *in, DWORD inSize, void *out, DWORD outSize, DWORD *returned, void *overlapped)
{
    (void)device; (void)code; (void)in; (void)inSize; (void)out; (void)outSize; (void)overlapped;
    if (returned) *returned = 0;
    return fail(ERROR_INVALID_HANDLE);
}

typedef struct {
    DWORD dwLength, dwMemoryLoad;
    uint64_t ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile,
        ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
} MEMORYSTATUSEX;

/* A "Key:   123 kB" line of a /proc file, in bytes; 0 when absent. */
static uint64_t proc_kb(const char *file, const char *key)
{
    char line[256];
    unsigned long long kb = 0;
    size_t n = strlen(key);
    FILE *f = fopen(file, "r");
    if (!f) return 0;
    while (fgets(line, sizeof line, f))
        if (strncmp(line, key, n) == 0 && line[n] == ':') { sscanf(line + n + 1, "%llu", &kb); break; }
    fclose(f);
    return (uint64_t)kb * 1024;
}

/* Physical memory from /proc/meminfo, the page file as RAM plus swap, the 128 TiB user
 * address space of a 64-bit process. */
BOOL GlobalMemoryStatusEx(MEMORYSTATUSEX *m)
{
    if (!m || m->dwLength != sizeof *m) return fail(ERROR_INVALID_PARAMETER);
    uint64_t total = proc_kb("/proc/meminfo", "MemTotal"), avail = proc_kb("/proc/meminfo", "MemAvailable");
    if (total == 0) return fail(ERROR_FILE_NOT_FOUND);
    m->ullTotalPhys = total;
    m->ullAvailPhys = avail;
    m->dwMemoryLoad = (DWORD)((total - avail) * 100 / total);
    m->ullTotalPageFile = total + proc_kb("/proc/meminfo", "SwapTotal");
    m->ullAvailPageFile = avail + proc_kb("/proc/meminfo", "SwapFree");
    m->ullTotalVirtual = 0x7FFFFFFE0000ULL;
    m->ullAvailVirtual = m->ullTotalVirtual - proc_kb("/proc/self/status", "VmSize");
    m->ullAvailExtendedVirtual = 0;
    return 1;
}

/* ---- advapi32, userenv: this process's own token, moved into the console session ---- */

/* This process's token: it runs in session 0, the services' one. */
BOOL OpenProcessToken(HANDLE process, DWORD access, HANDLE *token)
{
    (void)process; (void)access;
    return (*token = new_object(TOKEN, 0, 0)) ? 1 : fail(ERROR_INVALID_PARAMETER);
}

BOOL DuplicateTokenEx(HANDLE existing, DWORD access, void *attributes, int level, int type, HANDLE *token)
{
    OBJECT *t = object(existing, TOKEN, 0);
    (void)access; (void)attributes; (void)level; (void)type;
    *token = NULL;
    if (!t) return fail(ERROR_INVALID_HANDLE);
    return (*token = new_object(TOKEN, t->session, 0)) ? 1 : fail(ERROR_INVALID_PARAMETER);
}

/* Only TokenSessionId (12) is set here. */
BOOL SetTokenInformation(HANDLE token, int information, void *value, DWORD length)
{
    OBJECT *t = object(token, TOKEN, 0);
    if (!t) return fail(ERROR_INVALID_HANDLE);
    if (information != 12 || length != sizeof(DWORD)) return fail(ERROR_INVALID_PARAMETER);
    t->session = *(DWORD *)value;
    return 1;
}

/* UTF-16 to a malloc'd UTF-8 string. */
static char *utf8(const WCHAR *w)
{
    size_t n = 0, o = 0;
    while (w[n]) n++;
    char *s = malloc(n * 3 + 1);
    if (!s) return NULL;
    for (size_t i = 0; i < n; i++) {
        uint32_t cp = w[i];
        if (cp >= 0xD800 && cp < 0xDC00 && i + 1 < n) cp = 0x10000 + ((cp - 0xD800) << 10) + (w[++i] - 0xDC00);
        if (cp < 0x80) s[o++] = (char)cp;
        else if (cp < 0x800) { s[o++] = 0xC0 | (cp >> 6); s[o++] = 0x80 | (cp & 0x3F); }
        else if (cp < 0x10000) { s[o++] = 0xE0 | (cp >> 12); s[o++] = 0x80 | ((cp >> 6) & 0x3F); s[o++] = 0x80 | (cp & 0x3F); }
        else { s[o++] = 0xF0 | (cp >> 18); s[o++] = 0x80 | ((cp >> 12) & 0x3F); s[o++] = 0x80 | ((cp >> 6) & 0x3F); s[o++] = 0x80 | (cp & 0x3F); }
    }
    s[o] = 0;
    return s;
}

/* A Windows command line split into arguments in place: spaces apart from "quoted" parts,
 * \" a quote inside one. */
static int split(char *line, char **argv, int max)
{
    int argc = 0;
    char *in = line, *out = line;
    while (*in && argc < max) {
        while (*in == ' ' || *in == '\t') in++;
        if (!*in) break;
        argv[argc++] = out;
        for (int quoted = 0; *in && (quoted || (*in != ' ' && *in != '\t')); in++) {
            if (*in == '\\' && in[1] == '"') *out++ = *++in;
            else if (*in == '"') quoted = !quoted;
            else *out++ = *in;
        }
        if (*in) in++;
        *out++ = 0;
    }
    argv[argc] = NULL;
    return argc;
}

typedef struct { HANDLE hProcess, hThread; DWORD dwProcessId, dwThreadId; } PROCESS_INFORMATION;

/* Starts the command line for real in the console session, with this process's environment
 * (an environment block is never made here: CreateEnvironmentBlock fails) and none of its
 * handles: a .exe through mono, anything else as it is. */
BOOL CreateProcessAsUserW(HANDLE token, const WCHAR *application, WCHAR *commandLine, void *processAttributes,
    void *threadAttributes, BOOL inheritHandles, DWORD flags, void *environment, const WCHAR *currentDirectory,
    void *startup, PROCESS_INFORMATION *info)
{
    OBJECT *t = object(token, TOKEN, 0);
    char *line, *dir, *argv[66];
    int argc;
    (void)processAttributes; (void)threadAttributes; (void)inheritHandles; (void)flags; (void)startup;
    if (!t) return fail(ERROR_INVALID_HANDLE);
    if (t->session != WTSGetActiveConsoleSessionId()) return fail(ERROR_NO_SUCH_LOGON_SESSION);
    if (environment || !commandLine) return fail(ERROR_INVALID_PARAMETER);
    line = utf8(commandLine);
    dir = currentDirectory ? utf8(currentDirectory) : NULL;
    argv[0] = "mono";
    argc = line ? split(line, argv + 1, 64) : 0;
    if (argc == 0) { free(line); free(dir); return fail(ERROR_INVALID_PARAMETER); }
    if (application) argv[1] = utf8(application);
    size_t n = strlen(argv[1]);
    char **run = n > 4 && strcasecmp(argv[1] + n - 4, ".exe") == 0 ? argv : argv + 1;

    pid_t pid = fork();
    if (pid == 0) {
        sigset_t none;
        sigemptyset(&none);
        sigprocmask(SIG_SETMASK, &none, NULL);
        syscall(SYS_close_range, 3, ~0U, 0);
        if (!dir || chdir(dir) == 0) execvp(run[0], run);
        _exit(127);
    }
    int error = errno;
    if (application) free(argv[1]);
    free(line);
    free(dir);
    if (pid < 0) return fail(error);
    info->hProcess = new_object(PROCESS, t->session, pid);
    info->hThread = new_object(THREAD, t->session, pid);
    info->dwProcessId = info->dwThreadId = (DWORD)pid;
    return 1;
}

BOOL CreateEnvironmentBlock(void **environment, HANDLE token, BOOL inherit)
{
    (void)token; (void)inherit;
    *environment = NULL;
    return fail(ERROR_INVALID_HANDLE);
}

BOOL DestroyEnvironmentBlock(void *environment) { (void)environment; return fail(ERROR_INVALID_PARAMETER); }

/* ---- wintrust ---- */

/* No signature is ever trusted. */
int32_t WinVerifyTrust(HANDLE hwnd, const GUID *action, void *data)
{
    (void)hwnd; (void)action; (void)data;
    return TRUST_E_NOSIGNATURE;
}
