/*
 * Stand-in for the Windows account APIs the service calls through netapi32.dll and advapi32.dll
 * (NetLocalGroupEnum, NetLocalGroupGetMembers, NetApiBufferFree, LookupAccountName), which cannot
 * be had here. Built by stubs/build.sh into libnetapi32.so and libadvapi32.so. It answers from
 * this machine's own group and user database (getgrent, getpwent):
 *   - the Unix group named by CREDPRO_ADMIN_GROUP (default "sudo") is BUILTIN\Administrators,
 *     S-1-5-32-544; other groups are S-1-22-2-<gid> and users S-1-22-1-<uid>;
 *   - a group's members are the users listed in it and those whose primary group it is.
 * Strings are UTF-16 as the CharSet.Unicode callers pass and read them (ASCII names only).
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <grp.h>
#include <pwd.h>
#include <unistd.h>

typedef uint16_t wchar16;

enum { SidTypeUser = 1, SidTypeGroup = 2, SidTypeAlias = 4 };

static void to_ascii(const wchar16 *s, char *out, size_t size)
{
    size_t i = 0;
    while (s && s[i] && i + 1 < size) { out[i] = (char)s[i]; i++; }
    out[i] = 0;
}

static size_t put_wide(wchar16 *out, const char *s)
{
    size_t i = 0;
    for (; s[i]; i++) out[i] = (unsigned char)s[i];
    out[i] = 0;
    return i + 1;
}

static const char *admin_group(void)
{
    const char *name = getenv("CREDPRO_ADMIN_GROUP");
    return name && *name ? name : "sudo";
}

/* A binary SID with identifier authority 'authority' and two sub-authorities: 16 bytes. */
static void make_sid(unsigned char *sid, unsigned char authority, uint32_t a, uint32_t b)
{
    memset(sid, 0, 16);
    sid[0] = 1;
    sid[1] = 2;
    sid[7] = authority;
    memcpy(sid + 8, &a, 4);
    memcpy(sid + 12, &b, 4);
}

int NetApiBufferFree(void *buffer)
{
    free(buffer);
    return 0;
}

/* Level 0 only: an array of pointers to the group names, followed by the names. */
int NetLocalGroupEnum(const wchar16 *server, int level, void **buffer, uint32_t prefmax, uint32_t *read, uint32_t *total, void *resume)
{
    struct group *g;
    size_t count = 0, chars = 0, at;
    wchar16 **names, *text;
    (void)server; (void)prefmax; (void)resume;
    if (level != 0) return 124; /* ERROR_INVALID_LEVEL */
    setgrent();
    while ((g = getgrent()) != NULL) { count++; chars += strlen(g->gr_name) + 1; }
    names = malloc(count * sizeof *names + chars * sizeof(wchar16) + 1);
    text = (wchar16 *)(names + count);
    setgrent();
    for (at = 0; at < count && (g = getgrent()) != NULL; at++) { names[at] = text; text += put_wide(text, g->gr_name); }
    endgrent();
    *buffer = names;
    *read = *total = (uint32_t)at;
    return 0;
}

int LookupAccountName(const wchar16 *system, const wchar16 *account, unsigned char *sid, uint32_t *sid_size,
                      wchar16 *domain, uint32_t *domain_size, uint32_t *use)
{
    char name[256], host[256] = "";
    struct group *g;
    struct passwd *p;
    (void)system;
    to_ascii(account, name, sizeof name);
    if (*sid_size < 16) { *sid_size = 16; return 0; }
    if (strcmp(name, admin_group()) == 0 && getgrnam(name)) { make_sid(sid, 5, 32, 544); *use = SidTypeAlias; }
    else if ((g = getgrnam(name)) != NULL) { make_sid(sid, 22, 2, g->gr_gid); *use = SidTypeGroup; }
    else if ((p = getpwnam(name)) != NULL) { make_sid(sid, 22, 1, p->pw_uid); *use = SidTypeUser; }
    else return 0;
    *sid_size = 16;
    gethostname(host, sizeof host - 1);
    if (domain && *domain_size > strlen(host)) *domain_size = (uint32_t)put_wide(domain, host) - 1;
    return 1;
}

struct member_info_2 { unsigned char *sid; uint32_t use; wchar16 *domain_and_name; };

/* Level 2 only: the user members of a group, each with its SID and "HOST\name". */
int NetLocalGroupGetMembers(const wchar16 *server, const wchar16 *group_name, int level, void **buffer, uint32_t prefmax,
                            uint32_t *read, uint32_t *total, void *resume)
{
    char name[256], host[256] = "", line[600];
    struct group *g;
    struct passwd *p;
    size_t count = 0, at = 0, i;
    char **members = NULL;
    struct member_info_2 *info;
    unsigned char *sids;
    wchar16 *text;
    (void)server; (void)prefmax; (void)resume;
    if (level != 2) return 124;
    to_ascii(group_name, name, sizeof name);
    if ((g = getgrnam(name)) == NULL) return 2220; /* NERR_GroupNotFound */
    gid_t gid = g->gr_gid;
    for (i = 0; g->gr_mem[i]; i++) { members = realloc(members, (count + 1) * sizeof *members); members[count++] = strdup(g->gr_mem[i]); }
    setpwent();
    while ((p = getpwent()) != NULL) {
        int listed = 0;
        if (p->pw_gid != gid) continue;
        for (i = 0; i < count; i++) if (strcmp(members[i], p->pw_name) == 0) listed = 1;
        if (!listed) { members = realloc(members, (count + 1) * sizeof *members); members[count++] = strdup(p->pw_name); }
    }
    endpwent();
    gethostname(host, sizeof host - 1);
    info = malloc(count * (sizeof *info + 16 + sizeof line * sizeof(wchar16)) + 1);
    sids = (unsigned char *)(info + count);
    text = (wchar16 *)(sids + count * 16);
    for (i = 0; i < count; i++) {
        if ((p = getpwnam(members[i])) == NULL) { free(members[i]); continue; }
        make_sid(sids + at * 16, 22, 1, p->pw_uid);
        info[at].sid = sids + at * 16;
        info[at].use = SidTypeUser;
        info[at].domain_and_name = text;
        strcpy(line, host); strcat(line, "\\"); strncat(line, members[i], sizeof line - strlen(line) - 1);
        text += put_wide(text, line);
        at++;
        free(members[i]);
    }
    free(members);
    *buffer = info;
    *read = *total = (uint32_t)at;
    return 0;
}
