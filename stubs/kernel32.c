/*
 * Stand-in for the two kernel32 volume calls of AutoIngest's SDCardMonitor, for Mono off
 * Windows (mapped by the dllmap in AutoIngest.exe.config). There are no drive letters here: a
 * drive root such as "E:\" names a folder of that literal name in the working folder, and it
 * counts as a removable drive while it exists. Its volume label and serial number come from a
 * file named .volume in it: the label on the first line, the serial in hex on the second. A
 * folder without one has no label and serial 0, which gives the program's weak id.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define DRIVE_NO_ROOT_DIR 1
#define DRIVE_REMOVABLE 2

/* UTF-16 from the caller to a UTF-8 path. */
static void to_utf8(const uint16_t *in, char *out, size_t size)
{
    size_t n = 0;
    for (; *in && n + 4 < size; in++) {
        uint32_t c = *in;
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = 0xC0 | c >> 6; out[n++] = 0x80 | (c & 0x3F); }
        else { out[n++] = 0xE0 | c >> 12; out[n++] = 0x80 | (c >> 6 & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
    }
    out[n] = 0;
}

/* UTF-8 text into the caller's UTF-16 buffer of size characters. */
static void to_utf16(const char *in, uint16_t *out, uint32_t size)
{
    const unsigned char *s = (const unsigned char *)in;
    uint32_t n = 0;
    if (!out || size == 0) return;
    while (*s && n + 1 < size) {
        if (*s < 0x80) out[n++] = *s++;
        else if ((*s & 0xE0) == 0xC0 && s[1]) { out[n++] = (*s & 0x1F) << 6 | (s[1] & 0x3F); s += 2; }
        else if ((*s & 0xF0) == 0xE0 && s[1] && s[2]) { out[n++] = (*s & 0x0F) << 12 | (s[1] & 0x3F) << 6 | (s[2] & 0x3F); s += 3; }
        else { out[n++] = '?'; s++; }
    }
    out[n] = 0;
}

static int is_folder(const uint16_t *root, char *path, size_t size)
{
    struct stat st;
    to_utf8(root, path, size);
    return stat(path, &st) == 0 && S_ISDIR(st.st_mode);
}

uint32_t GetDriveTypeW(const uint16_t *root)
{
    char path[4096];
    return is_folder(root, path, sizeof path) ? DRIVE_REMOVABLE : DRIVE_NO_ROOT_DIR;
}

int GetVolumeInformationW(const uint16_t *root, uint16_t *name, uint32_t name_size,
    uint32_t *serial, uint32_t *max_component, uint32_t *flags, uint16_t *fs_name, uint32_t fs_size)
{
    char path[4096], label[256] = "", hex[64] = "";
    FILE *volume;
    if (!is_folder(root, path, sizeof path - 16)) return 0;
    strcat(path, "/.volume");
    if ((volume = fopen(path, "r")) != NULL) {
        if (fgets(label, sizeof label, volume)) fgets(hex, sizeof hex, volume);
        fclose(volume);
    }
    label[strcspn(label, "\r\n")] = 0;
    if (serial) *serial = (uint32_t)strtoul(hex, NULL, 16);
    if (max_component) *max_component = 255;
    if (flags) *flags = 0;
    to_utf16(label, name, name_size);
    to_utf16("FAT32", fs_name, fs_size);
    return 1;
}
