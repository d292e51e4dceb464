/* Stand-in for Windows' domain logon (advapi32 LogonUser and kernel32 CloseHandle), which these
 * machines lack. LogonUser succeeds when a line "DOMAIN\user:password" of the file that the
 * environment variable LOGON_USERS_FILE names matches the logon (domain and user in any case, the
 * password exactly), and fails otherwise. Strings come as UTF-16, as Windows' LogonUserW takes them. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

static void narrow(const uint16_t *in, char *out, size_t size)
{
    size_t i = 0;
    for (; in && in[i] && i + 1 < size; i++)
        out[i] = in[i] < 128 ? (char)in[i] : '?';
    out[i] = 0;
}

int LogonUser(const uint16_t *user, const uint16_t *domain, const uint16_t *password,
              int logon_type, int logon_provider, void **token)
{
    char u[256], d[256], p[256], account[520], line[1024];
    const char *path = getenv("LOGON_USERS_FILE");
    FILE *file = path ? fopen(path, "r") : NULL;
    int ok = 0;

    *token = NULL;
    if (!file)
        return 0;
    narrow(user, u, sizeof u);
    narrow(domain, d, sizeof d);
    narrow(password, p, sizeof p);
    snprintf(account, sizeof account, "%s\\%s", d, u);
    while (!ok && fgets(line, sizeof line, file))
    {
        char *colon = strchr(line, ':');
        line[strcspn(line, "\r\n")] = 0;
        if (colon)
        {
            *colon = 0;
            ok = strcasecmp(line, account) == 0 && strcmp(colon + 1, p) == 0;
        }
    }
    fclose(file);
    if (ok)
        *token = (void *)(intptr_t)1;
    return ok;
}

int CloseHandle(void *handle)
{
    return 1;
}
