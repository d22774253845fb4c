/*
 * Stand-in for the native KRShmq shared-memory queue library (KRShmq.dll), which can't be had here.
 * Declares what 004_KRTrackReportModule (KRReportDataCppWrapper) and the KRInstallExternal stand-in call:
 * named queues between processes with create, send and receive (with a timeout), and the IPC_MSG layout
 * the module marshals (Pack = 1, szFrom as 256 UTF-16 units, 10,772 bytes in all).
 */
#ifndef KR_SHMQ_H
#define KR_SHMQ_H

#include <stdint.h>

#define ERROR_MQ_OK 0
#define ERROR_MQ_PARAM 1
#define ERROR_MQ_SYSTEM 2
#define ERROR_MQ_FULL 3
#define ERROR_MQ_NO_QUEUE 4
#define ERROR_MQ_TIMEOUT 5

#define KR_SHMQ_DATA_SIZE 10240

#pragma pack(push, 1)
typedef struct
{
    uint32_t Id;
    uint32_t Type;
    uint32_t SendTime;
    uint32_t RecvTime;
    uint16_t szFrom[256];
    uint32_t nDataLen;
    uint8_t Data[KR_SHMQ_DATA_SIZE];
} IPC_MSG;
#pragma pack(pop)

/* Creates (or opens) the named queue and makes it the one this process receives from. */
int KR_SHMQ_Create(const char *queueName);
/* Puts a message into the named queue, creating it if its owner has not yet. */
int KR_SHMQ_Send(const char *queueName, uint64_t id, uint64_t type, const void *data, int dataLen);
/* Takes the oldest message from this process's queue, waiting at most timeout ms. */
int KR_SHMQ_Recv(IPC_MSG *msg, int timeout);

#endif
