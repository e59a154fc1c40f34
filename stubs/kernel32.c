/* Stand-in for the eight kernel32 functions that WhisperArcConsole calls, done on POSIX,
   where a handle is a file descriptor or a process id. Built as kernel32.so. */
#include <errno.h>
#include <fcntl.h>
#include <iconv.h>
#include <signal.h>
#include <spawn.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/wait.h>
#include <uchar.h>
#include <unistd.h>

typedef intptr_t H;
typedef struct { int cb; void *reserved, *desktop, *title; int x, y, width, height, xChars, yChars,
    fillAttribute, flags; short showWindow, reserved2; void *reserved3; H stdInput, stdOutput, stdError; } StartupInfo;
typedef struct { H process, thread; int processId, threadId; } ProcessInformation;
extern char **environ;
static int exitCode = 259, terminateCode = -1;

H GetStdHandle(int id) { return -10 - id; }

int SetHandleInformation(H h, int mask, int flags) {
    int d = fcntl(h, F_GETFD);
    if (mask & 1) d = flags & 1 ? d & ~FD_CLOEXEC : d | FD_CLOEXEC;
    return fcntl(h, F_SETFD, d) == 0;
}

int GetConsoleMode(H h, int *mode) { *mode = 0; return isatty(h); }
int SetConsoleMode(H h, int mode) { return isatty(h); }

static char *utf8(const char16_t *s) {
    size_t n = 0;
    while (s[n]) n++;
    size_t in = 2 * n, out = 4 * n + 1;
    char *o = calloc(out, 1), *p = o, *i = (char *)s;
    iconv_t cd = iconv_open("UTF-8", "UTF-16LE");
    iconv(cd, &i, &in, &p, &out);
    iconv_close(cd);
    return o;
}

static int blank(char c) { return c == ' ' || c == '\t'; }

/* Splits a command line by the Windows C runtime's rules. */
static char **split(const char *s) {
    char **argv = calloc(strlen(s) + 2, sizeof *argv), *o = malloc(strlen(s) + 1);
    for (int n = 0;; *o++ = 0) {
        while (blank(*s)) s++;
        if (!*s) return argv;
        argv[n++] = o;
        for (int quoted = 0; *s && (quoted || !blank(*s));) {
            size_t b = 0;
            while (*s == '\\') s++, b++;
            if (*s == '"') {
                for (size_t k = b / 2; k; k--) *o++ = '\\';
                if (b % 2) *o++ = '"'; else quoted = !quoted;
                s++;
            } else {
                while (b) b--, *o++ = '\\';
                if (*s && (quoted || !blank(*s))) *o++ = *s++;
            }
        }
    }
}

int CreateProcessW(const char16_t *application, const char16_t *commandLine, void *processAttributes,
        void *threadAttributes, int inheritHandles, int flags, void *environment, const char16_t *directory,
        StartupInfo *startup, ProcessInformation *info) {
    char *path = utf8(application), *line = utf8(commandLine);
    posix_spawn_file_actions_t actions;
    posix_spawn_file_actions_init(&actions);
    if (startup->flags & 0x100) {
        posix_spawn_file_actions_adddup2(&actions, startup->stdInput, 0);
        posix_spawn_file_actions_adddup2(&actions, startup->stdOutput, 1);
        posix_spawn_file_actions_adddup2(&actions, startup->stdError, 2);
    }
    pid_t pid;
    int error = posix_spawn(&pid, path, &actions, NULL, split(line), environ);
    posix_spawn_file_actions_destroy(&actions);
    free(path);
    free(line);
    if (error) { errno = error; return 0; }
    info->process = info->processId = pid;
    return 1;
}

int WaitForSingleObject(H process, int milliseconds) {
    int status;
    if (waitpid(process, &status, 0) < 0) return -1;
    exitCode = WIFEXITED(status) ? WEXITSTATUS(status)
        : terminateCode >= 0 ? terminateCode : 128 + WTERMSIG(status);
    return 0;
}

int GetExitCodeProcess(H process, int *code) { *code = exitCode; return 1; }

int TerminateProcess(H process, int code) { terminateCode = code; return kill(process, SIGKILL) == 0; }
