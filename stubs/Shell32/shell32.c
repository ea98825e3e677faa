/*
 * Stand-in for shell32.dll's SHGetKnownFolderPath, which ObreLin's PInvokeWrap/Shell32.cs calls for the
 * user's Downloads folder (the program's update checker saves there). It is not the real library: it
 * knows only the Downloads folder, found as $XDG_DOWNLOAD_DIR or else $HOME/Downloads, and answers any
 * other folder with E_INVALIDARG. The path (ASCII) goes back as a UTF-16 string from malloc, which
 * Mono's Marshal.FreeCoTaskMem frees. Built by ObreLin/ObreLin.csproj on Linux (gcc) as
 * libshell32.so, mapped for Mono by ObreLin.dll.config.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <stdint.h>

#define S_OK          0
#define E_INVALIDARG  ((int)0x80070057)

/* FOLDERID_Downloads {374DE290-123F-4565-9164-39C4925E467B} as laid out in memory */
static const unsigned char kDownloads[16] = {
    0x90, 0xE2, 0x4D, 0x37, 0x3F, 0x12, 0x65, 0x45, 0x91, 0x64, 0x39, 0xC4, 0x92, 0x5E, 0x46, 0x7B
};

int SHGetKnownFolderPath(const void *rfid, unsigned int flags, void *token, uint16_t **path)
{
    char buf[4096];
    const char *dir = getenv("XDG_DOWNLOAD_DIR");
    size_t i, n;
    (void)flags; (void)token;

    if (!path) return E_INVALIDARG;
    *path = NULL;
    if (!rfid || memcmp(rfid, kDownloads, sizeof kDownloads) != 0) return E_INVALIDARG;
    if (!dir || !*dir) {
        const char *home = getenv("HOME");
        if (!home) return E_INVALIDARG;
        snprintf(buf, sizeof buf, "%s/Downloads", home);
        dir = buf;
    }
    n = strlen(dir);
    if (!(*path = malloc((n + 1) * sizeof(uint16_t)))) return E_INVALIDARG;
    for (i = 0; i <= n; i++)
        (*path)[i] = (unsigned char)dir[i];
    return S_OK;
}
