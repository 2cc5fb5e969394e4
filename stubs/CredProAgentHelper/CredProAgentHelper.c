/*
 * Stand-in for CredProAgentHelper.dll, the product's native Windows helper, which cannot be had
 * here. Built by stubs/build.sh into libCredProAgentHelper.so beside each program, where Mono finds
 * it for [DllImport("CredProAgentHelper.dll")]. Only the entry points the programs call.
 *
 * A queue record read by GetUACBlockPathAndUser is this stand-in's own layout:
 *   uint32 first number, uint32 second number (little endian), then three UTF-8 strings, each
 *   ending in a NUL byte, in the order of the out parameters.
 * DecodePassword takes an AES-256-CBC password in base64 with its session key and base64 IV; the
 * key is SHA-256 of the caller's credential text followed by the session key. It uses libcrypto.
 * Strings from Unicode callers arrive as UTF-16; BSTR results are allocated the way Mono frees
 * them (a 4-byte byte count before the characters).
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <signal.h>
#include <unistd.h>
#include <sys/wait.h>
#include <openssl/evp.h>
#include <openssl/sha.h>

typedef uint16_t wchar16;

static char *utf8_from_utf16(const wchar16 *s)
{
    size_t n = 0, i, o = 0;
    char *out;
    if (!s) return NULL;
    while (s[n]) n++;
    out = malloc(n * 3 + 1);
    for (i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n) c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) out[o++] = (char)c;
        else if (c < 0x800) { out[o++] = 0xC0 | (c >> 6); out[o++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { out[o++] = 0xE0 | (c >> 12); out[o++] = 0x80 | ((c >> 6) & 0x3F); out[o++] = 0x80 | (c & 0x3F); }
        else { out = realloc(out, n * 3 + 2 + o); out[o++] = 0xF0 | (c >> 18); out[o++] = 0x80 | ((c >> 12) & 0x3F); out[o++] = 0x80 | ((c >> 6) & 0x3F); out[o++] = 0x80 | (c & 0x3F); }
    }
    out[o] = 0;
    return out;
}

/* A BSTR holding the UTF-8 text s (BMP characters only). */
static wchar16 *bstr(const char *s)
{
    size_t n = strlen(s), o = 0, i = 0;
    char *block = malloc(4 + (n + 1) * 2);
    wchar16 *w = (wchar16 *)(block + 4);
    while (i < n) {
        unsigned char c = s[i];
        uint32_t v;
        if (c < 0x80) { v = c; i += 1; }
        else if (c < 0xE0 && i + 1 < n) { v = ((c & 0x1F) << 6) | (s[i + 1] & 0x3F); i += 2; }
        else if (i + 2 < n) { v = ((c & 0x0F) << 12) | ((s[i + 1] & 0x3F) << 6) | (s[i + 2] & 0x3F); i += 3; }
        else { v = '?'; i += 1; }
        w[o++] = (wchar16)v;
    }
    w[o] = 0;
    *(uint32_t *)block = (uint32_t)(o * 2);
    return w;
}

/* Starts binary with arguments (split on spaces, quotes kept together); the user is not switched. */
static int launch(const wchar16 *user, const wchar16 *binary, const wchar16 *arguments, uint32_t *pid, wchar16 **error)
{
    char *bin = utf8_from_utf16(binary), *args = arguments ? utf8_from_utf16(arguments) : strdup("");
    char *argv[64], *p = args, *b = bin;
    int argc = 0;
    pid_t child;
    (void)user;
    *pid = 0;
    *error = bstr("");
    if (!bin || !*bin) { *error = bstr("no binary"); free(bin); free(args); return 1; }
    if (*b == '"') { b++; b[strcspn(b, "\"")] = 0; }
    argv[argc++] = b;
    while (*p && argc < 63) {
        while (*p == ' ') p++;
        if (!*p) break;
        if (*p == '"') { argv[argc++] = ++p; p += strcspn(p, "\""); }
        else { argv[argc++] = p; p += strcspn(p, " "); }
        if (*p) *p++ = 0;
    }
    argv[argc] = NULL;
    child = fork();
    if (child == 0) { execvp(argv[0], argv); _exit(127); }
    free(bin); free(args);
    if (child < 0) { *error = bstr("fork failed"); return 1; }
    *pid = (uint32_t)child;
    return 0;
}

int LaunchProcessUnderUserSession(const wchar16 *user, const wchar16 *binary, const wchar16 *arguments, uint32_t *pid, wchar16 **error)
{
    return launch(user, binary, arguments, pid, error);
}

int LaunchProcessAsUser(const wchar16 *user, const wchar16 *binary, const wchar16 *arguments, uint32_t *pid, wchar16 **error)
{
    return launch(user, binary, arguments, pid, error);
}

int KillProcess(uint32_t process_id, const wchar16 *name)
{
    (void)name;
    if (process_id <= 1 || (pid_t)process_id == getpid() || (pid_t)process_id == getsid(0)) return 1;
    return kill((pid_t)process_id, SIGTERM) == 0 ? 0 : 1;
}

int GetUACBlockPathAndUser(const unsigned char *record, uint32_t length, wchar16 **first, wchar16 **second,
                           uint32_t *number1, uint32_t *number2, wchar16 **third)
{
    const char *s[3];
    uint32_t pos = 8;
    int i;
    if (!record || length < 8) return 1;
    for (i = 0; i < 3; i++) {
        const unsigned char *end = memchr(record + pos, 0, length - pos);
        if (!end) return 2;
        s[i] = (const char *)record + pos;
        pos = (uint32_t)(end - record) + 1;
    }
    memcpy(number1, record, 4);
    memcpy(number2, record + 4, 4);
    *first = bstr(s[0]);
    *second = bstr(s[1]);
    *third = bstr(s[2]);
    return 0;
}

/* Azure AD needs the cloud directory; this machine has none, so no e-mail is found. */
int LookupAzureEmail(const wchar16 *user, wchar16 **email)
{
    (void)user;
    *email = bstr("");
    return 1;
}

/* The workgroup is this host's name; the domain is the DNS domain, empty when it has none. */
int GetWorkgroupAndDomain(wchar16 **workgroup, wchar16 **domain)
{
    char host[256] = "", dom[256] = "";
    gethostname(host, sizeof host - 1);
    if (getdomainname(dom, sizeof dom - 1) != 0 || strcmp(dom, "(none)") == 0) dom[0] = 0;
    *workgroup = bstr(host);
    *domain = bstr(dom);
    return 0;
}

static unsigned char *base64_decode(const char *text, int *length)
{
    size_t n = strlen(text);
    unsigned char *out = malloc(n / 4 * 3 + 3);
    int len = EVP_DecodeBlock(out, (const unsigned char *)text, (int)n);
    if (len < 0) { free(out); return NULL; }
    while (n > 0 && text[n - 1] == '=') { n--; len--; }
    *length = len;
    return out;
}

int DecodePassword(const char *b64_data, const char *session_key, const char *b64_iv, uint64_t size, const char *who, wchar16 **decoded)
{
    unsigned char key[SHA256_DIGEST_LENGTH], *data, *iv, *clear;
    int data_len, iv_len, len1 = 0, len2 = 0, ok;
    char *secret;
    EVP_CIPHER_CTX *ctx;
    (void)size;
    *decoded = bstr("");
    if (!b64_data || !session_key || !b64_iv || !who) return 1;
    secret = malloc(strlen(who) + strlen(session_key) + 1);
    strcpy(secret, who);
    strcat(secret, session_key);
    EVP_Digest(secret, strlen(secret), key, NULL, EVP_sha256(), NULL);
    free(secret);
    data = base64_decode(b64_data, &data_len);
    iv = base64_decode(b64_iv, &iv_len);
    if (!data || !iv || iv_len != 16) { free(data); free(iv); return 2; }
    clear = malloc(data_len + 17);
    ctx = EVP_CIPHER_CTX_new();
    ok = EVP_DecryptInit_ex(ctx, EVP_aes_256_cbc(), NULL, key, iv)
        && EVP_DecryptUpdate(ctx, clear, &len1, data, data_len)
        && EVP_DecryptFinal_ex(ctx, clear + len1, &len2);
    EVP_CIPHER_CTX_free(ctx);
    free(data); free(iv);
    if (!ok) { free(clear); return 3; }
    clear[len1 + len2] = 0;
    *decoded = bstr((const char *)clear);
    free(clear);
    return 0;
}
