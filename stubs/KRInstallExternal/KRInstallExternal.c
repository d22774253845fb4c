/*
 * Stand-in for KRInstallExternal.exe, the helper program that 004_KRTrackReportModule (KRReportDataCppWrapper)
 * starts and talks to over KRShmq; built with gcc (with the KRShmq stand-in) as an executable named
 * KRInstallExternal.exe. It reads its settings from the Base64 JSON argument, receives on the queue
 * "KRIPCExternal<uuid>", answers each heartbeat (1018) on "KRIPCSDK<uuid>" and, in place of storing and uploading
 * the tracking data, appends each event message sent to all reporters (1036) as one line to track_events.jsonl
 * under db_path and kurodata_db_path (paths that end with a separator). It runs until killed, or until the
 * process that started it is gone.
 */
#include "../KRShmq/KRShmq.h"

#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define MSG_EXTERNAL_HEARTBEAT_DATA 1018
#define MSG_REPORT_ALL_DATA 1036
#define PATH_SIZE 4096

static int base64_decode(const char *in, char *out, size_t cap)
{
    static const char table[] = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/";
    size_t n = 0;
    uint32_t acc = 0;
    int bits = 0;
    for (; *in && *in != '='; in++)
    {
        const char *p = strchr(table, *in);
        if (p == NULL || n + 1 >= cap)
        {
            return -1;
        }
        acc = (acc << 6) | (uint32_t)(p - table);
        bits += 6;
        if (bits >= 8)
        {
            bits -= 8;
            out[n++] = (char)(acc >> bits);
        }
    }
    out[n] = 0;
    return (int)n;
}

static unsigned hex4(const char *p)
{
    char digits[5] = { p[0], p[1], p[2], p[3], 0 };
    return (unsigned)strtoul(digits, NULL, 16);
}

/* Copies the string value of "key" in the flat JSON object into out, as UTF-8. */
static int json_string(const char *json, const char *key, char *out, size_t cap)
{
    char pattern[64];
    snprintf(pattern, sizeof(pattern), "\"%s\":\"", key);
    const char *p = strstr(json, pattern);
    if (p == NULL)
    {
        return -1;
    }
    p += strlen(pattern);
    size_t n = 0;
    while (*p && *p != '"' && n + 5 < cap)
    {
        unsigned c = (unsigned char)*p++;
        if (c == '\\' && *p == 'u' && strlen(p) >= 5)
        {
            c = hex4(p + 1);
            p += 5;
            if (c >= 0xD800 && c < 0xDC00 && p[0] == '\\' && p[1] == 'u' && strlen(p) >= 6)
            {
                c = 0x10000 + ((c - 0xD800) << 10) + (hex4(p + 2) - 0xDC00);
                p += 6;
            }
            if (c >= 0x10000)
            {
                out[n++] = (char)(0xF0 | (c >> 18));
                out[n++] = (char)(0x80 | ((c >> 12) & 0x3F));
            }
            else if (c >= 0x800)
            {
                out[n++] = (char)(0xE0 | (c >> 12));
            }
            if (c >= 0x80)
            {
                out[n++] = (char)((c >= 0x800 ? 0x80 : 0xC0) | ((c >> 6) & 0x3F));
                c = 0x80 | (c & 0x3F);
            }
        }
        else if (c == '\\' && *p)
        {
            c = (unsigned char)*p++;
            c = c == 'n' ? '\n' : c == 'r' ? '\r' : c == 't' ? '\t' : c == 'b' ? '\b' : c == 'f' ? '\f' : c;
        }
        out[n++] = (char)c;
    }
    out[n] = 0;
    return *p == '"' ? 0 : -1;
}

int main(int argc, char **argv)
{
    static char json[16384], uuid[128], dbPaths[2][PATH_SIZE], file[PATH_SIZE + 32];
    static char inQueue[192], outQueue[192];
    static IPC_MSG msg;

    if (argc < 2 || base64_decode(argv[1], json, sizeof(json)) < 0 || json_string(json, "uuid", uuid, sizeof(uuid)) != 0)
    {
        fprintf(stderr, "KRInstallExternal: no valid settings argument\n");
        return 1;
    }
    json_string(json, "db_path", dbPaths[0], PATH_SIZE);
    json_string(json, "kurodata_db_path", dbPaths[1], PATH_SIZE);
    snprintf(inQueue, sizeof(inQueue), "KRIPCExternal%s", uuid);
    snprintf(outQueue, sizeof(outQueue), "KRIPCSDK%s", uuid);
    if (KR_SHMQ_Create(inQueue) != ERROR_MQ_OK)
    {
        fprintf(stderr, "KRInstallExternal: can't create queue %s\n", inQueue);
        return 2;
    }

    pid_t parent = getppid();
    while (getppid() == parent)
    {
        if (KR_SHMQ_Recv(&msg, 200) != ERROR_MQ_OK)
        {
            continue;
        }
        size_t len = msg.nDataLen < KR_SHMQ_DATA_SIZE ? msg.nDataLen : KR_SHMQ_DATA_SIZE;
        if (msg.Id == MSG_EXTERNAL_HEARTBEAT_DATA)
        {
            KR_SHMQ_Send(outQueue, MSG_EXTERNAL_HEARTBEAT_DATA, 0, msg.Data, (int)len);
        }
        else if (msg.Id == MSG_REPORT_ALL_DATA)
        {
            for (int i = 0; i < 2; i++)
            {
                if (dbPaths[i][0] == 0)
                {
                    continue;
                }
                snprintf(file, sizeof(file), "%.4095strack_events.jsonl", dbPaths[i]);
                FILE *f = fopen(file, "a");
                if (f == NULL)
                {
                    fprintf(stderr, "KRInstallExternal: can't write %s\n", file);
                    continue;
                }
                fwrite(msg.Data, 1, len, f);
                fputc('\n', f);
                fclose(f);
            }
        }
    }
    return 0;
}
