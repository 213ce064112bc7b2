/* Stand-in for Windows' kernel32 GetDiskFreeSpace, which Mono on Linux lacks: preloaded into mono (LD_PRELOAD),
   it answers for the UTF-16 root path from statvfs, one sector per cluster. */
#include <stddef.h>
#include <stdint.h>
#include <sys/statvfs.h>

int GetDiskFreeSpace(const uint16_t *root, uint32_t *sectors, uint32_t *bytes, uint32_t *free, uint32_t *total) {
    char path[4096]; size_t n = 0; struct statvfs fs;
    for (; *root && n < sizeof path - 4; root++) {
        uint32_t c = *root;
        if (c < 0x80) path[n++] = (char)c;
        else if (c < 0x800) { path[n++] = 0xC0 | c >> 6; path[n++] = 0x80 | (c & 0x3F); }
        else { path[n++] = 0xE0 | c >> 12; path[n++] = 0x80 | (c >> 6 & 0x3F); path[n++] = 0x80 | (c & 0x3F); }
    }
    path[n] = 0;
    if (statvfs(path, &fs) != 0) return 0;
    *sectors = 1; *bytes = (uint32_t)fs.f_frsize;
    *free = fs.f_bavail > UINT32_MAX ? UINT32_MAX : (uint32_t)fs.f_bavail;
    *total = fs.f_blocks > UINT32_MAX ? UINT32_MAX : (uint32_t)fs.f_blocks;
    return 1;
}
