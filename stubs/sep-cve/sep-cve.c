/*
 * Stand-in for the CVE plugin library ("sep-cve"), the console reporting side that CIPluginLib
 * calls. It hands out a handle, calls the registered opstate callback every CVE_OPSTATE_SECONDS
 * seconds (default 10), prints each op state it is given, and shuts down on PrepareDestroy and
 * Destroy.
 */
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <unistd.h>

enum { CVE_SUCCESS = 0, CVE_BAD_HANDLE = 1, CVE_FAILED = 2 };

typedef int (*opstate_cb)(void *handle);

typedef struct { char id[33]; } cve_gvm;

typedef struct {
    opstate_cb callback;
    pthread_t thread;
    int running;
    int stopping;
    pthread_mutex_t lock;
    pthread_cond_t wake;
} cve_plugin;

static void *opstate_loop(void *arg)
{
    cve_plugin *p = arg;
    const char *env = getenv("CVE_OPSTATE_SECONDS");
    int seconds = env && atoi(env) > 0 ? atoi(env) : 10;
    pthread_mutex_lock(&p->lock);
    while (!p->stopping) {
        struct timespec until;
        clock_gettime(CLOCK_REALTIME, &until);
        until.tv_sec += seconds;
        while (!p->stopping && pthread_cond_timedwait(&p->wake, &p->lock, &until) == 0)
            ;
        if (p->stopping)
            break;
        pthread_mutex_unlock(&p->lock);
        int ok = p->callback(p);
        printf("cve: opstate request answered %s\n", ok ? "true" : "false");
        fflush(stdout);
        pthread_mutex_lock(&p->lock);
    }
    pthread_mutex_unlock(&p->lock);
    return NULL;
}

void *LoadPlugin(void)
{
    cve_plugin *p = calloc(1, sizeof *p);
    pthread_mutex_init(&p->lock, NULL);
    pthread_cond_init(&p->wake, NULL);
    printf("cve: plugin loaded\n");
    fflush(stdout);
    return p;
}

int cve_SetOpstateRequestCallback(void *handle, opstate_cb callback)
{
    cve_plugin *p = handle;
    if (!p || !callback || p->running)
        return p ? CVE_FAILED : CVE_BAD_HANDLE;
    p->callback = callback;
    p->running = pthread_create(&p->thread, NULL, opstate_loop, p) == 0;
    return p->running ? CVE_SUCCESS : CVE_FAILED;
}

int cve_SetVSICOpstate(void *handle, int cacheSize, int requests, int submits, int gvmCount, cve_gvm *gvms)
{
    if (!handle)
        return CVE_BAD_HANDLE;
    printf("cve: opstate cache=%d requests=%d submits=%d gvms=%d", cacheSize, requests, submits, gvmCount);
    for (int i = 0; i < gvmCount; i++)
        printf(" %.32s", gvms[i].id);
    printf("\n");
    fflush(stdout);
    return CVE_SUCCESS;
}

int PrepareDestroy(void *handle)
{
    cve_plugin *p = handle;
    if (!p)
        return CVE_BAD_HANDLE;
    pthread_mutex_lock(&p->lock);
    p->stopping = 1;
    pthread_cond_broadcast(&p->wake);
    pthread_mutex_unlock(&p->lock);
    printf("cve: shutdown started\n");
    fflush(stdout);
    return CVE_SUCCESS;
}

int Destroy(void *handle)
{
    cve_plugin *p = handle;
    if (!p)
        return CVE_BAD_HANDLE;
    if (p->running)
        pthread_join(p->thread, NULL);
    free(p);
    printf("cve: destroyed\n");
    fflush(stdout);
    return CVE_SUCCESS;
}
