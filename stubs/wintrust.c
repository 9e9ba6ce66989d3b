/* Stand-in for Windows' wintrust.dll, for machines without Windows: WinVerifyTrust only,
 * as WinTrust in src/Program.cs calls it. Built as libwintrust.so beside the exe, where Mono
 * finds it for "wintrust.dll".
 *
 * Verifying (WTD_STATEACTION_VERIFY) hands the file to osslsigncode, which checks its Authenticode
 * signature, the digest against the file's content, and the chain against this machine's
 * trusted roots. Where revocation is to be checked (anything but WTD_REVOKE_NONE), it also fetches the CRL
 * that the signer's certificate names and refuses a revoked certificate; for WTD_REVOKE_NONE, CRLs are neither
 * fetched nor checked. WTD_STATEACTION_CLOSE has nothing to release. */
#include <errno.h>
#include <fcntl.h>
#include <spawn.h>
#include <stdint.h>
#include <stdlib.h>
#include <sys/wait.h>

#define TRUST_E_FAIL 0x800B010Bu
#define WTD_REVOKE_NONE 0u
#define WTD_STATEACTION_CLOSE 2u

extern char **environ;

typedef struct {
    uint32_t cbStruct;
    const uint16_t *pcwszFilePath;
    void *hFile;
    void *pgKnownSubject;
} WINTRUST_FILE_INFO;

typedef struct {
    uint32_t cbStruct;
    void *pPolicyCallbackData;
    void *pSIPClientData;
    uint32_t dwUIChoice;
    uint32_t fdwRevocationChecks;
    uint32_t dwUnionChoice;
    WINTRUST_FILE_INFO *pFile;
    uint32_t dwStateAction;
    void *hWVTStateData;
    void *pwszURLReference;
    uint32_t dwProvFlags;
    uint32_t dwUIContext;
    void *pSignatureSettings;
} WINTRUST_DATA;

/* UTF-16 to a new UTF-8 string; a lone surrogate becomes U+FFFD. */
static char *utf8_from_utf16(const uint16_t *in) {
    size_t n = 0;
    while (in[n]) {
        n++;
    }
    char *out = malloc(n * 3 + 1);
    if (!out) {
        return NULL;
    }
    char *o = out;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = in[i];
        if (c >= 0xD800 && c <= 0xDBFF && in[i + 1] >= 0xDC00 && in[i + 1] <= 0xDFFF) {
            c = 0x10000 + ((c - 0xD800) << 10) + (in[++i] - 0xDC00);
        } else if (c >= 0xD800 && c <= 0xDFFF) {
            c = 0xFFFD;
        }
        if (c < 0x80) {
            *o++ = (char)c;
        } else if (c < 0x800) {
            *o++ = (char)(0xC0 | (c >> 6));
            *o++ = (char)(0x80 | (c & 0x3F));
        } else if (c < 0x10000) {
            *o++ = (char)(0xE0 | (c >> 12));
            *o++ = (char)(0x80 | ((c >> 6) & 0x3F));
            *o++ = (char)(0x80 | (c & 0x3F));
        } else {
            *o++ = (char)(0xF0 | (c >> 18));
            *o++ = (char)(0x80 | ((c >> 12) & 0x3F));
            *o++ = (char)(0x80 | ((c >> 6) & 0x3F));
            *o++ = (char)(0x80 | (c & 0x3F));
        }
    }
    *o = '\0';
    return out;
}

/* Runs osslsigncode verify on the file, with its output discarded; 0 if it succeeds. -ignore-crl is
 * left off when revocation is to be checked. */
static uint32_t verify_file(const char *path, int check_revocation) {
    posix_spawn_file_actions_t io;
    posix_spawn_file_actions_init(&io);
    posix_spawn_file_actions_addopen(&io, 0, "/dev/null", O_RDONLY, 0);
    posix_spawn_file_actions_addopen(&io, 1, "/dev/null", O_WRONLY, 0);
    posix_spawn_file_actions_addopen(&io, 2, "/dev/null", O_WRONLY, 0);
    char *argv[] = { "osslsigncode", "verify", "-in", (char *)path, check_revocation ? NULL : "-ignore-crl", NULL };
    pid_t pid;
    int started = posix_spawnp(&pid, "osslsigncode", &io, NULL, argv, environ);
    posix_spawn_file_actions_destroy(&io);
    if (started != 0) {
        return TRUST_E_FAIL;
    }
    int status;
    while (waitpid(pid, &status, 0) < 0) {
        if (errno != EINTR) {
            return TRUST_E_FAIL;
        }
    }
    return WIFEXITED(status) && WEXITSTATUS(status) == 0 ? 0 : TRUST_E_FAIL;
}

uint32_t WinVerifyTrust(void *hwnd, const void *action, WINTRUST_DATA *data) {
    (void)hwnd;
    (void)action;
    if (data->dwStateAction == WTD_STATEACTION_CLOSE) {
        return 0;
    }
    char *path = utf8_from_utf16(data->pFile->pcwszFilePath);
    if (!path) {
        return TRUST_E_FAIL;
    }
    uint32_t result = verify_file(path, data->fdwRevocationChecks != WTD_REVOKE_NONE);
    free(path);
    return result;
}
