/*
 * Stand-in for libisacs.so, the session stack's control library that the agent P/Invokes
 * (002 Isac/isacs_projected.cs, StackControl.cs, StackControlCallback.cs). It is not the product's
 * stack: it keeps the sessions the agent prepares, answers the Isac* calls from that table, and
 * calls the agent's registered callbacks when told, through its control socket
 * (/var/xdl/.isacs-control, one text line per connection; "ControllerStandIn isac ..." sends them),
 * that a client connects or that a session event happens.
 *
 * ABI: cdecl, strings are UTF-8 char*, C# bool/Boolean is a 4-byte int, enums are int. Every
 * function leaves errno at 0 on success (the agent treats a nonzero last error as failure). Memory
 * handed to the agent is malloc'd (Marshal.FreeHGlobal / CoTaskMemFree call free()).
 * The struct layouts and the C# declarations they expect are given beside each struct.
 */
#define _GNU_SOURCE
#include <arpa/inet.h>
#include <ctype.h>
#include <errno.h>
#include <ifaddrs.h>
#include <netdb.h>
#include <netinet/in.h>
#include <pthread.h>
#include <pwd.h>
#include <resolv.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/stat.h>
#include <sys/un.h>
#include <time.h>
#include <unistd.h>
#include <libpq-fe.h>

#define EXPORT __attribute__((visibility("default")))

/* CTX_STATUS: only CTXSTATUS_SUCCESS (0) is tested by the agent by name besides WINSTA_NO_SERVER. */
enum { CTXSTATUS_SUCCESS = 0, CTXSTATUS_UNSUCCESSFUL = 1, CTXSTATUS_NOT_FOUND = 2,
       CTXSTATUS_INVALID_PARAMETER = 3, CTXSTATUS_WINSTA_NO_SERVER = 4 };

#define KEY_LEN 37          /* "xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx" + NUL: the agent's 37-byte stride */
#define HASH_MAX 64         /* [MarshalAs(ByValArray, SizeConst = 64)] byte[] */
#define MAX_KEYS 16         /* ISAC_CONNECTION_DETAILS2.SessionKeys: [ByValArray, SizeConst = 16 * 37] */
#define MAX_SESSIONS 256

/* ProtocolIPPortDetails (declared in isacs_projected.cs) */
typedef struct { uint32_t IcaRdpPort, CgpPort, SslPort, Html5Port; char IpAddress[255]; int32_t IpAddressType; } ProtocolIPPortDetails;
/* ProtocolUdpPortDetails (declared in isacs_projected.cs) */
typedef struct { uint32_t UdpIcaPort, UdpCgpPort, UdpDtlsPort, UdpHtml5Port; int32_t HdxOverUdp; } ProtocolUdpPortDetails;
/* RendezvousDetails (declared in isacs_projected.cs) */
typedef struct { uint32_t Status; } RendezvousDetails;

/* ISAC_STACK_CAPS { uint supported_protocols; string stack_version; uint stack_capabilities; uint stack_max_cred_sec_alg; } */
typedef struct { uint32_t supported_protocols; char *stack_version; uint32_t stack_capabilities; uint32_t stack_max_cred_sec_alg; } ISAC_STACK_CAPS;
/* ISAC_USER_INFO { int UID; string SID; uint ticket_cache_env_size; IntPtr TicketCacheEnv; } */
typedef struct { int32_t UID; char *SID; uint32_t ticket_cache_env_size; char *TicketCacheEnv; } ISAC_USER_INFO;
/* ISAC_SESSION_IDLE_TIME { [ByValTStr, SizeConst = 37] string session_key; ulong last_input_time; }: 48 bytes */
typedef struct { char session_key[KEY_LEN]; uint64_t last_input_time; } ISAC_SESSION_IDLE_TIME;
_Static_assert(sizeof(ISAC_SESSION_IDLE_TIME) == 48, "the agent walks these records with a 48-byte stride");

/* ISAC_CONNECTION_DETAILS2 { byte[64] LaunchRefHash; uint LaunchRefHashLength; byte[64] TicketHash; uint TicketHashLength;
 *   byte[16*37] SessionKeys; uint SessionKeyCount; string ClientAddress, ClientName, BrowserName, UserSid;
 *   IP_ADDRESS_TYPE ClientAddressType; PROTOCOL_TYPE Protocol; uint ClientHardwareID; uint RdsCalId; string TransactionID; } */
typedef struct {
    uint8_t LaunchRefHash[HASH_MAX]; uint32_t LaunchRefHashLength;
    uint8_t TicketHash[HASH_MAX]; uint32_t TicketHashLength;
    char SessionKeys[MAX_KEYS * KEY_LEN]; uint32_t SessionKeyCount;
    char *ClientAddress, *ClientName, *BrowserName, *UserSid;
    int32_t ClientAddressType, Protocol; uint32_t ClientHardwareID, RdsCalId;
    char *TransactionID;
} ISAC_CONNECTION_DETAILS2;
/* VALIDATION_RESULT3 { int EncryptedPasswordLen; IntPtr EncryptedPassword; string SessionKey, UserName, Domain,
 *   LicenseMessageTitle, LicenseMessage, BrokeredUserSid; bool IsReconnect; int CredSecAlgorithm; int EncryptionLevel;
 *   int ValidateResult; int ConnectionMode; bool IsSessionToLinger; string CredentialsType; } (the order ValidateConnection4 fills it) */
typedef struct {
    int32_t EncryptedPasswordLen; void *EncryptedPassword;
    char *SessionKey, *UserName, *Domain, *LicenseMessageTitle, *LicenseMessage, *BrokeredUserSid;
    int32_t IsReconnect, CredSecAlgorithm, EncryptionLevel, ValidateResult, ConnectionMode, IsSessionToLinger;
    char *CredentialsType;
} VALIDATION_RESULT3;
/* ISAC_IS_PUBLISHED_APP { string BrowserName; } */
typedef struct { char *BrowserName; } ISAC_IS_PUBLISHED_APP;
/* ISAC_APP_LAUNCH_REF_INFO { byte[64] LaunchRefHash; uint LaunchRefHashLength; byte[64] TicketHash; uint TicketHashLength; string BrowserName; } */
typedef struct { uint8_t LaunchRefHash[HASH_MAX]; uint32_t LaunchRefHashLength; uint8_t TicketHash[HASH_MAX]; uint32_t TicketHashLength; char *BrowserName; } ISAC_APP_LAUNCH_REF_INFO;
/* APP_LAUNCH_INFO2 { long Encryption; int ConfiguredFTAsSize; int ConfiguredFTAsCount; IntPtr ConfiguredFTAs;
 *   int AllowedUsersSize; int AllowedUsersCount; IntPtr AllowedUsers; string DisplayName, CommandLineExecutable,
 *   CommandLineArguments, WorkingDirectory, CpuPriorityLevel; int AudioRequired; int WaitForPrinterCreation; }
 * A string array (MarshalStringArray) is Count NUL-terminated strings packed in a block of Size bytes. */
typedef struct {
    int64_t Encryption;
    int32_t ConfiguredFTAsSize, ConfiguredFTAsCount; char *ConfiguredFTAs;
    int32_t AllowedUsersSize, AllowedUsersCount; char *AllowedUsers;
    char *DisplayName, *CommandLineExecutable, *CommandLineArguments, *WorkingDirectory, *CpuPriorityLevel;
    int32_t AudioRequired, WaitForPrinterCreation;
} APP_LAUNCH_INFO2;

typedef VALIDATION_RESULT3 (*validate_connection4_callback)(ISAC_CONNECTION_DETAILS2);
typedef VALIDATION_RESULT3 (*validate_connection3_callback)(ISAC_CONNECTION_DETAILS2);
typedef void (*service_shutdown_callback)(void);
typedef int (*is_published_app_callback)(ISAC_IS_PUBLISHED_APP);
typedef int (*is_published_app2_callback)(ISAC_APP_LAUNCH_REF_INFO);
typedef void (*notify_session_event_callback)(const char *, int, int, int);
typedef void (*notify_connect_event_callback)(int);
typedef void (*notify_app_event_callback)(const char *, int, const char *);
typedef void (*notify_listener_state_change_callback)(int, int);
typedef APP_LAUNCH_INFO2 (*get_app_launch_info2_callback)(const char *);
typedef void *get_app_launch_info_callback;   /* registered, not called: GetAppLaunchInfo2 supersedes it */

static validate_connection4_callback cb_validate4;
static validate_connection3_callback cb_validate3;
static service_shutdown_callback cb_shutdown;
static is_published_app_callback cb_published;
static is_published_app2_callback cb_published2;
static notify_session_event_callback cb_session_event;
static notify_connect_event_callback cb_connect_event;
static notify_app_event_callback cb_app_event;
static notify_listener_state_change_callback cb_listener;
static get_app_launch_info_callback cb_launch_info;
static get_app_launch_info2_callback cb_launch_info2;

enum { S_PREPARED, S_CONNECTED, S_DISCONNECTED };
static const char *state_names[] = { "prepared", "connected", "disconnected" };
typedef struct {
    int used, state, protocol; char key[KEY_LEN]; char client_ip[64]; time_t expires; uint64_t last_input;
    char user[128], domain[128], sid[192], client_name[128], client_version[64];
    char apps[1024]; int apps_len;   /* the running apps, one NUL-terminated name an instance */
} session_t;
static session_t sessions[MAX_SESSIONS];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static uint32_t stack_features, hash_crypt_method;

static const char *log_path(void) { const char *p = getenv("ISACS_LOG"); return p ? p : "/var/xdl/stand-in/isacs.log"; }

static void logf_(const char *fmt, ...)
{
    FILE *f = fopen(log_path(), "a");
    if (f) {
        time_t t = time(NULL); char ts[32]; strftime(ts, sizeof ts, "%Y-%m-%dT%H:%M:%SZ", gmtime(&t));
        va_list ap; va_start(ap, fmt); fprintf(f, "%s ", ts); vfprintf(f, fmt, ap); fputc('\n', f); va_end(ap);
        fclose(f);
    }
}

static int done(int status) { errno = 0; return status; }

/* Finds a session, dropping prepared ones whose timeout has passed. Call with lock held. */
static session_t *find(const char *key)
{
    time_t now = time(NULL);
    for (int i = 0; i < MAX_SESSIONS; i++) {
        session_t *s = &sessions[i];
        if (s->used && s->state == S_PREPARED && s->expires && now > s->expires) { logf_("expired %s", s->key); s->used = 0; }
        if (s->used && key && strcasecmp(s->key, key) == 0) return s;
    }
    return NULL;
}

static session_t *add(const char *key)
{
    session_t *s = find(key);
    for (int i = 0; !s && i < MAX_SESSIONS; i++)
        if (!sessions[i].used) { s = &sessions[i]; memset(s, 0, sizeof *s); s->used = 1; snprintf(s->key, KEY_LEN, "%s", key); }
    return s;
}

/* Session events reach the agent later and from the stack's side, as they would from a real stack. */
typedef struct { char key[KEY_LEN]; int event, reason; } pending_event;
static void *event_thread(void *arg)
{
    pending_event *e = arg;
    usleep(100 * 1000);
    if (cb_session_event) cb_session_event(e->key, e->event, e->reason, 0);
    free(e);
    return NULL;
}
static void post_event(const char *key, int event, int reason)
{
    pending_event *e = calloc(1, sizeof *e); pthread_t t;
    snprintf(e->key, KEY_LEN, "%s", key); e->event = event; e->reason = reason;
    if (pthread_create(&t, NULL, event_thread, e) == 0) pthread_detach(t); else free(e);
}

/* The session host's records in the agent's registry store (PostgreSQL obrotro-confdb, tables "Key"/"Value" as
 * 014 Pal/Registry/PgSql.cs and schema.sql keep them, with the credentials PgSql reads from /etc/xdl/ctx-jproxy.conf),
 * which 002 SessionIdKeyConversion reads both ways: Software\Obrotro\Ica\Session\CtxSessions value "{KEY}" (braced,
 * upper case) = the session number (DWORD), and Software\Obrotro\Ica\Session\<number>\Connection value CtxSessionKey
 * = the key (SZ). Beside it the session values the agent's SessionParametersAccessors reads (QueryAllSessions, QueryUsers,
 * notifications): from the session s, UserName, DomainName, UserSid, ClientName and ClientVersion (SZ, what the client
 * reported; one not known is not written), and SessionState (DWORD, its Session_State: 1 connected, 2 logged on, 3 disconnected).
 * state 1 writes them all when a session connects, 2 and 3 SessionState alone; 0 (logoff) removes the value and the session's keys.
 * With apps_hex (state -1) it writes AppNames alone, the MULTI_SZ of the session's running apps, as hex. */
#define REG_SESSION "HKLM\\Software\\Obrotro\\Ica\\Session\\"
static void registry_session(const char *key, int number, int state, const session_t *s, const char *apps_hex)
{
    char user[256] = "", password[256] = "", line[600], name[KEY_LEN + 2], id[16], session[64], connection[80], state_id[16];
    const char *ctx_sessions = REG_SESSION "CtxSessions\\";
    FILE *f = fopen("/etc/xdl/ctx-jproxy.conf", "r");
    while (f && fgets(line, sizeof line, f)) {
        char *k = line + strspn(line, " \t"), *v = strchr(k, '=');
        if (!v) continue;
        v += 1 + strspn(v + 1, " \t\"");
        size_t len = strcspn(v, "\r\n");
        while (len && strchr(" \t\"", v[len - 1])) len--;
        v[len] = 0;
        if (strncmp(k, "ConfigDbUser", 12) == 0) snprintf(user, sizeof user, "%s", v);
        else if (strncmp(k, "ConfigDbPasswd", 14) == 0) snprintf(password, sizeof password, "%s", v);
    }
    if (f) fclose(f);
    snprintf(name, sizeof name, "{%s}", key);
    for (char *c = name; *c; c++) *c = toupper((unsigned char)*c);
    snprintf(id, sizeof id, "%d", number);
    snprintf(state_id, sizeof state_id, "%d", state);
    snprintf(session, sizeof session, REG_SESSION "%d\\", number);
    snprintf(connection, sizeof connection, REG_SESSION "%d\\Connection\\", number);
    const char *put = "INSERT INTO \"Value\" (\"Name\", \"ValueDWORD\", \"ValueSZ\", \"KeyID\") SELECT $2::text, $3::integer, $4::text, \"ID\" "
                      "FROM \"Key\" WHERE LOWER(\"Path\") = LOWER($1) ON CONFLICT (\"KeyID\", LOWER(\"Name\")) "
                      "DO UPDATE SET \"ValueDWORD\" = EXCLUDED.\"ValueDWORD\", \"ValueSZ\" = EXCLUDED.\"ValueSZ\"";
    const char *put_apps = "INSERT INTO \"Value\" (\"Name\", \"ValueMultiSZ\", \"KeyID\") SELECT $2::text, decode($3, 'hex'), \"ID\" "
                           "FROM \"Key\" WHERE LOWER(\"Path\") = LOWER($1) ON CONFLICT (\"KeyID\", LOWER(\"Name\")) "
                           "DO UPDATE SET \"ValueMultiSZ\" = EXCLUDED.\"ValueMultiSZ\"";
    struct { const char *sql; int n; const char *params[4]; } steps[4][9] = {
        { { "DELETE FROM \"Value\" WHERE LOWER(\"Name\") = LOWER($2) AND \"KeyID\" IN (SELECT \"ID\" FROM \"Key\" WHERE LOWER(\"Path\") = LOWER($1))", 2, { ctx_sessions, name } },
          { "DELETE FROM \"Value\" WHERE \"KeyID\" IN (SELECT \"ID\" FROM \"Key\" WHERE starts_with(LOWER(\"Path\"), LOWER($1)))", 1, { session } },
          { "DELETE FROM \"Key\" WHERE starts_with(LOWER(\"Path\"), LOWER($1))", 1, { session } } },
        { { "INSERT INTO \"Key\" (\"Path\") VALUES ($1), ($2), ($3) ON CONFLICT DO NOTHING", 3, { ctx_sessions, session, connection } },
          { put, 4, { ctx_sessions, name, id, NULL } },
          { put, 4, { connection, "CtxSessionKey", NULL, key } },
          { put, 4, { connection, "UserName", NULL, s ? s->user : NULL } },
          { put, 4, { connection, "DomainName", NULL, s ? s->domain : NULL } },
          { put, 4, { connection, "UserSid", NULL, s ? s->sid : NULL } },
          { put, 4, { connection, "ClientName", NULL, s ? s->client_name : NULL } },
          { put, 4, { connection, "ClientVersion", NULL, s ? s->client_version : NULL } },
          { put, 4, { connection, "SessionState", state_id, NULL } } },
        { { put, 4, { connection, "SessionState", state_id, NULL } } },
        { { put_apps, 3, { connection, "AppNames", apps_hex } } } };
    int step = state < 0 ? 3 : state < 2 ? state : 2;
    const char *words[] = { "host", "port", "dbname", "user", "password", NULL };
    const char *values[] = { "localhost", "5432", "obrotro-confdb", user, password, NULL };
    PGconn *db = PQconnectdbParams(words, values, 0);
    int ok = PQstatus(db) == CONNECTION_OK;
    for (int i = 0; ok && i < 9 && steps[step][i].sql; i++) {
        if (steps[step][i].sql == put && !steps[step][i].params[2] && !(steps[step][i].params[3] && *steps[step][i].params[3])) continue;   /* not known */
        PGresult *r = PQexecParams(db, steps[step][i].sql, steps[step][i].n, NULL, steps[step][i].params, NULL, NULL, 0);
        ok = PQresultStatus(r) == PGRES_COMMAND_OK;
        PQclear(r);
    }
    logf_("registry session %d %s %s state=%d%s%s", number, name, state < 0 ? "apps recorded" : state ? "recorded" : "removed", state, ok ? "" : ": failed: ", ok ? "" : PQerrorMessage(db));
    PQfinish(db);
}

/* The first non-loopback IPv4 address of this machine, else 127.0.0.1. */
static void local_address(char *out, size_t len)
{
    struct ifaddrs *list, *i;
    snprintf(out, len, "127.0.0.1");
    if (getifaddrs(&list) != 0) return;
    for (i = list; i; i = i->ifa_next)
        if (i->ifa_addr && i->ifa_addr->sa_family == AF_INET && !(i->ifa_flags & 0x8 /* IFF_LOOPBACK */)) {
            inet_ntop(AF_INET, &((struct sockaddr_in *)i->ifa_addr)->sin_addr, out, len);
            break;
        }
    freeifaddrs(list);
}

EXPORT int CtxLogInit(void) { logf_("CtxLogInit"); return done(0); }
EXPORT int IsacResetThreadNetworkResolverConf(void) { int r = res_init(); errno = 0; return r; }

EXPORT int IsacSetStackFeatures(void *ws, uint32_t features, uint32_t hash)
{
    stack_features = features; hash_crypt_method = hash;
    logf_("SetStackFeatures features=0x%x hash=%u", features, hash);
    return done(CTXSTATUS_SUCCESS);
}

EXPORT int IsacQueryStackCapabilities(void *ws, ISAC_STACK_CAPS *caps)
{
    caps->supported_protocols = (1u << 1) | (1u << 2);     /* ICA and RDP (PROTOCOL_TYPE values) */
    caps->stack_version = strdup("7.0.0.0-standin");
    caps->stack_capabilities = 1 | 2 | 4 | 8;              /* multi-brokered, anonymous, prelaunch, linger */
    caps->stack_max_cred_sec_alg = hash_crypt_method ? hash_crypt_method : 1;
    return done(CTXSTATUS_SUCCESS);
}

static int prepare(int protocol, const char *key, int reconnect, uint32_t timeout, const char *client_ip,
                   const char *txn, int *error_code, ProtocolIPPortDetails *ep, ProtocolUdpPortDetails *udp, uint32_t *rendezvous)
{
    if (!key || strlen(key) != KEY_LEN - 1) { *error_code = CTXSTATUS_INVALID_PARAMETER; return done(CTXSTATUS_INVALID_PARAMETER); }
    pthread_mutex_lock(&lock);
    session_t *s = add(key);
    if (s && (!reconnect || s->state == S_PREPARED)) s->state = S_PREPARED;
    if (s) {
        s->protocol = protocol; s->expires = timeout ? time(NULL) + timeout : 0;
        snprintf(s->client_ip, sizeof s->client_ip, "%s", client_ip ? client_ip : "");
    }
    pthread_mutex_unlock(&lock);
    if (!s) { *error_code = CTXSTATUS_UNSUCCESSFUL; return done(CTXSTATUS_UNSUCCESSFUL); }
    memset(ep, 0, sizeof *ep);
    ep->IcaRdpPort = protocol == 2 ? 3389 : 1494; ep->CgpPort = 2598; ep->SslPort = 443; ep->Html5Port = 8008;
    local_address(ep->IpAddress, sizeof ep->IpAddress);
    ep->IpAddressType = 0;
    if (udp) { udp->UdpIcaPort = 1494; udp->UdpCgpPort = 2598; udp->UdpDtlsPort = 443; udp->UdpHtml5Port = 443;
               udp->HdxOverUdp = getenv("ISACS_HDX_OVER_UDP") ? atoi(getenv("ISACS_HDX_OVER_UDP")) : 0; }
    if (rendezvous) *rendezvous = getenv("ISACS_RENDEZVOUS") ? 2 : 1;
    logf_("PrepareForConnection key=%s protocol=%d reconnect=%d timeout=%u client=%s txn=%s",
          key, protocol, reconnect, timeout, client_ip ? client_ip : "", txn ? txn : "");
    *error_code = 0;
    return done(CTXSTATUS_SUCCESS);
}

EXPORT int IsacPrepareForConnection(void *ws, int protocol, const char *key, int reconnect, uint32_t timeout, const char *ip, int type,
                                    int *error_code, ProtocolIPPortDetails *ep)
{ return prepare(protocol, key, reconnect, timeout, ip, NULL, error_code, ep, NULL, NULL); }
EXPORT int IsacPrepareForConnection2(void *ws, int protocol, const char *key, int reconnect, uint32_t timeout, const char *ip, int type,
                                     int *error_code, ProtocolIPPortDetails *ep, ProtocolUdpPortDetails *udp)
{ return prepare(protocol, key, reconnect, timeout, ip, NULL, error_code, ep, udp, NULL); }
EXPORT int IsacPrepareForConnection3(void *ws, int protocol, const char *key, int reconnect, uint32_t timeout, const char *ip, int type,
                                     int *error_code, ProtocolIPPortDetails *ep, ProtocolUdpPortDetails *udp, uint32_t *rendezvous)
{ return prepare(protocol, key, reconnect, timeout, ip, NULL, error_code, ep, udp, rendezvous); }
EXPORT int IsacPrepareForConnection4(void *ws, int protocol, const char *key, int reconnect, uint32_t timeout, const char *ip, int type,
                                     const char *txn, int *error_code, ProtocolIPPortDetails *ep, ProtocolUdpPortDetails *udp, uint32_t *rendezvous)
{ return prepare(protocol, key, reconnect, timeout, ip, txn, error_code, ep, udp, rendezvous); }

EXPORT int IsacCancelPrepareForConnection(void *ws, const char *key)
{
    pthread_mutex_lock(&lock);
    session_t *s = find(key);
    int ok = s && s->state == S_PREPARED;
    if (ok) s->used = 0;
    pthread_mutex_unlock(&lock);
    logf_("CancelPrepareForConnection key=%s %s", key, ok ? "cancelled" : "not prepared");
    return done(ok ? CTXSTATUS_SUCCESS : CTXSTATUS_NOT_FOUND);
}

EXPORT int IsacDisconnectSessionKey(void *ws, const char *key)
{
    pthread_mutex_lock(&lock);
    session_t *s = find(key);
    int ok = s && s->state == S_CONNECTED, number = s ? (int)(s - sessions) + 1 : 0;
    if (ok) s->state = S_DISCONNECTED;
    pthread_mutex_unlock(&lock);
    logf_("DisconnectSessionKey key=%s %s", key, ok ? "disconnected" : "not connected");
    if (ok) registry_session(key, number, 3, NULL, NULL);
    if (ok) post_event(key, 3 /* DISCONNECT */, 0);
    return done(ok ? CTXSTATUS_SUCCESS : CTXSTATUS_NOT_FOUND);
}

EXPORT int IsacLogoffSessionKey(void *ws, const char *key)
{
    pthread_mutex_lock(&lock);
    session_t *s = find(key);
    int ok = s && s->state != S_PREPARED, number = s ? (int)(s - sessions) + 1 : 0;
    if (ok) s->used = 0;
    pthread_mutex_unlock(&lock);
    logf_("LogoffSessionKey key=%s %s", key, ok ? "logged off" : "no session");
    if (ok) registry_session(key, number, 0, NULL, NULL);
    if (ok) post_event(key, 11 /* TERMINATE */, 1 /* LOGOFF */);
    return done(ok ? CTXSTATUS_SUCCESS : CTXSTATUS_NOT_FOUND);
}

EXPORT int IsacRestartVda(void *ws) { logf_("RestartVda"); return done(CTXSTATUS_SUCCESS); }

/* Sessions that have reached the desktop (connected or disconnected), in 37-byte records. */
EXPORT int IsacEnumerateSessions(void *ws, uint32_t *count, char **keys)
{
    pthread_mutex_lock(&lock);
    find(NULL);
    *count = 0;
    *keys = malloc(MAX_SESSIONS * KEY_LEN);
    for (int i = 0; i < MAX_SESSIONS; i++)
        if (sessions[i].used && sessions[i].state != S_PREPARED)
            memcpy(*keys + KEY_LEN * (*count)++, sessions[i].key, KEY_LEN);
    pthread_mutex_unlock(&lock);
    return done(CTXSTATUS_SUCCESS);
}

EXPORT int IsacEnumerateSessionsIdleTime(void *ws, uint32_t *count, ISAC_SESSION_IDLE_TIME **idle)
{
    pthread_mutex_lock(&lock);
    find(NULL);
    *count = 0;
    *idle = calloc(MAX_SESSIONS, sizeof(ISAC_SESSION_IDLE_TIME));
    for (int i = 0; i < MAX_SESSIONS; i++)
        if (sessions[i].used && sessions[i].state != S_PREPARED) {
            memcpy((*idle)[*count].session_key, sessions[i].key, KEY_LEN);
            (*idle)[(*count)++].last_input_time = sessions[i].last_input;
        }
    pthread_mutex_unlock(&lock);
    return done(CTXSTATUS_SUCCESS);
}

EXPORT int IsacGetUserInfo(void *ws, const char *key, ISAC_USER_INFO *info)
{
    char user[128] = "", sid[192] = "";
    pthread_mutex_lock(&lock);
    session_t *s = find(key);
    if (s) { snprintf(user, sizeof user, "%s", s->user); snprintf(sid, sizeof sid, "%s", s->sid); }
    pthread_mutex_unlock(&lock);
    if (!s || !user[0]) return done(CTXSTATUS_NOT_FOUND);
    struct passwd *pw = getpwnam(user);
    info->UID = pw ? (int32_t)pw->pw_uid : -1;
    info->SID = strdup(sid);
    info->ticket_cache_env_size = 0; info->TicketCacheEnv = NULL;
    char cache[64]; struct stat st;
    snprintf(cache, sizeof cache, "/tmp/krb5cc_%d", info->UID);
    if (pw && stat(cache, &st) == 0) {
        if (asprintf(&info->TicketCacheEnv, "KRB5CCNAME=FILE:%s", cache) > 0) info->ticket_cache_env_size = strlen(info->TicketCacheEnv) + 1;
    }
    return done(CTXSTATUS_SUCCESS);
}

EXPORT int IsacMsgToSession(void *ws, const char *key, const char *title, const char *message, uint32_t style, uint32_t timeout, int wait, int *popup)
{
    pthread_mutex_lock(&lock);
    session_t *s = find(key);
    int ok = s && s->state == S_CONNECTED;
    pthread_mutex_unlock(&lock);
    logf_("MsgToSession key=%s %s title=\"%s\" message=\"%s\" style=%u timeout=%u", key, ok ? "shown" : "no connected session",
          title ? title : "", message ? message : "", style, timeout);
    if (popup) *popup = wait ? 2 /* TIMEOUT: nobody answers a stand-in */ : 1 /* NONE */;
    return done(ok ? CTXSTATUS_SUCCESS : CTXSTATUS_NOT_FOUND);
}

/* Connects to the rendezvous gateway named in the request (3 s timeout): Status 0 reached, 1 not. */
static int rendezvous(const char *fqdn, unsigned short port, const char *txn, int *error_code, RendezvousDetails *details)
{
    struct addrinfo hints = { 0 }, *res = NULL; char service[8]; int ok = 0;
    hints.ai_socktype = SOCK_STREAM; snprintf(service, sizeof service, "%u", port);
    if (fqdn && getaddrinfo(fqdn, service, &hints, &res) == 0) {
        int fd = socket(res->ai_family, SOCK_STREAM, 0);
        struct timeval tv = { 3, 0 };
        setsockopt(fd, SOL_SOCKET, SO_SNDTIMEO, &tv, sizeof tv);
        ok = fd >= 0 && connect(fd, res->ai_addr, res->ai_addrlen) == 0;
        if (fd >= 0) close(fd);
        freeaddrinfo(res);
    }
    details->Status = ok ? 0 : 1;
    *error_code = 0;
    logf_("RendezvousRequest %s:%u txn=%s %s", fqdn ? fqdn : "", port, txn ? txn : "", ok ? "reached" : "unreachable");
    return done(CTXSTATUS_SUCCESS);
}
EXPORT int IsacRendezvousRequest(void *ws, int protocol, const char *token, const char *fqdn, unsigned short port, int *error_code, RendezvousDetails *d)
{ return rendezvous(fqdn, port, NULL, error_code, d); }
EXPORT int IsacRendezvousRequest2(void *ws, int protocol, const char *token, const char *fqdn, unsigned short port, const char *txn, int version, int *error_code, RendezvousDetails *d)
{ return rendezvous(fqdn, port, txn, error_code, d); }

EXPORT void IsacAgentServerSetValidateConnection3Callback(validate_connection3_callback fn) { cb_validate3 = fn; }
EXPORT void IsacAgentServerSetValidateConnection4Callback(validate_connection4_callback fn) { cb_validate4 = fn; }
EXPORT void IsacAgentServerSetServiceShutdownCallback(service_shutdown_callback fn) { cb_shutdown = fn; }
EXPORT void IsacAgentServerSetIsPublishedAppCallback(is_published_app_callback fn) { cb_published = fn; }
EXPORT void IsacAgentServerSetIsPublishedApp2Callback(is_published_app2_callback fn) { cb_published2 = fn; }
EXPORT void IsacAgentServerSetNotifySessionEventCallback(notify_session_event_callback fn) { cb_session_event = fn; }
EXPORT void IsacAgentServerSetNotifyConnectEventCallback(notify_connect_event_callback fn) { cb_connect_event = fn; }
EXPORT void IsacAgentServerSetNotifyAppEventCallback(notify_app_event_callback fn) { cb_app_event = fn; }
EXPORT void IsacAgentServerSetNotifyListenerStateChangeCallback(notify_listener_state_change_callback fn) { cb_listener = fn; }
EXPORT void IsacAgentServerSetGetAppLaunchInfoCallback(get_app_launch_info_callback fn) { cb_launch_info = fn; }
EXPORT void IsacAgentServerSetGetAppLaunchInfo2Callback(get_app_launch_info2_callback fn) { cb_launch_info2 = fn; }

/* ------------------------------------------------------------------ control socket */

static const char *control_path(void) { const char *p = getenv("ISACS_CONTROL_SOCKET"); return p ? p : "/var/xdl/.isacs-control"; }

EXPORT int IsacAgentServerCreateServerTap(void)
{
    struct sockaddr_un addr = { .sun_family = AF_UNIX };
    snprintf(addr.sun_path, sizeof addr.sun_path, "%s", control_path());
    unlink(addr.sun_path);
    int fd = socket(AF_UNIX, SOCK_STREAM, 0);
    if (fd < 0 || bind(fd, (struct sockaddr *)&addr, sizeof addr) != 0 || listen(fd, 8) != 0) {
        logf_("CreateServerTap %s failed: %s", addr.sun_path, strerror(errno));
        if (fd >= 0) close(fd);
        errno = 0;
        return -1;
    }
    chmod(addr.sun_path, 0660);
    logf_("CreateServerTap %s", addr.sun_path);
    errno = 0;
    return fd;
}

static const char *session_event_names[] = { "LOGON", "", "CONNECT", "DISCONNECT", "SHADOWCONNECT", "SHADOWDISCONNECT", "",
                                             "PRELOGOFF", "LOGONCOMPLETE", "RECONNECT", "LINGER", "TERMINATE" };
static const char *reason_names[] = { "NONE", "LOGOFF", "CONNECTION_FAILURE", "CONNECTION_TIMEOUT", "MINIMUM_ECRYPTION_LEVEL_NOT_MET",
                                      "HANDSHAKE", "TICKETING", "POLICY", "SWITCHING_TO_REMOTE_DISPLAY", "LOGON", "SHELL" };

static int lookup(const char *word, const char **names, int n)
{
    if (!word) return -1;
    if (isdigit((unsigned char)word[0])) return atoi(word);
    for (int i = 0; i < n; i++) if (names[i][0] && strcasecmp(word, names[i]) == 0) return i;
    return -1;
}

/* "name=value" from the words after the command. */
static const char *arg(char **words, int n, const char *name)
{
    size_t len = strlen(name);
    for (int i = 1; i < n; i++) if (strncmp(words[i], name, len) == 0 && words[i][len] == '=') return words[i] + len + 1;
    return NULL;
}

static uint32_t unhex(const char *hex, uint8_t *out)
{
    uint32_t n = 0;
    while (hex && isxdigit((unsigned char)hex[0]) && isxdigit((unsigned char)hex[1]) && n < HASH_MAX) { sscanf(hex, "%2hhx", &out[n++]); hex += 2; }
    return n;
}

static void pack_strings(const char *block, int size, int count, char *out, size_t len)
{
    out[0] = 0;
    for (int i = 0, off = 0; block && i < count && off < size; i++) {
        size_t used = strlen(out);
        snprintf(out + used, len - used, "%s%.*s", i ? "," : "", size - off, block + off);
        off += strnlen(block + off, size - off) + 1;
    }
}

/* One command line in, one reply out. */
static void command(char *line, FILE *out)
{
    char *words[32]; int n = 0;
    for (char *w = strtok(line, " \t\r\n"); w && n < 32; w = strtok(NULL, " \t\r\n")) words[n++] = w;
    if (n == 0) { fprintf(out, "error: empty command\n"); return; }
    const char *cmd = words[0];

    if (strcmp(cmd, "sessions") == 0) {
        pthread_mutex_lock(&lock);
        find(NULL);
        for (int i = 0; i < MAX_SESSIONS; i++)
            if (sessions[i].used)
                fprintf(out, "%s %s user=%s\\%s client=%s\n", sessions[i].key, state_names[sessions[i].state], sessions[i].domain, sessions[i].user, sessions[i].client_ip);
        pthread_mutex_unlock(&lock);
    } else if (strcmp(cmd, "connect") == 0) {
        /* connect [key=GUID] [ticket=HEX] [launchref=HEX] [client=NAME] [version=V] [addr=IP] [app=NAME] [sid=SID] [protocol=1|2] [hwid=N] */
        if (!cb_validate4) { fprintf(out, "error: the agent has not registered ValidateConnection4\n"); return; }
        ISAC_CONNECTION_DETAILS2 d; memset(&d, 0, sizeof d);
        const char *key = arg(words, n, "key");
        if (key) { snprintf(d.SessionKeys, KEY_LEN, "%s", key); d.SessionKeyCount = 1; }
        d.TicketHashLength = unhex(arg(words, n, "ticket"), d.TicketHash);
        d.LaunchRefHashLength = unhex(arg(words, n, "launchref"), d.LaunchRefHash);
        d.ClientName = (char *)(arg(words, n, "client") ? arg(words, n, "client") : "standin-client");
        d.ClientAddress = (char *)(arg(words, n, "addr") ? arg(words, n, "addr") : "127.0.0.1");
        d.BrowserName = (char *)(arg(words, n, "app") ? arg(words, n, "app") : "");
        d.UserSid = (char *)(arg(words, n, "sid") ? arg(words, n, "sid") : "");
        d.Protocol = arg(words, n, "protocol") ? atoi(arg(words, n, "protocol")) : 1;
        d.ClientHardwareID = arg(words, n, "hwid") ? strtoul(arg(words, n, "hwid"), NULL, 10) : 0;
        d.TransactionID = (char *)(arg(words, n, "txn") ? arg(words, n, "txn") : "");
        if (cb_connect_event) cb_connect_event(d.Protocol);
        VALIDATION_RESULT3 r = cb_validate4(d);
        fprintf(out, "result=%d user=%s domain=%s sessionkey=%s reconnect=%d mode=%d linger=%d credentials=%s\n", r.ValidateResult,
                r.UserName ? r.UserName : "", r.Domain ? r.Domain : "", r.SessionKey ? r.SessionKey : "", r.IsReconnect, r.ConnectionMode,
                r.IsSessionToLinger, r.CredentialsType ? r.CredentialsType : "");
        int number = 0;
        session_t recorded;
        if (r.ValidateResult == 1 /* ALLOW */ && r.SessionKey) {
            pthread_mutex_lock(&lock);
            session_t *s = add(r.SessionKey);
            number = s ? (int)(s - sessions) + 1 : 0;
            if (s) {
                s->state = S_CONNECTED; s->protocol = d.Protocol; s->last_input = (uint64_t)time(NULL);
                snprintf(s->user, sizeof s->user, "%s", r.UserName ? r.UserName : "");
                snprintf(s->domain, sizeof s->domain, "%s", r.Domain ? r.Domain : "");
                snprintf(s->sid, sizeof s->sid, "%s", r.BrokeredUserSid ? r.BrokeredUserSid : d.UserSid);
                snprintf(s->client_ip, sizeof s->client_ip, "%s", d.ClientAddress);
                snprintf(s->client_name, sizeof s->client_name, "%s", d.ClientName);
                snprintf(s->client_version, sizeof s->client_version, "%s", arg(words, n, "version") ? arg(words, n, "version") : "1.0.0.0");
                recorded = *s;
            }
            pthread_mutex_unlock(&lock);
        }
        logf_("connect key=%s result=%d sessionkey=%s", key ? key : "", r.ValidateResult, r.SessionKey ? r.SessionKey : "");
        if (number) registry_session(r.SessionKey, number, 1, &recorded, NULL);
        free(r.EncryptedPassword); free(r.SessionKey); free(r.UserName); free(r.Domain); free(r.LicenseMessageTitle);
        free(r.LicenseMessage); free(r.BrokeredUserSid); free(r.CredentialsType);
    } else if (strcmp(cmd, "event") == 0 && n >= 3) {
        /* event KEY EVENT [REASON] [RDSCALID] */
        int event = lookup(words[2], session_event_names, 12), reason = n > 3 ? lookup(words[3], reason_names, 11) : 0;
        if (event < 0 || reason < 0 || !cb_session_event) { fprintf(out, "error: unknown event/reason or no callback\n"); return; }
        pthread_mutex_lock(&lock);
        session_t *s = find(words[1]);
        if (s && (event == 2 || event == 9 || event == 0)) s->state = S_CONNECTED;
        if (s && event == 3) s->state = S_DISCONNECTED;
        int number = s ? (int)(s - sessions) + 1 : 0, state = event == 11 ? 0 : event == 3 ? 3 : event == 0 || event == 8 || event == 9 ? 2 : -1;
        if (s && event == 11) s->used = 0;
        pthread_mutex_unlock(&lock);
        if (number && state >= 0) registry_session(words[1], number, state, NULL, NULL);
        cb_session_event(words[1], event, reason, n > 4 ? atoi(words[4]) : 0);
        fprintf(out, "ok event=%d reason=%d known=%d\n", event, reason, s != NULL);
    } else if (strcmp(cmd, "app") == 0 && n >= 4 && cb_app_event) {
        /* app KEY launch|kill BROWSERNAME: as a session host, the session's AppNames first (one entry an instance;
         * a kill removes one, the last leaves the list empty), then the agent's callback */
        int launch = strcmp(words[2], "launch") == 0, number = 0;
        size_t len = strlen(words[3]) + 1;
        char hex[2 * sizeof sessions[0].apps + 5] = "";
        pthread_mutex_lock(&lock);
        session_t *s = find(words[1]);
        if (s) {
            number = (int)(s - sessions) + 1;
            if (launch && s->apps_len + len < sizeof s->apps) { memcpy(s->apps + s->apps_len, words[3], len); s->apps_len += len; }
            for (int off = 0; !launch && off < s->apps_len; off += strlen(s->apps + off) + 1)
                if (strcasecmp(s->apps + off, words[3]) == 0) { memmove(s->apps + off, s->apps + off + len, s->apps_len - off - len); s->apps_len -= len; break; }
            for (int i = 0; i < s->apps_len; i++) sprintf(hex + 2 * i, "%02x", (unsigned char)s->apps[i]);
            strcat(hex, s->apps_len ? "00" : "0000");   /* the MULTI_SZ's closing NUL; an empty list is two */
        }
        pthread_mutex_unlock(&lock);
        if (number) registry_session(words[1], number, -1, NULL, hex);
        cb_app_event(words[1], launch ? 0 : 1, words[3]);
        fprintf(out, "ok app=%s event=%s\n", words[3], launch ? "AppLaunch" : "AppKilled");
    } else if (strcmp(cmd, "published") == 0 && n >= 2 && cb_published) {
        ISAC_IS_PUBLISHED_APP p = { words[1] };
        fprintf(out, "initialprogram=%d\n", cb_published(p));
    } else if (strcmp(cmd, "published2") == 0 && n >= 2 && cb_published2) {
        ISAC_APP_LAUNCH_REF_INFO p; memset(&p, 0, sizeof p);
        p.BrowserName = words[1];
        p.TicketHashLength = unhex(arg(words, n, "ticket"), p.TicketHash);
        p.LaunchRefHashLength = unhex(arg(words, n, "launchref"), p.LaunchRefHash);
        fprintf(out, "initialprogram=%d\n", cb_published2(p));
    } else if (strcmp(cmd, "launchinfo") == 0 && n >= 2 && cb_launch_info2) {
        APP_LAUNCH_INFO2 a = cb_launch_info2(words[1]);
        char ftas[1024], users[1024];
        pack_strings(a.ConfiguredFTAs, a.ConfiguredFTAsSize, a.ConfiguredFTAsCount, ftas, sizeof ftas);
        pack_strings(a.AllowedUsers, a.AllowedUsersSize, a.AllowedUsersCount, users, sizeof users);
        fprintf(out, "name=%s exe=%s args=%s dir=%s priority=%s audio=%d encryption=%lld ftas=%s users=%s\n",
                a.DisplayName ? a.DisplayName : "", a.CommandLineExecutable ? a.CommandLineExecutable : "",
                a.CommandLineArguments ? a.CommandLineArguments : "", a.WorkingDirectory ? a.WorkingDirectory : "",
                a.CpuPriorityLevel ? a.CpuPriorityLevel : "", a.AudioRequired, (long long)a.Encryption, ftas, users);
        free(a.DisplayName); free(a.CommandLineExecutable); free(a.CommandLineArguments); free(a.WorkingDirectory); free(a.CpuPriorityLevel);
    } else if (strcmp(cmd, "listener") == 0 && n >= 2 && cb_listener) {
        /* listener 0|1|2 [protocol] */
        cb_listener(atoi(words[1]), n > 2 ? atoi(words[2]) : 1);
        fprintf(out, "ok\n");
    } else if (strcmp(cmd, "shutdown") == 0 && cb_shutdown) {
        cb_shutdown();
        fprintf(out, "ok\n");
    } else {
        fprintf(out, "error: unknown command or no callback registered: %s\n", cmd);
    }
}

EXPORT void IsacAgentThreadAcceptServerTap(int fd)
{
    if (fd < 0) return;
    for (;;) {
        int c = accept(fd, NULL, NULL);
        if (c < 0) { if (errno == EINTR) continue; break; }
        char line[2048]; size_t len = 0; ssize_t r;
        while (len < sizeof line - 1 && (r = read(c, line + len, 1)) == 1 && line[len] != '\n') len++;
        line[len] = 0;
        FILE *out = fdopen(c, "w");
        if (out) { command(line, out); fclose(out); } else close(c);
    }
    logf_("AcceptServerTap ended: %s", strerror(errno));
    errno = 0;
}
