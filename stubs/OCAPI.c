/*
 * Stand-in for the controller's native OCAPI.dll, which is not here. Built with gcc as
 * libOCAPI.so beside OCAPIServer.exe, where Mono loads it for "OCAPI.dll". It holds only the
 * entries that OCAPIServer imports, by their ordinal names, and a way to raise controller events.
 * The controller's kernel is not rebuilt: KrnlAPI echoes its input.
 */
#include <pthread.h>
#include <stdio.h>
#include <string.h>

typedef void (*RawCncEventHandler)(void *lpParam, int nEventID, int nParam);

int OCAPILocalInit(void) __asm__("\"#402\"");
int NcAdvise(RawCncEventHandler lpfnListener, void *objLink, int *lpdwCookie) __asm__("\"#39\"");
int NcUnadvise(int dwCookie) __asm__("\"#40\"");
int KrnlAPI(int dwCode, const unsigned char *pBufferIn, int dwSizeIn, unsigned char *pBufferOut, int dwSizeOut) __asm__("\"#91\"");
void OCAPIRaiseEvent(int nEventID, int nParam);

#define MAX_ADVISE 64

/* The cookie of a listener is its slot index plus one. */
static struct
{
    RawCncEventHandler lpfnListener;
    void *objLink;
} g_Advise[MAX_ADVISE];
static pthread_mutex_t g_AdviseLock = PTHREAD_MUTEX_INITIALIZER;

int NcAdvise(RawCncEventHandler lpfnListener, void *objLink, int *lpdwCookie)
{
    int i;
    pthread_mutex_lock(&g_AdviseLock);
    for (i = 0; i < MAX_ADVISE && g_Advise[i].lpfnListener != NULL; i++)
        ;
    if (i < MAX_ADVISE)
    {
        g_Advise[i].lpfnListener = lpfnListener;
        g_Advise[i].objLink = objLink;
        *lpdwCookie = i + 1;
    }
    pthread_mutex_unlock(&g_AdviseLock);
    return i < MAX_ADVISE ? 0 : -1;
}

int NcUnadvise(int dwCookie)
{
    if (dwCookie < 1 || dwCookie > MAX_ADVISE)
        return -1;
    pthread_mutex_lock(&g_AdviseLock);
    g_Advise[dwCookie - 1].lpfnListener = NULL;
    pthread_mutex_unlock(&g_AdviseLock);
    return 0;
}

/* Calls every advised listener under the lock, so none is called once NcUnadvise returns. */
void OCAPIRaiseEvent(int nEventID, int nParam)
{
    int i;
    pthread_mutex_lock(&g_AdviseLock);
    for (i = 0; i < MAX_ADVISE; i++)
    {
        if (g_Advise[i].lpfnListener != NULL)
            g_Advise[i].lpfnListener(g_Advise[i].objLink, nEventID, nParam);
    }
    pthread_mutex_unlock(&g_AdviseLock);
}

int KrnlAPI(int dwCode, const unsigned char *pBufferIn, int dwSizeIn, unsigned char *pBufferOut, int dwSizeOut)
{
    int nSize = dwSizeIn < dwSizeOut ? dwSizeIn : dwSizeOut;
    if (nSize <= 0)
        return 0;
    memcpy(pBufferOut, pBufferIn, nSize);
    return nSize;
}

/* Each line "eventID param" on standard input raises that event. */
static void *EventInputRoutine(void *lpParam)
{
    char szLine[128];
    int nEventID, nParam;
    while (fgets(szLine, sizeof szLine, stdin) != NULL)
    {
        if (sscanf(szLine, "%d %d", &nEventID, &nParam) == 2)
            OCAPIRaiseEvent(nEventID, nParam);
    }
    return NULL;
}

int OCAPILocalInit(void)
{
    pthread_t thread;
    if (pthread_create(&thread, NULL, EventInputRoutine, NULL) != 0)
        return -1;
    pthread_detach(thread);
    return 0;
}
