/*
 * Stand-in for wintrust.dll's WinVerifyTrust on machines without Windows: Mono loads it as
 * libwintrust.so from beside the agent, where the agent's build puts it. For a file it asks
 * osslsigncode to read the file's Authenticode signature and answers 0 when the digest the
 * signature holds is the file's own, TRUST_E_BAD_DIGEST when they differ and TRUST_E_NOSIGNATURE
 * when there is no signature. Trust in the signer's chain is not judged here (Mono has no Windows
 * trust policy to ask); the caller checks the chain itself.
 */
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <sys/wait.h>
#include <unistd.h>

#define TRUST_E_NOSIGNATURE ((int32_t)0x800B0100)
#define TRUST_E_BAD_DIGEST ((int32_t)0x80096010)
#define TRUST_E_SUBJECT_FORM_UNKNOWN ((int32_t)0x800B0003)
#define WTD_CHOICE_FILE 1

typedef struct {
    uint32_t cbStruct;
    const uint16_t *pcwszFilePath;
    void *hFile;
    void *pgKnownSubject;
} WINTRUST_FILE_INFO;

/* The members up to pFile; the rest are not read. */
typedef struct {
    uint32_t cbStruct;
    void *pPolicyCallbackData;
    void *pSIPClientData;
    uint32_t dwUIChoice;
    uint32_t fdwRevocationChecks;
    uint32_t dwUnionChoice;
    WINTRUST_FILE_INFO *pFile;
} WINTRUST_DATA;

/* Copies the hex digest that follows "<label> :" in the output into value[128], or "" without it. */
static void digest(const char *output, const char *label, char *value)
{
    const char *line = strstr(output, label);
    value[0] = 0;
    if (line != NULL && (line = strchr(line, ':')) != NULL) {
        sscanf(line + 1, " %127[0-9A-Fa-f]", value);
    }
}

int32_t WinVerifyTrust(void *hwnd, const void *action, const WINTRUST_DATA *data)
{
    char path[4096], output[65536], chunk[4096], current[128], calculated[128];
    size_t length = 0, i;
    ssize_t count;
    int pipes[2];
    pid_t child;

    if (data->dwUnionChoice != WTD_CHOICE_FILE || data->pFile == NULL) {
        return TRUST_E_SUBJECT_FORM_UNKNOWN;
    }
    /* The path comes as UTF-16; osslsigncode takes UTF-8. */
    for (i = 0; data->pFile->pcwszFilePath[i] != 0 && length < sizeof path - 4; i++) {
        uint16_t c = data->pFile->pcwszFilePath[i];
        if (c < 0x80) {
            path[length++] = (char)c;
        } else if (c < 0x800) {
            path[length++] = (char)(0xC0 | c >> 6);
            path[length++] = (char)(0x80 | (c & 0x3F));
        } else {
            path[length++] = (char)(0xE0 | c >> 12);
            path[length++] = (char)(0x80 | (c >> 6 & 0x3F));
            path[length++] = (char)(0x80 | (c & 0x3F));
        }
    }
    path[length] = 0;

    if (pipe(pipes) != 0 || (child = fork()) < 0) {
        return TRUST_E_NOSIGNATURE;
    }
    if (child == 0) {
        dup2(pipes[1], 1);
        dup2(pipes[1], 2);
        close(pipes[0]);
        close(pipes[1]);
        execlp("osslsigncode", "osslsigncode", "verify", "-in", path, (char *)NULL);
        _exit(127);
    }
    close(pipes[1]);
    length = 0;
    while ((count = read(pipes[0], chunk, sizeof chunk)) > 0) {
        if (length + (size_t)count < sizeof output) {
            memcpy(output + length, chunk, (size_t)count);
            length += (size_t)count;
        }
    }
    output[length] = 0;
    close(pipes[0]);
    waitpid(child, NULL, 0);

    digest(output, "Current message digest", current);
    digest(output, "Calculated message digest", calculated);
    if (current[0] == 0 || calculated[0] == 0) {
        return TRUST_E_NOSIGNATURE;
    }
    return strcmp(current, calculated) == 0 ? 0 : TRUST_E_BAD_DIGEST;
}
