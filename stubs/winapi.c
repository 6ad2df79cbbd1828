/*
 * Stand-in for the Windows host, not a port of it: the session, token and process calls that
 * UrlOpener makes through kernel32.dll, wtsapi32.dll and advapi32.dll, so that it runs under
 * Mono on Linux. src/App.config maps those DLLs here. The console session is the X display
 * that DISPLAY names, its user is the owner of that display's socket, root stands in for
 * LocalSystem, and a process is started with posix_spawnp. A failure sets errno to the Win32
 * error code, which Mono hands to Marshal.GetLastWin32Error.
 */
#include <errno.h>
#include <iconv.h>
#include <spawn.h>
#include <stdint.h>
#include <stdlib.h>
#include <stdio.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

typedef int BOOL;
typedef uint16_t WCHAR;

typedef struct {
    void *hProcess;
    void *hThread;
    uint32_t dwProcessId;
    uint32_t dwThreadId;
} PROCESS_INFORMATION;

extern char **environ;

uint32_t WTSGetActiveConsoleSessionId(void)
{
    const char *display = getenv("DISPLAY");
    return display != NULL && display[0] != '\0' ? 1 : 0xFFFFFFFF;
}

BOOL WTSQueryUserToken(uint32_t sessionId, void **phToken)
{
    if (geteuid() != 0) {
        errno = 1314; /* ERROR_PRIVILEGE_NOT_HELD */
        return 0;
    }
    *phToken = (void *)((uintptr_t)sessionId + 1);
    return 1;
}

/* TokenUser, the one class asked for: a TOKEN_USER whose SID is S-1-22-1-<uid>, the form for a
   Unix user, of the owner of /tmp/.X11-unix/X<n> for DISPLAY :n. */
BOOL GetTokenInformation(void *TokenHandle, int TokenInformationClass, void *TokenInformation,
                         uint32_t TokenInformationLength, uint32_t *ReturnLength)
{
    const char *display = getenv("DISPLAY");
    char socket_path[64];
    struct stat owner;
    snprintf(socket_path, sizeof socket_path, "/tmp/.X11-unix/X%d",
             display != NULL && display[0] == ':' ? atoi(display + 1) : -1);
    if (stat(socket_path, &owner) != 0) {
        errno = 1008; /* ERROR_NO_TOKEN */
        return 0;
    }
    uint8_t sid[16] = { 1, 2, 0, 0, 0, 0, 0, 22, 1 };
    memcpy(sid + 12, &owner.st_uid, 4);
    *ReturnLength = 2 * sizeof(void *) + sizeof sid;
    if (TokenInformationLength < *ReturnLength) {
        errno = 122; /* ERROR_INSUFFICIENT_BUFFER */
        return 0;
    }
    void **token_user = TokenInformation;
    token_user[0] = token_user + 2;
    token_user[1] = NULL;
    memcpy(token_user + 2, sid, sizeof sid);
    return 1;
}

BOOL CloseHandle(void *hObject)
{
    return 1;
}

static char *to_utf8(const WCHAR *text)
{
    size_t units = 0;
    while (text[units] != 0)
        units++;
    size_t in_left = units * 2, out_left = units * 3 + 1;
    char *in = (char *)text, *utf8 = calloc(out_left, 1), *out = utf8;
    iconv_t cd = iconv_open("UTF-8", "UTF-16LE");
    iconv(cd, &in, &in_left, &out, &out_left);
    iconv_close(cd);
    return utf8;
}

/* Splits a command line by the Windows rules: double quotes group, 2n backslashes before a
   quote give n and the quote opens or closes, 2n+1 give n and a literal quote, and other
   backslashes stay. As a Windows program reads it, its first token is argv[0]. */
static char **split_command_line(const char *line)
{
    size_t length = strlen(line);
    char **argv = calloc(length + 1, sizeof *argv);
    int argc = 0;
    for (;;) {
        while (*line == ' ' || *line == '\t')
            line++;
        if (*line == '\0')
            return argv;
        char *arg = malloc(length + 1), *out = arg;
        int quoted = 0;
        while (*line != '\0' && (quoted || (*line != ' ' && *line != '\t'))) {
            size_t backslashes = strspn(line, "\\");
            line += backslashes;
            if (*line == '"') {
                memset(out, '\\', backslashes / 2);
                out += backslashes / 2;
                if (backslashes % 2)
                    *out++ = '"';
                else
                    quoted = !quoted;
                line++;
            } else {
                memset(out, '\\', backslashes);
                out += backslashes;
                if (backslashes == 0)
                    *out++ = *line++;
            }
        }
        *out = '\0';
        argv[argc++] = arg;
    }
}

BOOL CreateProcessAsUserW(void *hToken, const WCHAR *lpApplicationName, WCHAR *lpCommandLine,
                          void *lpProcessAttributes, void *lpThreadAttributes, BOOL bInheritHandles,
                          uint32_t dwCreationFlags, void *lpEnvironment,
                          const WCHAR *lpCurrentDirectory, void *lpStartupInfo,
                          PROCESS_INFORMATION *lpProcessInformation)
{
    char *application = to_utf8(lpApplicationName);
    char *line = to_utf8(lpCommandLine);
    char **argv = split_command_line(line);
    pid_t pid;
    int result = posix_spawnp(&pid, application, NULL, NULL, argv, environ);
    for (int i = 0; argv[i] != NULL; i++)
        free(argv[i]);
    free(argv);
    free(application);
    free(line);
    if (result != 0) {
        errno = result == ENOENT ? 2 : 5; /* ERROR_FILE_NOT_FOUND, ERROR_ACCESS_DENIED */
        return 0;
    }
    lpProcessInformation->hProcess = (void *)(intptr_t)pid;
    lpProcessInformation->hThread = (void *)(intptr_t)pid;
    lpProcessInformation->dwProcessId = pid;
    lpProcessInformation->dwThreadId = pid;
    return 1;
}
