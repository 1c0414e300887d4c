/*
 * Stand-in for the registry watcher's driver library (RRCHelper.dll), a device that can't be had
 * here: the four calls the watcher makes, for Mono (mapped by RRCsrv.exe.config). It reports the
 * registry changes it is fed: each line appended, while listening, to the file named by
 * RRCHELPER_FEED (default "RRCHelper.feed" in the working folder) is one change, tab-separated:
 *   kernel key path, process id, event type, record type, data type, value name, data, process name
 * Data of string types is text; of DWORD and QWORD types a number; of other types hex bytes.
 * dll_CreateFRB, the main program's full registry backup, copies the hives of Mono's file-backed
 * registry (CurrentUser under $HOME/.mono/registry; LocalMachine and ClassesRoot under
 * $MONO_REGISTRY_PATH, default /etc/mono/registry) into the folder it is given.
 */
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

static int listening;
static long feedOffset;
static uint16_t watchedKeys[2048];

static const char *FeedPath(void)
{
    const char *path = getenv("RRCHELPER_FEED");
    return path ? path : "RRCHelper.feed";
}

/* Copies UTF-8 text into a NUL-terminated UTF-16 buffer; returns the length in characters. */
static uint32_t ToUtf16(const char *src, uint16_t *dst, uint32_t capacity)
{
    uint32_t n = 0;
    const unsigned char *s = (const unsigned char *)src;
    while (*s && n + 1 < capacity) {
        uint32_t c = *s++;
        if (c >= 0xE0 && s[0] && s[1]) { c = ((c & 0x0F) << 12) | ((s[0] & 0x3F) << 6) | (s[1] & 0x3F); s += 2; }
        else if (c >= 0xC0 && s[0]) { c = ((c & 0x1F) << 6) | (s[0] & 0x3F); s++; }
        dst[n++] = (uint16_t)c;
    }
    dst[n] = 0;
    return n;
}

static char *NextField(char **line)
{
    char *field = *line, *tab = strchr(field, '\t');
    if (tab) { *tab = 0; *line = tab + 1; } else *line = field + strlen(field);
    return field;
}

void dll_DriverListen(void)
{
    FILE *feed = fopen(FeedPath(), "r");
    feedOffset = 0;
    if (feed) { fseek(feed, 0, SEEK_END); feedOffset = ftell(feed); fclose(feed); }
    listening = 1;
}

void dll_DriverUnload(void)
{
    listening = 0;
}

void dll_SetRegKeysToWatch(const uint16_t *keys, int count, int flags)
{
    uint32_t n = 0;
    while (keys && keys[n] && n + 1 < sizeof watchedKeys / sizeof watchedKeys[0]) { watchedKeys[n] = keys[n]; n++; }
    watchedKeys[n] = 0;
}

void dll_GetRecord(int32_t *hasNew, uint16_t *regPath, uint32_t *regPathLen, uint32_t *processId, uint32_t *eventType, uint32_t *recordType,
                   uint32_t *dataTypeNew, uint32_t *dataTypeOld, uint32_t *dataNew, uint32_t *dataOld, uint16_t *regValue,
                   uint32_t *dataNewLen, uint32_t *dataOldLen, uint32_t *regValueLen, uint16_t *processName, uint32_t *processNameLen)
{
    static char line[65536];
    FILE *feed;
    char *rest, *data;
    *hasNew = 0;
    if (!listening || !(feed = fopen(FeedPath(), "r")))
        return;
    fseek(feed, feedOffset, SEEK_SET);
    if (!fgets(line, sizeof line, feed) || !strchr(line, '\n')) { fclose(feed); return; }
    feedOffset = ftell(feed);
    fclose(feed);
    line[strcspn(line, "\r\n")] = 0;

    rest = line;
    *regPathLen = ToUtf16(NextField(&rest), regPath, 2048);
    *processId = (uint32_t)strtoul(NextField(&rest), NULL, 10);
    *eventType = (uint32_t)strtoul(NextField(&rest), NULL, 10);
    *recordType = (uint32_t)strtoul(NextField(&rest), NULL, 10);
    *dataTypeNew = (uint32_t)strtoul(NextField(&rest), NULL, 10);
    *regValueLen = ToUtf16(NextField(&rest), regValue, 16383);
    data = NextField(&rest);
    *processNameLen = ToUtf16(NextField(&rest), processName, 0x7FFF);
    *dataTypeOld = 0;
    *dataOldLen = 0;
    dataOld[0] = 0;

    switch (*dataTypeNew) {
    case 1: case 2: case 6: case 7: /* strings: UTF-16 with its NUL */
        *dataNewLen = 2 * (ToUtf16(data, (uint16_t *)dataNew, 2 * 1024 * 1024) + 1);
        break;
    case 4: case 5:
        dataNew[0] = (uint32_t)strtoul(data, NULL, 0);
        *dataNewLen = 4;
        break;
    case 11: {
        uint64_t v = strtoull(data, NULL, 0);
        dataNew[0] = (uint32_t)v;
        dataNew[1] = (uint32_t)(v >> 32);
        *dataNewLen = 8;
        break;
    }
    default: { /* hex bytes */
        uint32_t n = 0;
        char *end;
        for (unsigned long b = strtoul(data, &end, 16); end != data && n < 4 * 1024 * 1024; b = strtoul(data, &end, 16)) {
            ((unsigned char *)dataNew)[n++] = (unsigned char)b;
            data = end;
        }
        *dataNewLen = n;
    }
    }
    *hasNew = 1;
}

/* Copies the file or folder tree src to dst; returns 1 on success. */
static int CopyTree(const char *src, const char *dst)
{
    struct stat st;
    char from[4096], to[4096], buf[65536];
    if (stat(src, &st) != 0) return 0;
    if (S_ISDIR(st.st_mode)) {
        DIR *dir = opendir(src);
        struct dirent *e;
        int ok = dir != NULL && (mkdir(dst, 0755) == 0 || stat(dst, &st) == 0);
        while (ok && (e = readdir(dir)) != NULL) {
            if (!strcmp(e->d_name, ".") || !strcmp(e->d_name, "..")) continue;
            snprintf(from, sizeof from, "%s/%s", src, e->d_name);
            snprintf(to, sizeof to, "%s/%s", dst, e->d_name);
            ok = CopyTree(from, to);
        }
        if (dir) closedir(dir);
        return ok;
    }
    FILE *in = fopen(src, "rb"), *out = in ? fopen(dst, "wb") : NULL;
    size_t n;
    while (out && (n = fread(buf, 1, sizeof buf, in)) > 0) fwrite(buf, 1, n, out);
    if (in) fclose(in);
    return out != NULL && fclose(out) == 0;
}

int dll_CreateFRB(const uint16_t *path)
{
    static const char *machineHives[] = { "LocalMachine", "ClassesRoot" };
    char folder[4096], src[4096], dst[4096];
    const char *home = getenv("HOME"), *machine = getenv("MONO_REGISTRY_PATH");
    uint32_t n = 0;
    while (*path && n + 4 < sizeof folder) { /* UTF-16 to UTF-8, "\\" to "/" */
        uint16_t c = *path++;
        if (c == '\\') folder[n++] = '/';
        else if (c < 0x80) folder[n++] = (char)c;
        else if (c < 0x800) { folder[n++] = (char)(0xC0 | c >> 6); folder[n++] = (char)(0x80 | (c & 0x3F)); }
        else { folder[n++] = (char)(0xE0 | c >> 12); folder[n++] = (char)(0x80 | ((c >> 6) & 0x3F)); folder[n++] = (char)(0x80 | (c & 0x3F)); }
    }
    folder[n] = 0;
    snprintf(src, sizeof src, "%s/.mono/registry/CurrentUser", home ? home : ".");
    snprintf(dst, sizeof dst, "%s/CurrentUser", folder);
    if (!CopyTree(src, dst)) return 0;
    for (int i = 0; i < 2; i++) {
        snprintf(src, sizeof src, "%s/%s", machine ? machine : "/etc/mono/registry", machineHives[i]);
        snprintf(dst, sizeof dst, "%s/%s", folder, machineHives[i]);
        struct stat st;
        if (stat(src, &st) == 0 && !CopyTree(src, dst)) return 0;
    }
    return 1;
}
