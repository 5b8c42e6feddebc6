/*
 * Stand-in for libctxuserops.so, the local-account library that the agent P/Invokes
 * (014 Pal/LocalMappedAccount/NativeMethods.cs). It is not the product's library: it creates,
 * groups and removes local users with this machine's shadow tools (useradd, chpasswd, usermod,
 * userdel). Exported under the names NativeMethods.cs declares and, as aliases, under the names
 * LocalMappedAccount.cs calls.
 *
 * ABI: cdecl, strings UTF-8, C# bool/Boolean is a 4-byte int (return and parameter). Result gets
 * the failing tool's exit status (0 on success). errno is 0 on success.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <pwd.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/wait.h>
#include <syslog.h>
#include <unistd.h>

#define EXPORT __attribute__((visibility("default")))
#define ALIAS(name) __attribute__((alias(#name)))

/* Runs argv (PATH search), feeding `input` to its stdin when given; returns the exit status or -1. */
static int run(char *const argv[], const char *input)
{
    int fds[2];
    if (input && pipe(fds) != 0) return -1;
    pid_t pid = fork();
    if (pid < 0) return -1;
    if (pid == 0) {
        if (input) { dup2(fds[0], 0); close(fds[0]); close(fds[1]); }
        execvp(argv[0], argv);
        _exit(127);
    }
    if (input) { close(fds[0]); if (write(fds[1], input, strlen(input)) < 0) {} close(fds[1]); }
    int status;
    while (waitpid(pid, &status, 0) < 0) if (errno != EINTR) return -1;
    int rc = WIFEXITED(status) ? WEXITSTATUS(status) : -1;
    syslog(LOG_INFO, "%s %s -> %d", argv[0], argv[1] ? argv[1] : "", rc);
    return rc;
}

static int finish(int rc, int32_t *result) { if (result) *result = rc; errno = 0; return rc == 0; }

EXPORT int32_t CtxLogInit(void) { openlog("ctxuserops", LOG_PID, LOG_AUTH); errno = 0; return 0; }
EXPORT int32_t GalretiaLogInit(void) ALIAS(CtxLogInit);

/* useradd with the given ids (0 = let useradd choose), home directory (mode 0770) and shell, then the password. */
EXPORT int CTX_AddObrotroLocalUser(const char *user, const char *password, const char *comment, uint32_t uid, uint32_t gid,
                                   const char *home, const char *shell, int32_t *result)
{
    if (!user || !*user) return finish(2, result);
    char uidbuf[16], gidbuf[16];
    char *argv[16]; int n = 0;
    argv[n++] = "useradd";
    if (comment && *comment) { argv[n++] = "-c"; argv[n++] = (char *)comment; }
    if (uid) { snprintf(uidbuf, sizeof uidbuf, "%u", uid); argv[n++] = "-u"; argv[n++] = uidbuf; }
    if (gid) { snprintf(gidbuf, sizeof gidbuf, "%u", gid); argv[n++] = "-g"; argv[n++] = gidbuf; }
    if (home && *home) { argv[n++] = "-d"; argv[n++] = (char *)home; argv[n++] = "-m"; argv[n++] = "-K"; argv[n++] = "UMASK=0007"; }
    else argv[n++] = "-M";
    if (shell && *shell) { argv[n++] = "-s"; argv[n++] = (char *)shell; }
    argv[n++] = (char *)user;
    argv[n] = NULL;
    int rc = run(argv, NULL);
    if (rc == 0 && home && *home) chmod(home, 0770);
    if (rc == 0 && password && *password) {
        char *line = NULL;
        if (asprintf(&line, "%s:%s\n", user, password) < 0) return finish(-1, result);
        char *chpasswd[] = { "chpasswd", NULL };
        rc = run(chpasswd, line);
        free(line);
    }
    return finish(rc, result);
}
EXPORT int GALRETIA_AddObrotroLocalUser(const char *, const char *, const char *, uint32_t, uint32_t, const char *, const char *, int32_t *)
    ALIAS(CTX_AddObrotroLocalUser);

/* Adds the user to the groups listed in /etc/xdl/ctxusergroups (one a line; default "users"), creating missing ones. */
EXPORT int CTX_AddCtxUserToGroups(const char *user, int32_t *result)
{
    if (!user || !*user || !getpwnam(user)) return finish(6 /* useradd's "user does not exist" */, result);
    const char *path = getenv("CTXUSEROPS_GROUPS") ? getenv("CTXUSEROPS_GROUPS") : "/etc/xdl/ctxusergroups";
    FILE *f = fopen(path, "r");
    char group[256] = "users"; int rc = 0, have = f ? fgets(group, sizeof group, f) != NULL : 1;
    while (rc == 0 && have) {
        group[strcspn(group, " \t\r\n#")] = 0;
        if (*group) {
            char *groupadd[] = { "groupadd", "-f", group, NULL };
            char *usermod[] = { "usermod", "-a", "-G", group, (char *)user, NULL };
            rc = run(groupadd, NULL);
            if (rc == 0) rc = run(usermod, NULL);
        }
        have = f && fgets(group, sizeof group, f) != NULL;
    }
    if (f) fclose(f);
    return finish(rc, result);
}
EXPORT int GALRETIA_AddGalretiaUserToGroups(const char *, int32_t *) ALIAS(CTX_AddCtxUserToGroups);

EXPORT int CTX_RemoveLocalUser(const char *user, int delete_home, int32_t *result)
{
    if (!user || !*user) return finish(2, result);
    char *with_home[] = { "userdel", "-r", (char *)user, NULL };
    char *without[] = { "userdel", (char *)user, NULL };
    return finish(run(delete_home ? with_home : without, NULL), result);
}
EXPORT int GALRETIA_RemoveLocalUser(const char *, int, int32_t *) ALIAS(CTX_RemoveLocalUser);
