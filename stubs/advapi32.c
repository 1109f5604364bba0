/* Stand-in for the Windows Credential Manager part of advapi32.dll (CredRead, CredWrite,
 * CredDelete, CredFree), so List Desk runs under Mono on Linux. A plain stub, not the real
 * thing: entries live unencrypted (mode 0600) in $HOME/.local/share/advapi32-stub/credentials.
 * One line per entry: "type persist unixtime target alias user comment blob", where each of the
 * last five is "-" for NULL or "x" followed by the hex of its bytes (strings as UTF-16LE). */
#define _GNU_SOURCE
#include <errno.h>
#include <pwd.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <uchar.h>
#include <unistd.h>

typedef struct { uint32_t lo, hi; } FILETIME_;
typedef struct {
    int Flags, Type;
    char16_t *TargetName, *Comment;
    FILETIME_ LastWritten;
    int CredentialBlobSize;
    void *CredentialBlob;
    int Persist, AttributeCount;
    void *Attributes;
    char16_t *TargetAlias, *UserName;
} CREDENTIAL;
_Static_assert(offsetof(CREDENTIAL, TargetName) == 8 && offsetof(CREDENTIAL, Comment) == 16 &&
               offsetof(CREDENTIAL, LastWritten) == 24 && offsetof(CREDENTIAL, CredentialBlobSize) == 32 &&
               offsetof(CREDENTIAL, CredentialBlob) == 40 && offsetof(CREDENTIAL, Persist) == 48 &&
               offsetof(CREDENTIAL, AttributeCount) == 52 && offsetof(CREDENTIAL, Attributes) == 56 &&
               offsetof(CREDENTIAL, TargetAlias) == 64 && offsetof(CREDENTIAL, UserName) == 72 &&
               sizeof(CREDENTIAL) == 80, "CREDENTIAL layout must match the C# declaration");

enum { F_TARGET, F_ALIAS, F_USER, F_COMMENT, F_BLOB, NF };

static size_t u16len(const char16_t *s) { size_t n = 0; while (s[n]) n++; return n; }

/* "-" for NULL, else "x" + hex of n bytes. Caller frees. */
static char *hexenc(const void *p, size_t n) {
    if (!p) return strdup("-");
    char *out = malloc(2 * n + 2);
    if (!out) return NULL;
    out[0] = 'x';
    for (size_t i = 0; i < n; i++) sprintf(out + 1 + 2 * i, "%02x", ((const unsigned char *)p)[i]);
    out[2 * n + 1] = 0;
    return out;
}
static char *u16enc(const char16_t *s) { return hexenc(s, s ? 2 * u16len(s) : 0); }

static int hexval(char c) {
    return c >= '0' && c <= '9' ? c - '0' : c >= 'a' && c <= 'f' ? c - 'a' + 10
         : c >= 'A' && c <= 'F' ? c - 'A' + 10 : -1;
}
/* Decoded byte count of a field, -1 if malformed; -2 means NULL ("-"). */
static long hexsize(const char *f) {
    if (!strcmp(f, "-")) return -2;
    size_t n = strlen(f);
    if (f[0] != 'x' || n % 2 == 0) return -1;
    for (size_t i = 1; i < n; i++) if (hexval(f[i]) < 0) return -1;
    return (long)(n - 1) / 2;
}
static void hexdec(const char *f, unsigned char *out) {
    for (size_t i = 1; f[i]; i += 2) *out++ = (unsigned char)(hexval(f[i]) * 16 + hexval(f[i + 1]));
}

/* Splits a line (in place) into type, persist, time and the NF fields; 0 if malformed. */
static int parse(char *line, int *type, int *persist, long long *when, char **f) {
    char *save, *t = strtok_r(line, " \n", &save);
    if (!t) return 0;
    *type = atoi(t);
    if (!(t = strtok_r(NULL, " \n", &save))) return 0;
    *persist = atoi(t);
    if (!(t = strtok_r(NULL, " \n", &save))) return 0;
    *when = atoll(t);
    for (int i = 0; i < NF; i++)
        if (!(f[i] = strtok_r(NULL, " \n", &save)) || hexsize(f[i]) == -1) return 0;
    return 1;
}

/* Builds the store path, creating its folders (like mkdir -p) when mk is set. */
static int store_path(char *buf, size_t n, int mk) {
    const char *home = getenv("HOME");
    if (!home || !*home) { struct passwd *pw = getpwuid(getuid()); home = pw ? pw->pw_dir : NULL; }
    if (!home) { errno = ENOENT; return 0; }
    int len = snprintf(buf, n, "%s/.local/share/advapi32-stub/credentials", home);
    if (len < 0 || (size_t)len >= n) { errno = ENAMETOOLONG; return 0; }
    for (char *s = buf + 1; mk && (s = strchr(s, '/')); s++) {
        *s = 0;
        int bad = mkdir(buf, 0700) && errno != EEXIST;
        *s = '/';
        if (bad) return 0;
    }
    return 1;
}

/* Copies every entry except the one matching type+target into a temp file, putting newline (if
 * any) in the matching entry's place or at the end, then renames it over the store. Returns 1 on
 * success and sets *found when an entry matched. */
static int rewrite(int type, const char *target, const char *newline, int *found) {
    char path[4096], tmp[4200], *line = NULL;
    size_t cap = 0;
    if (!store_path(path, sizeof path, 1)) return 0;
    snprintf(tmp, sizeof tmp, "%s.XXXXXX", path);
    int fd = mkstemp(tmp);
    if (fd < 0) return 0;
    FILE *out = fdopen(fd, "w");
    if (!out) { close(fd); unlink(tmp); return 0; }
    fchmod(fd, 0600);
    FILE *in = fopen(path, "r");
    int ok = in || errno == ENOENT, written = 0;
    *found = 0;
    while (ok && in && getline(&line, &cap, in) > 0) {
        char *copy = strdup(line), *f[NF];
        int t, p;
        long long w;
        if (!copy) { ok = 0; break; }
        int match = parse(copy, &t, &p, &w, f) && t == type && !strcmp(f[F_TARGET], target);
        free(copy);
        if (!match) { if (fputs(line, out) < 0) ok = 0; continue; }
        *found = 1;
        if (newline && !written) { if (fputs(newline, out) < 0) ok = 0; written = 1; }
    }
    if (in) { if (ferror(in)) ok = 0; fclose(in); }
    free(line);
    if (ok && newline && !written && fputs(newline, out) < 0) ok = 0;
    if (fflush(out) || fsync(fd)) ok = 0;
    if (fclose(out)) ok = 0;
    int e = errno;
    if (ok && rename(tmp, path) == 0) return 1;
    if (ok) e = errno;
    unlink(tmp);
    errno = e ? e : EIO;
    return 0;
}

int CredWrite(CREDENTIAL *c, int flags) {
    (void)flags;
    if (!c || !c->TargetName || !c->TargetName[0] || c->CredentialBlobSize < 0 ||
        (c->CredentialBlobSize > 0 && !c->CredentialBlob)) { errno = EINVAL; return 0; }
    char *f[NF] = {u16enc(c->TargetName), u16enc(c->TargetAlias), u16enc(c->UserName), u16enc(c->Comment),
                   hexenc(c->CredentialBlob ? c->CredentialBlob : "", (size_t)c->CredentialBlobSize)};
    char *line = NULL;
    int ok = 0, found;
    if (f[0] && f[1] && f[2] && f[3] && f[4] &&
        asprintf(&line, "%d %d %lld %s %s %s %s %s\n", c->Type, c->Persist, (long long)time(NULL),
                 f[0], f[1], f[2], f[3], f[4]) >= 0)
        ok = rewrite(c->Type, f[F_TARGET], line, &found);
    else errno = ENOMEM;
    int e = errno;
    if (line) { memset(line, 0, strlen(line)); free(line); }
    for (int i = 0; i < NF; i++) { if (f[i]) memset(f[i], 0, strlen(f[i])); free(f[i]); }
    errno = e;
    return ok;
}

int CredDelete(const char16_t *target, int type, int flags) {
    (void)flags;
    if (!target) { errno = EINVAL; return 0; }
    char *t = u16enc(target);
    int found = 0, ok = t && rewrite(type, t, NULL, &found);
    free(t);
    if (ok && !found) errno = ENOENT;
    return ok && found;
}

int CredRead(const char16_t *target, int type, int flags, CREDENTIAL **out) {
    (void)flags;
    if (!target || !out) { errno = EINVAL; return 0; }
    *out = NULL;
    errno = 0;
    char path[4096], *want = u16enc(target), *line = NULL;
    size_t cap = 0;
    FILE *in = want && store_path(path, sizeof path, 0) ? fopen(path, "r") : NULL;
    while (in && getline(&line, &cap, in) > 0) {
        char *f[NF];
        int t, p;
        long long w;
        if (!parse(line, &t, &p, &w, f) || t != type || strcmp(f[F_TARGET], want)) continue;
        size_t size = sizeof(CREDENTIAL);
        for (int i = 0; i < NF; i++) { long n = hexsize(f[i]); if (n >= 0) size += (size_t)n + (i == F_BLOB ? 0 : 2); }
        unsigned char *block = calloc(1, size), *p8 = block + sizeof(CREDENTIAL);
        if (!block) { errno = ENOMEM; break; }
        CREDENTIAL *c = (CREDENTIAL *)block;
        void *dst[NF];
        for (int i = 0; i < NF; i++) {
            long n = hexsize(f[i]);
            dst[i] = NULL;
            if (n < 0) continue;
            dst[i] = p8;
            hexdec(f[i], p8);
            p8 += n + (i == F_BLOB ? 0 : 2); /* calloc left the UTF-16 terminator zero */
        }
        c->Type = t;
        c->Persist = p;
        c->TargetName = dst[F_TARGET];
        c->TargetAlias = dst[F_ALIAS];
        c->UserName = dst[F_USER];
        c->Comment = dst[F_COMMENT];
        c->CredentialBlobSize = (int)hexsize(f[F_BLOB]);
        c->CredentialBlob = c->CredentialBlobSize > 0 ? dst[F_BLOB] : NULL;
        uint64_t ft = ((uint64_t)w + 11644473600ULL) * 10000000ULL; /* FILETIME: 100 ns since 1601 */
        c->LastWritten.lo = (uint32_t)ft;
        c->LastWritten.hi = (uint32_t)(ft >> 32);
        *out = c;
        break;
    }
    if (in) fclose(in);
    if (line) { memset(line, 0, cap); free(line); }
    free(want);
    if (!*out && errno != ENOMEM) errno = ENOENT;
    return *out != NULL;
}

void CredFree(void *p) {
    if (!p) return;
    CREDENTIAL *c = p;
    if (c->CredentialBlob) memset(c->CredentialBlob, 0, (size_t)c->CredentialBlobSize);
    free(p);
}
