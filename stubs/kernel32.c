/* Stand-in for the Windows kernel32.dll calls that FT232BM and Controller import: CreateEvent,
   SetEvent, WaitForSingleObject and Beep. Built as kernel32.dll.so and Kernel32.dll.so. */
#include <stdint.h>
#include <stdlib.h>
#include <time.h>
#include <errno.h>
#include <unistd.h>
#include "event.h"

#define WAIT_OBJECT_0 0
#define WAIT_TIMEOUT 0x102

void *CreateEvent(void *attributes, int manual_reset, int initial_state, const char *name)
{
    stub_event *e = calloc(1, sizeof *e);
    pthread_condattr_t attr;

    (void)attributes;
    (void)name;
    if (!e)
        return NULL;
    pthread_mutex_init(&e->lock, NULL);
    pthread_condattr_init(&attr);
    pthread_condattr_setclock(&attr, CLOCK_MONOTONIC);
    pthread_cond_init(&e->cond, &attr);
    pthread_condattr_destroy(&attr);
    e->manual_reset = manual_reset;
    e->signalled = initial_state;
    return e;
}

int SetEvent(void *handle)
{
    if (!handle)
        return 0;
    stub_event_set(handle);
    return 1;
}

int64_t WaitForSingleObject(void *handle, int32_t milliseconds)
{
    stub_event *e = handle;
    struct timespec deadline;
    int64_t result = WAIT_OBJECT_0;

    clock_gettime(CLOCK_MONOTONIC, &deadline);
    deadline.tv_sec += milliseconds / 1000;
    deadline.tv_nsec += (long)(milliseconds % 1000) * 1000000L;
    if (deadline.tv_nsec >= 1000000000L) {
        deadline.tv_sec++;
        deadline.tv_nsec -= 1000000000L;
    }

    pthread_mutex_lock(&e->lock);
    while (!e->signalled && result == WAIT_OBJECT_0) {
        if (milliseconds == -1)
            pthread_cond_wait(&e->cond, &e->lock);
        else if (pthread_cond_timedwait(&e->cond, &e->lock, &deadline) == ETIMEDOUT && !e->signalled)
            result = WAIT_TIMEOUT;
    }
    if (result == WAIT_OBJECT_0 && !e->manual_reset)
        e->signalled = 0;
    pthread_mutex_unlock(&e->lock);
    return result;
}

int Beep(int frequency, int milliseconds)
{
    (void)frequency;
    usleep((useconds_t)milliseconds * 1000);
    return 1;
}
