/* Stand-in for a Windows event object: the handle that kernel32.c hands out and that ftd2xx.c
   signals when the device's reply arrives. Shared by the two native stand-ins in this folder. */
#ifndef STUB_EVENT_H
#define STUB_EVENT_H

#include <pthread.h>

typedef struct {
    pthread_mutex_t lock;
    pthread_cond_t cond;
    int manual_reset;
    int signalled;
} stub_event;

static void stub_event_set(stub_event *e)
{
    pthread_mutex_lock(&e->lock);
    e->signalled = 1;
    pthread_cond_broadcast(&e->cond);
    pthread_mutex_unlock(&e->lock);
}

#endif
