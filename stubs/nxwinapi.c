/* Stand-in for the few kernel32/user32 calls the launcher makes, so it runs under Mono on Linux.
   Mapped in by ATLauncher_NX.exe.config; built by the launcher's project when not on Windows.
   Not a Windows emulation: only what LauncherPaths.Root and DragWindow call. */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <unistd.h>

typedef uint16_t wchar16;

intptr_t CreateFileW(const wchar16 *name, uint32_t access, uint32_t share, void *security,
                     uint32_t creation, uint32_t flags, void *templ)
{
    char path[4096];
    size_t n = 0;
    /* UTF-16 to UTF-8 (BMP is enough for paths here). */
    for (; *name && n + 4 < sizeof path; name++) {
        wchar16 c = *name;
        if (c < 0x80) path[n++] = (char)c;
        else if (c < 0x800) { path[n++] = 0xC0 | (c >> 6); path[n++] = 0x80 | (c & 0x3F); }
        else { path[n++] = 0xE0 | (c >> 12); path[n++] = 0x80 | ((c >> 6) & 0x3F); path[n++] = 0x80 | (c & 0x3F); }
    }
    path[n] = 0;
    int fd = open(path, O_PATH);
    return fd < 0 ? -1 : fd;
}
intptr_t CreateFile(const wchar16 *name, uint32_t a, uint32_t s, void *sec, uint32_t c, uint32_t f, void *t)
{
    return CreateFileW(name, a, s, sec, c, f, t);
}

uint32_t GetFinalPathNameByHandleW(intptr_t handle, wchar16 *buffer, uint32_t length, uint32_t flags)
{
    char link[64], path[4096];
    snprintf(link, sizeof link, "/proc/self/fd/%d", (int)handle);
    ssize_t got = readlink(link, path, sizeof path - 1);
    if (got <= 0) return 0;
    path[got] = 0;
    /* UTF-8 to UTF-16. */
    wchar16 out[4096];
    uint32_t n = 0;
    for (ssize_t i = 0; i < got; n++) {
        unsigned char c = path[i];
        if (c < 0x80) { out[n] = c; i++; }
        else if (c < 0xE0) { out[n] = ((c & 0x1F) << 6) | (path[i + 1] & 0x3F); i += 2; }
        else { out[n] = ((c & 0x0F) << 12) | ((path[i + 1] & 0x3F) << 6) | (path[i + 2] & 0x3F); i += 3; }
    }
    if (n + 1 > length) return n + 1;
    for (uint32_t i = 0; i < n; i++) buffer[i] = out[i];
    buffer[n] = 0;
    return n;
}
uint32_t GetFinalPathNameByHandle(intptr_t h, wchar16 *b, uint32_t l, uint32_t f)
{
    return GetFinalPathNameByHandleW(h, b, l, f);
}

int CloseHandle(intptr_t handle) { return close((int)handle) == 0; }

/* No window drag on X11. */
int ReleaseCapture(void) { return 1; }
intptr_t SendMessage(void *h, int msg, int wp, int lp) { return 0; }
intptr_t SendMessageW(void *h, int msg, int wp, int lp) { return 0; }
