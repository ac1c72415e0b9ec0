/*
 * STAND-IN for the Win32 functions that BelraVex.ObmeRix imports, which Mono on Linux does not
 * have: shell32 CommandLineToArgvW, kernel32 LocalFree and GetLongPathNameW, and credui
 * CredUIPromptForCredentialsW. Built by gcc with the library and found by Mono through
 * BelraVex.ObmeRix.dll.config. Strings are UTF-16, as the marshalling gives them.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

typedef uint16_t WCHAR;

#define NO_ERROR 0
#define ERROR_CANCELLED 1223

static size_t wlen(const WCHAR *s)
{
    size_t n = 0;
    while (s[n])
        n++;
    return n;
}

static int is_blank(WCHAR c)
{
    return c == ' ' || c == '\t';
}

/* UTF-16 to UTF-8; the caller frees the result. */
static char *to_utf8(const WCHAR *s)
{
    size_t n = wlen(s), o = 0;
    char *out = malloc(n * 3 + 1);
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) {
            out[o++] = (char)c;
        } else if (c < 0x800) {
            out[o++] = (char)(0xC0 | (c >> 6));
            out[o++] = (char)(0x80 | (c & 0x3F));
        } else if (c < 0x10000) {
            out[o++] = (char)(0xE0 | (c >> 12));
            out[o++] = (char)(0x80 | ((c >> 6) & 0x3F));
            out[o++] = (char)(0x80 | (c & 0x3F));
        } else {
            out[o++] = (char)(0xF0 | (c >> 18));
            out[o++] = (char)(0x80 | ((c >> 12) & 0x3F));
            out[o++] = (char)(0x80 | ((c >> 6) & 0x3F));
            out[o++] = (char)(0x80 | (c & 0x3F));
        }
    }
    out[o] = 0;
    return out;
}

/* UTF-8 to UTF-16 into out, at most max - 1 units and a terminator. */
static void from_utf8(const char *s, WCHAR *out, int max)
{
    int o = 0;
    const unsigned char *p = (const unsigned char *)s;
    while (*p && o < max - 1) {
        uint32_t c = *p++;
        int extra = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (extra)
            c &= 0x3F >> extra;
        for (; extra && (*p & 0xC0) == 0x80; extra--)
            c = (c << 6) | (*p++ & 0x3F);
        if (c >= 0x10000) {
            if (o + 2 > max - 1)
                break;
            c -= 0x10000;
            out[o++] = (WCHAR)(0xD800 + (c >> 10));
            out[o++] = (WCHAR)(0xDC00 + (c & 0x3FF));
        } else {
            out[o++] = (WCHAR)c;
        }
    }
    out[o] = 0;
}

/*
 * Splits a command line by the rules Microsoft documents for CommandLineToArgvW. The result is
 * one block, freed by LocalFree: the pointer array, then the strings it points to.
 */
static const WCHAR empty[1] = {0};

WCHAR **CommandLineToArgvW(const WCHAR *cmdLine, int *numArgs)
{
    WCHAR self[4096];
    if (cmdLine == NULL || cmdLine[0] == 0) {
        /* An empty command line gives the path of the current executable. */
        char path[4096];
        ssize_t n = readlink("/proc/self/exe", path, sizeof path - 1);
        path[n > 0 ? n : 0] = 0;
        from_utf8(path, self, 4096);
        cmdLine = n > 0 ? self : empty;
    }
    size_t len = wlen(cmdLine);
    /* No more arguments than characters plus one, and no string longer than the line. */
    size_t maxArgs = len + 2;
    WCHAR **argv = malloc(maxArgs * sizeof(WCHAR *) + (len + maxArgs) * sizeof(WCHAR));
    if (argv == NULL)
        return NULL;
    WCHAR *out = (WCHAR *)(argv + maxArgs);
    const WCHAR *p = cmdLine;
    int argc = 0;

    /* The program name ends at the first blank, or at the closing quote; no backslash rules. */
    argv[argc++] = out;
    if (*p == '"') {
        for (p++; *p && *p != '"'; p++)
            *out++ = *p;
        if (*p == '"')
            p++;
    } else {
        for (; *p && !is_blank(*p); p++)
            *out++ = *p;
    }
    *out++ = 0;

    for (;;) {
        while (is_blank(*p))
            p++;
        if (*p == 0)
            break;
        argv[argc++] = out;
        int quoted = 0;
        while (*p && (quoted || !is_blank(*p))) {
            if (*p == '\\') {
                size_t slashes = 0;
                while (*p == '\\') {
                    slashes++;
                    p++;
                }
                if (*p == '"') {
                    /* 2n backslashes give n and the quote groups; 2n+1 give n and a quote. */
                    for (size_t i = 0; i < slashes / 2; i++)
                        *out++ = '\\';
                    if (slashes % 2) {
                        *out++ = '"';
                        p++;
                    }
                } else {
                    for (size_t i = 0; i < slashes; i++)
                        *out++ = '\\';
                }
            } else if (*p == '"') {
                quoted = !quoted;
                p++;
            } else {
                *out++ = *p++;
            }
        }
        *out++ = 0;
    }
    argv[argc] = NULL;
    *numArgs = argc;
    return argv;
}

void *LocalFree(void *mem)
{
    free(mem);
    return NULL;
}

/*
 * This file system has no short names: the long form of an existing path is the path itself.
 * Returns its length, the size needed when the buffer is too small, or 0 when it does not exist.
 */
uint32_t GetLongPathNameW(const WCHAR *shortPath, WCHAR *longPath, uint32_t bufferLength)
{
    if (shortPath == NULL)
        return 0;
    char *path = to_utf8(shortPath);
    struct stat st;
    int exists = stat(path, &st) == 0;
    free(path);
    if (!exists)
        return 0;
    size_t n = wlen(shortPath);
    if (longPath == NULL || bufferLength <= n)
        return (uint32_t)(n + 1);
    memcpy(longPath, shortPath, (n + 1) * sizeof(WCHAR));
    return (uint32_t)n;
}

/* Reads one line from standard input, byte by byte so that nothing after it is taken. */
static char *read_line(void)
{
    size_t cap = 256, n = 0;
    char *line = malloc(cap);
    char c;
    ssize_t got;
    while ((got = read(0, &c, 1)) == 1 && c != '\n') {
        if (n + 1 >= cap)
            line = realloc(line, cap *= 2);
        line[n++] = c;
    }
    if (got != 1 && n == 0) {
        free(line);
        return NULL;
    }
    if (n > 0 && line[n - 1] == '\r')
        n--;
    line[n] = 0;
    return line;
}

/*
 * A plain stand-in for the credential dialog: names the target on standard error and reads the
 * user name and the password as two lines of standard input.
 */
uint32_t CredUIPromptForCredentialsW(void *uiInfo, const WCHAR *targetName, void *reserved, int authError,
                                     WCHAR *userName, int maxUserName, WCHAR *password, int maxPassword,
                                     int *save, int flags)
{
    char *target = to_utf8(targetName ? targetName : empty);
    static const char userPrompt[] = "User name: ", passwordPrompt[] = "Password: ";
    dprintf(2, "Credentials for %s\n", target);
    free(target);

    write(2, userPrompt, sizeof userPrompt - 1);
    char *user = read_line();
    if (user == NULL)
        return ERROR_CANCELLED;
    write(2, passwordPrompt, sizeof passwordPrompt - 1);
    char *pass = read_line();
    if (pass == NULL) {
        free(user);
        return ERROR_CANCELLED;
    }
    from_utf8(user, userName, maxUserName);
    from_utf8(pass, password, maxPassword);
    free(user);
    free(pass);
    return NO_ERROR;
}
