/* Stand-in for shell32's CommandLineToArgvW, built for non-Windows test runs as shell32.dll.so.
 * Windows' rules: the program name ends at the closing quote or at whitespace, with no escapes;
 * in later arguments 2n backslashes before a quote give n backslashes and the quote toggles
 * quoting, 2n+1 give n backslashes and a literal quote, other backslashes stay as they are, and
 * "" inside quotes gives a literal quote. The result is one block: the pointer array, then the
 * strings; LocalFree (kernel32.c) frees it. */
#include <stdint.h>
#include <stdlib.h>

static int is_space(uint16_t c) { return c == ' ' || c == '\t'; }

uint16_t **CommandLineToArgvW(const uint16_t *command_line, int *argument_count)
{
    size_t length = 0;
    while (command_line[length])
        length++;
    size_t max_args = length / 2 + 2;
    uint16_t **argv = malloc(max_args * sizeof(uint16_t *) + (length + max_args) * sizeof(uint16_t));
    if (!argv)
        return NULL;
    uint16_t *out = (uint16_t *)(argv + max_args);
    const uint16_t *p = command_line;
    int count = 0;

    /* The program name. */
    argv[count++] = out;
    if (*p == '"') {
        for (p++; *p && *p != '"'; p++)
            *out++ = *p;
        if (*p == '"')
            p++;
    } else {
        for (; *p && !is_space(*p); p++)
            *out++ = *p;
    }
    *out++ = 0;

    for (;;) {
        while (is_space(*p))
            p++;
        if (!*p)
            break;
        argv[count++] = out;
        int quoted = 0;
        while (*p && (quoted || !is_space(*p))) {
            if (*p == '\\') {
                size_t slashes = 0;
                while (*p == '\\') {
                    slashes++;
                    p++;
                }
                if (*p == '"') {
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
                if (quoted && p[1] == '"') {
                    *out++ = '"';
                    p += 2;
                } else {
                    quoted = !quoted;
                    p++;
                }
            } else {
                *out++ = *p++;
            }
        }
        *out++ = 0;
    }
    *argument_count = count;
    return argv;
}
