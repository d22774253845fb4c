/*
 * Stand-in for the native CrashSight64 crash-report SDK (CrashSight64.dll) that 003_KRCrashReportModule calls
 * through DllImport("CrashSight64") (KRCrashSight); built as libCrashSight64.so on Linux. It exports the functions
 * of KRCrashSight that the module calls, with their arguments (UTF-8 strings, UTF-16 for the ...W paths, 4-byte BOOLs). In place of
 * uploading to the crash server, once initialised it writes each reported exception to
 * <workspace>/CrashSight/report_<time>_<n>.txt and appends each printed log line to
 * <workspace>/CrashSight/CrashSight.log (the current folder stands for an unset workspace); in debug mode it also
 * echoes them to stderr.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>

#define TEXT_SIZE 4096

static pthread_mutex_t s_lock = PTHREAD_MUTEX_INITIALIZER;
static char s_serverUrl[TEXT_SIZE], s_appId[256], s_userId[256], s_version[256];
static char s_workspace[TEXT_SIZE] = ".", s_logFiles[TEXT_SIZE];
static int s_debug, s_logLevel, s_reportCount;

static void set_text(char *dest, size_t size, const char *value)
{
    pthread_mutex_lock(&s_lock);
    snprintf(dest, size, "%s", value != NULL ? value : "");
    pthread_mutex_unlock(&s_lock);
}

static void set_text_w(char *dest, size_t size, const uint16_t *value)
{
    pthread_mutex_lock(&s_lock);
    size_t n = 0;
    for (; value != NULL && *value && n + 5 < size; value++)
    {
        uint32_t c = *value;
        if (c >= 0xD800 && c < 0xDC00 && value[1] >= 0xDC00 && value[1] < 0xE000)
        {
            c = 0x10000 + ((c - 0xD800) << 10) + (*++value - 0xDC00);
        }
        if (c < 0x80)
        {
            dest[n++] = (char)c;
            continue;
        }
        int more = c >= 0x10000 ? 3 : c >= 0x800 ? 2 : 1;
        dest[n++] = (char)((0xF0 << (3 - more)) | (c >> (6 * more)));
        while (more-- > 0)
        {
            dest[n++] = (char)(0x80 | ((c >> (6 * more)) & 0x3F));
        }
    }
    dest[n] = 0;
    pthread_mutex_unlock(&s_lock);
}

/* Opens a file in <workspace>/CrashSight; called with s_lock held. */
static FILE *open_output(const char *name, const char *mode)
{
    char path[TEXT_SIZE + 64];
    snprintf(path, sizeof(path), "%s/CrashSight", s_workspace);
    mkdir(path, 0755);
    snprintf(path, sizeof(path), "%s/CrashSight/%s", s_workspace, name);
    FILE *f = fopen(path, mode);
    if (f == NULL && s_debug)
    {
        fprintf(stderr, "[CrashSight] can't write %s\n", path);
    }
    return f;
}

void CS_ConfigCrashServerUrl(const char *crashServerUrl)
{
    set_text(s_serverUrl, sizeof(s_serverUrl), crashServerUrl);
}

void CS_InitWithAppId(const char *appId)
{
    set_text(s_appId, sizeof(s_appId), appId);
}

void CS_SetUserId(const char *userId)
{
    set_text(s_userId, sizeof(s_userId), userId);
}

void CS_SetAppVersion(const char *appVersion)
{
    set_text(s_version, sizeof(s_version), appVersion);
}

void CS_SetWorkSpaceW(const uint16_t *workspace)
{
    set_text_w(s_workspace, sizeof(s_workspace), workspace);
}

void CS_ConfigDebugMode(int32_t enable)
{
    s_debug = enable != 0;
}

void CS_SetCustomLogDirW(const uint16_t *logPaths)
{
    set_text_w(s_logFiles, sizeof(s_logFiles), logPaths);
}

void CS_ConfigCrashReporter(int logLevel)
{
    s_logLevel = logLevel;
}

void CS_ReportExceptionW(int type, const char *name, const char *message, const char *stackTrace, const char *extras,
    int32_t isAsync, const uint16_t *errorAttachPath)
{
    char attach[TEXT_SIZE], file[64];
    set_text_w(attach, sizeof(attach), errorAttachPath);
    pthread_mutex_lock(&s_lock);
    snprintf(file, sizeof(file), "report_%lld_%d.txt", (long long)time(NULL), ++s_reportCount);
    FILE *f = s_appId[0] != 0 ? open_output(file, "w") : NULL;
    if (f != NULL)
    {
        fprintf(f, "app_id: %s\nversion: %s\nuser_id: %s\nserver_url: %s\ntype: %d\nasync: %d\n",
            s_appId, s_version, s_userId, s_serverUrl, type, isAsync != 0);
        fprintf(f, "name: %s\nmessage: %s\nextras: %s\nattach: %s\nlog_files: %s\nstack:\n%s\n",
            name, message, extras, attach, s_logFiles, stackTrace);
        fclose(f);
        if (s_debug)
        {
            fprintf(stderr, "[CrashSight] reported %s: %s\n", name, message);
        }
    }
    pthread_mutex_unlock(&s_lock);
}

void CS_PrintLog(int level, const char *tag, const char *format, const char *arg)
{
    pthread_mutex_lock(&s_lock);
    FILE *f = s_appId[0] != 0 && level >= s_logLevel ? open_output("CrashSight.log", "a") : NULL;
    if (f != NULL)
    {
        fprintf(f, "[%lld][%d][%s] ", (long long)time(NULL), level, tag);
        fprintf(f, format, arg);
        fputc('\n', f);
        fclose(f);
        if (s_debug)
        {
            fprintf(stderr, "[CrashSight][%d][%s] ", level, tag);
            fprintf(stderr, format, arg);
            fputc('\n', stderr);
        }
    }
    pthread_mutex_unlock(&s_lock);
}
