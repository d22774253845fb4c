/*
 * Stand-in for the native KRShmq shared-memory queue library (KRShmq.dll) that 004_KRTrackReportModule calls
 * through DllImport("KRShmq") (KRReportDataCppWrapper); built as libKRShmq.so on Linux, and into the
 * KRInstallExternal stand-in. Each named queue is a POSIX shared memory object (/dev/shm/KRShmq.<name>) holding
 * a ring of IPC_MSG slots, a process-shared robust mutex and a semaphore counting the waiting messages, so two
 * processes talk through it. A process receives on the queue it created; sending to a queue that nobody has
 * created yet makes it, so the messages wait there for their receiver.
 */
#define _GNU_SOURCE
#include "KRShmq.h"

#include <errno.h>
#include <fcntl.h>
#include <pthread.h>
#include <semaphore.h>
#include <signal.h>
#include <stdio.h>
#include <string.h>
#include <sys/mman.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

#define KR_SHMQ_SLOTS 64
#define KR_SHMQ_MAGIC 0x4B52514Du
#define KR_SHMQ_MAX_OPEN 16

typedef struct
{
    uint32_t magic; /* written last by the process that made the object */
    int32_t owner;  /* pid of the process that called KR_SHMQ_Create on it, 0 while none has */
    pthread_mutex_t lock;
    sem_t items;
    uint32_t head;
    uint32_t count;
    IPC_MSG slots[KR_SHMQ_SLOTS];
} shmq_shared;

static pthread_mutex_t s_lock = PTHREAD_MUTEX_INITIALIZER;
static struct
{
    char name[256];
    shmq_shared *q;
} s_open[KR_SHMQ_MAX_OPEN];
static int s_openCount;
static shmq_shared *s_own;
static uint16_t s_ownName[256];

static void shm_path(const char *name, char *out, size_t size)
{
    snprintf(out, size, "/KRShmq.%.255s", name);
}

static void to_utf16(const char *s, uint16_t *out, size_t cap)
{
    const unsigned char *p = (const unsigned char *)s;
    size_t n = 0;
    while (*p && n + 2 < cap)
    {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= 0xFF >> (more ? more + 2 : 0);
        for (; more > 0 && (*p & 0xC0) == 0x80; more--)
        {
            c = (c << 6) | (*p++ & 0x3F);
        }
        if (c >= 0x10000)
        {
            c -= 0x10000;
            out[n++] = (uint16_t)(0xD800 | (c >> 10));
            c = 0xDC00 | (c & 0x3FF);
        }
        out[n++] = (uint16_t)c;
    }
    out[n] = 0;
}

/* Maps the queue called name, making it when it does not exist yet. Called with s_lock held. */
static shmq_shared *open_queue(const char *name)
{
    for (int i = 0; i < s_openCount; i++)
    {
        if (strcmp(s_open[i].name, name) == 0)
        {
            return s_open[i].q;
        }
    }
    if (s_openCount == KR_SHMQ_MAX_OPEN || strlen(name) >= sizeof(s_open[0].name) - 8)
    {
        return NULL;
    }

    char path[300];
    shm_path(name, path, sizeof(path));
    int made = 1;
    int fd = shm_open(path, O_RDWR | O_CREAT | O_EXCL, 0600);
    if (fd < 0 && errno == EEXIST)
    {
        made = 0;
        fd = shm_open(path, O_RDWR, 0600);
    }
    if (fd < 0)
    {
        return NULL;
    }
    if (made && ftruncate(fd, sizeof(shmq_shared)) != 0)
    {
        close(fd);
        shm_unlink(path);
        return NULL;
    }
    /* the process that made it may still be sizing it */
    struct stat st;
    for (int i = 0; !made && i < 1000 && (fstat(fd, &st) != 0 || st.st_size < (off_t)sizeof(shmq_shared)); i++)
    {
        usleep(1000);
    }
    shmq_shared *q = mmap(NULL, sizeof(shmq_shared), PROT_READ | PROT_WRITE, MAP_SHARED, fd, 0);
    close(fd);
    if (q == MAP_FAILED)
    {
        return NULL;
    }
    if (made)
    {
        pthread_mutexattr_t attr;
        pthread_mutexattr_init(&attr);
        pthread_mutexattr_setpshared(&attr, PTHREAD_PROCESS_SHARED);
        pthread_mutexattr_setrobust(&attr, PTHREAD_MUTEX_ROBUST);
        pthread_mutex_init(&q->lock, &attr);
        pthread_mutexattr_destroy(&attr);
        sem_init(&q->items, 1, 0);
        __atomic_store_n(&q->magic, KR_SHMQ_MAGIC, __ATOMIC_RELEASE);
    }
    for (int i = 0; i < 1000 && __atomic_load_n(&q->magic, __ATOMIC_ACQUIRE) != KR_SHMQ_MAGIC; i++)
    {
        usleep(1000);
    }
    if (__atomic_load_n(&q->magic, __ATOMIC_ACQUIRE) != KR_SHMQ_MAGIC)
    {
        munmap(q, sizeof(shmq_shared));
        return NULL;
    }
    snprintf(s_open[s_openCount].name, sizeof(s_open[0].name), "%s", name);
    s_open[s_openCount++].q = q;
    return q;
}

static int lock_queue(shmq_shared *q)
{
    int result = pthread_mutex_lock(&q->lock);
    if (result == EOWNERDEAD)
    {
        /* a process was killed while holding it (the helper is ended with SIGKILL) */
        result = pthread_mutex_consistent(&q->lock);
    }
    return result;
}

int KR_SHMQ_Create(const char *queueName)
{
    if (queueName == NULL || *queueName == 0)
    {
        return ERROR_MQ_PARAM;
    }
    pthread_mutex_lock(&s_lock);
    shmq_shared *q = open_queue(queueName);
    if (q != NULL)
    {
        __atomic_store_n(&q->owner, (int32_t)getpid(), __ATOMIC_RELEASE);
        to_utf16(queueName, s_ownName, 256);
        __atomic_store_n(&s_own, q, __ATOMIC_RELEASE);
    }
    pthread_mutex_unlock(&s_lock);
    return q != NULL ? ERROR_MQ_OK : ERROR_MQ_SYSTEM;
}

int KR_SHMQ_Send(const char *queueName, uint64_t id, uint64_t type, const void *data, int dataLen)
{
    if (queueName == NULL || *queueName == 0 || dataLen < 0 || dataLen > KR_SHMQ_DATA_SIZE || (data == NULL && dataLen > 0))
    {
        return ERROR_MQ_PARAM;
    }
    uint16_t from[256];
    pthread_mutex_lock(&s_lock);
    shmq_shared *q = open_queue(queueName);
    memcpy(from, s_ownName, sizeof(from));
    pthread_mutex_unlock(&s_lock);
    if (q == NULL || lock_queue(q) != 0)
    {
        return ERROR_MQ_SYSTEM;
    }
    int result = ERROR_MQ_FULL;
    if (q->count < KR_SHMQ_SLOTS)
    {
        IPC_MSG *msg = &q->slots[(q->head + q->count) % KR_SHMQ_SLOTS];
        msg->Id = (uint32_t)id;
        msg->Type = (uint32_t)type;
        msg->SendTime = (uint32_t)time(NULL);
        msg->RecvTime = 0;
        memcpy(msg->szFrom, from, sizeof(from));
        msg->nDataLen = (uint32_t)dataLen;
        if (dataLen > 0)
        {
            memcpy(msg->Data, data, (size_t)dataLen);
        }
        q->count++;
        result = ERROR_MQ_OK;
    }
    pthread_mutex_unlock(&q->lock);
    if (result == ERROR_MQ_OK)
    {
        sem_post(&q->items);
    }
    return result;
}

int KR_SHMQ_Recv(IPC_MSG *msg, int timeout)
{
    shmq_shared *q = __atomic_load_n(&s_own, __ATOMIC_ACQUIRE);
    if (msg == NULL)
    {
        return ERROR_MQ_PARAM;
    }
    if (q == NULL)
    {
        return ERROR_MQ_NO_QUEUE;
    }
    struct timespec until;
    clock_gettime(CLOCK_REALTIME, &until);
    until.tv_sec += timeout / 1000;
    until.tv_nsec += (long)(timeout % 1000) * 1000000L;
    if (until.tv_nsec >= 1000000000L)
    {
        until.tv_sec++;
        until.tv_nsec -= 1000000000L;
    }
    int waited;
    while ((waited = sem_timedwait(&q->items, &until)) != 0 && errno == EINTR)
    {
    }
    if (waited != 0)
    {
        return errno == ETIMEDOUT ? ERROR_MQ_TIMEOUT : ERROR_MQ_SYSTEM;
    }
    if (lock_queue(q) != 0)
    {
        sem_post(&q->items);
        return ERROR_MQ_SYSTEM;
    }
    *msg = q->slots[q->head];
    q->head = (q->head + 1) % KR_SHMQ_SLOTS;
    q->count--;
    pthread_mutex_unlock(&q->lock);
    msg->RecvTime = (uint32_t)time(NULL);
    return ERROR_MQ_OK;
}

/* At exit a process takes away the names of its own queues and of those whose owner is gone or never came. */
__attribute__((destructor)) static void unlink_queues(void)
{
    pthread_mutex_lock(&s_lock);
    for (int i = 0; i < s_openCount; i++)
    {
        pid_t owner = __atomic_load_n(&s_open[i].q->owner, __ATOMIC_ACQUIRE);
        if (owner == 0 || owner == getpid() || (kill(owner, 0) != 0 && errno == ESRCH))
        {
            char path[300];
            shm_path(s_open[i].name, path, sizeof(path));
            shm_unlink(path);
        }
    }
    pthread_mutex_unlock(&s_lock);
}
