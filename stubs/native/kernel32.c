/* Stand-in for the kernel32 functions the Core calls, built for non-Windows test runs as
 * kernel32.dll.so. This host has no DOS drives, so QueryDosDeviceW finds none;
 * CreateFileW opens an existing file or directory for reading and gives its descriptor as the
 * handle, or -1; GetFinalPathNameByHandleW gives an open file's real path from /proc/self/fd as
 * UTF-16; LocalFree frees what CommandLineToArgvW (shell32.c) allocated. */
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <unistd.h>

/* The access, share, disposition and flags are not read: every call opens an existing path. */
intptr_t CreateFileW(const uint16_t *file_name, uint32_t access, uint32_t share, void *security,
                     uint32_t disposition, uint32_t flags, void *template_file)
{
    unsigned char path[4096];
    size_t length = 0;
    (void)access;
    (void)share;
    (void)security;
    (void)disposition;
    (void)flags;
    (void)template_file;
    for (const uint16_t *p = file_name; *p; p++) {
        uint32_t c = *p;
        if (c >= 0xD800 && c < 0xDC00 && p[1] >= 0xDC00 && p[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++p - 0xDC00);
        if (length + 5 > sizeof path)
            return -1;
        if (c < 0x80) {
            path[length++] = (unsigned char)c;
        } else {
            int extra = c < 0x800 ? 1 : c < 0x10000 ? 2 : 3;
            path[length++] = (unsigned char)((extra == 1 ? 0xC0 : extra == 2 ? 0xE0 : 0xF0) | (c >> (6 * extra)));
            for (int k = extra - 1; k >= 0; k--)
                path[length++] = (unsigned char)(0x80 | ((c >> (6 * k)) & 0x3F));
        }
    }
    path[length] = 0;
    return open((const char *)path, O_RDONLY);
}

uint32_t QueryDosDeviceW(const uint16_t *device_name, uint16_t *target_path, uint32_t max_chars)
{
    (void)device_name;
    (void)target_path;
    (void)max_chars;
    return 0;
}

/* Returns the length without the terminator, or, when the buffer is too small, the size needed
 * including it; 0 on failure. */
uint32_t GetFinalPathNameByHandleW(intptr_t handle, uint16_t *buffer, uint32_t buffer_chars, uint32_t flags)
{
    char link[64];
    unsigned char path[4096];
    uint16_t wide[4096];
    uint32_t length = 0;
    (void)flags;
    snprintf(link, sizeof link, "/proc/self/fd/%d", (int)handle);
    ssize_t bytes = readlink(link, (char *)path, sizeof path);
    if (bytes <= 0 || bytes == (ssize_t)sizeof path)
        return 0;
    for (ssize_t i = 0; i < bytes;) {
        uint32_t c = path[i];
        int extra = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= extra == 3 ? 0x07 : extra == 2 ? 0x0F : extra == 1 ? 0x1F : 0x7F;
        if (i + extra >= bytes)
            return 0;
        for (int k = 1; k <= extra; k++)
            c = (c << 6) | (path[i + k] & 0x3F);
        i += extra + 1;
        if (c >= 0x10000) {
            c -= 0x10000;
            wide[length++] = (uint16_t)(0xD800 | (c >> 10));
            c = 0xDC00 | (c & 0x3FF);
        }
        wide[length++] = (uint16_t)c;
    }
    if (length + 1 > buffer_chars)
        return length + 1;
    for (uint32_t i = 0; i < length; i++)
        buffer[i] = wide[i];
    buffer[length] = 0;
    return length;
}

void *LocalFree(void *memory)
{
    free(memory);
    return NULL;
}
