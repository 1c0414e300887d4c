/*
 * Stand-in for the registry watcher's driver library (RRCHelper.dll), a device that can't be had
 * here: the four calls the watcher makes, for Mono (mapped by RRCsrv.exe.config). It reports the
 * registry changes it is fed: each line appended, while listening, to the file named by
 * RRCHELPER_FEED (default "RRCHelper.feed" in the working folder) is one change, tab-separated:
 *   kernel key path, process id, event type, record type, data type, value name, data, process name
 * Data of string types is text; of DWORD and QWORD types a number; of other types hex bytes.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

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
