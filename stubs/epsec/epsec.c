/*
 * Stand-in for the EPSec host library ("EPSec"), the hypervisor side that EPSecLib calls. It is
 * not the host: it answers the calls the program makes and raises guest events read from the
 * event script named by the environment variable EPSEC_EVENTS, printing for each event the file
 * action returned and the context the program set (or the guest cache calls a timer event made).
 *
 * Event script, one event a line, '#' starts a comment:
 *   on VM UUID CONFPATH                   power-on of guest VM (a number; UUID: 32 hex digits)
 *   off VM                                power-off
 *   request VM FILEPATH HASH YYYY MM DD REV   file event with a hash REQUEST (HASH: 64 hex digits)
 *   submit VM FILEPATH HASH YYYY MM DD REV    same with a SUBMIT
 *   heartbeat VM FILEPATH CLIENTID        same with a HEARTBEAT (CLIENTID: 32 hex digits)
 *   plain VM FILEPATH                     file event with no guest context
 *   timer VM                              timer event for the guest
 *   panic                                 panic callback
 *   wait SECONDS                          pause
 * FILEPATH like C:\dir\file.exe: the part before the first backslash is the volume name.
 */
#include <arpa/inet.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

enum {
    EPSEC_SUCCESS = 0, EPSEC_ERROR_ALREADY_SET = 1, EPSEC_ERROR_INVALID_HANDLE = 2,
    EPSEC_ERROR_NOT_INITIALIZED = 8, EPSEC_ERROR_INVALID_PARAMETER = 12, EPSEC_ERROR_BUFFER_TOO_SMALL = 13
};
enum { EPSEC_VM_EVENT_POWER_ON = 0, EPSEC_VM_EVENT_POWER_OFF = 1 };
enum { EPSEC_FILE_EVENT_OPEN = 0, EPSEC_FILE_EVENT_CLOSE = 1 };
enum { MAX_VMS = 256, STRING_HEADER = 4 + sizeof(void *) };

typedef int (*file_cb)(int eventType, uint64_t fileHandle, void *data);
typedef void (*timer_cb)(void *data);
typedef void (*vm_cb)(int eventType, uint64_t vmHandle, void *data);
typedef void (*error_cb)(int error);
typedef void (*panic_cb)(void);

static struct { file_cb file; timer_cb timer; vm_cb vm; error_cb error; panic_cb panic; } handlers;
static int initialized, registered;

static struct { unsigned char uuid[16]; char conf[512]; void *data; } vms[MAX_VMS];

/* The event being raised: its guest, file and context, and what the program answered. */
static struct {
    int vm;
    uint64_t file;
    char volume[64];
    char name[512];
    unsigned char context[64];
    uint32_t contextLength;
    char answer[256];
} cur;

static void answer(const char *text)
{
    size_t used = strlen(cur.answer);
    snprintf(cur.answer + used, sizeof cur.answer - used, " %s", text);
}

static uint64_t vm_handle(int vm) { return 0x1000 + vm; }

static int hex_bytes(const char *hex, unsigned char *out, int count)
{
    if (!hex || (int)strlen(hex) != 2 * count)
        return -1;
    for (int i = 0; i < count; i++)
        if (sscanf(hex + 2 * i, "%2hhx", &out[i]) != 1)
            return -1;
    return 0;
}

/* UTF-16LE copy of an ASCII string; returns the byte count. */
static uint32_t put_utf16(unsigned char *out, const char *text)
{
    uint32_t n = 0;
    for (; *text; text++) {
        out[n++] = (unsigned char)*text;
        out[n++] = 0;
    }
    return n;
}

/* An EPSecString header (byte length, then a pointer to the text) at out. */
static void put_string_header(unsigned char *out, uint32_t length, void *text)
{
    memcpy(out, &length, 4);
    memcpy(out + 4, &text, sizeof text);
}

int EPSecLibInit(uint32_t reqVer, char **names, char **values, uint32_t *highVer)
{
    printf("epsec: init version %u", reqVer);
    for (int i = 0; names && names[i]; i++)
        printf(" %s=%s", names[i], values[i] ? values[i] : "");
    printf("\n");
    fflush(stdout);
    if (highVer)
        *highVer = 1;
    initialized = 1;
    return EPSEC_SUCCESS;
}

static void *run_script(void *path);

int EPSecRegisterHandlers(file_cb file, timer_cb timer, vm_cb vm, error_cb error, panic_cb panic)
{
    if (!initialized)
        return EPSEC_ERROR_NOT_INITIALIZED;
    if (registered)
        return EPSEC_ERROR_ALREADY_SET;
    handlers.file = file;
    handlers.timer = timer;
    handlers.vm = vm;
    handlers.error = error;
    handlers.panic = panic;
    registered = 1;
    printf("epsec: handlers registered\n");
    fflush(stdout);
    const char *script = getenv("EPSEC_EVENTS");
    if (script && *script) {
        pthread_t thread;
        pthread_create(&thread, NULL, run_script, strdup(script));
        pthread_detach(thread);
    }
    return EPSEC_SUCCESS;
}

int EPSecGetVMId(unsigned char *vmId, uint32_t *bytesNeeded)
{
    uint32_t need = 16 + strlen(vms[cur.vm].conf);
    if (!bytesNeeded)
        return EPSEC_ERROR_INVALID_PARAMETER;
    if (!vmId || *bytesNeeded < need) {
        *bytesNeeded = need;
        return EPSEC_ERROR_BUFFER_TOO_SMALL;
    }
    memcpy(vmId, vms[cur.vm].uuid, 16);
    memcpy(vmId + 16, vms[cur.vm].conf, need - 16);
    *bytesNeeded = need;
    return EPSEC_SUCCESS;
}

int EPSecSetVMData(uint64_t vmHandle, void *data)
{
    if (vmHandle < vm_handle(0) || vmHandle >= vm_handle(MAX_VMS))
        return EPSEC_ERROR_INVALID_HANDLE;
    vms[vmHandle - vm_handle(0)].data = data;
    return EPSEC_SUCCESS;
}

int EPSecFileIsODSEvent(uint64_t fileHandle, int *isODSEvent)
{
    if (fileHandle != cur.file)
        return EPSEC_ERROR_INVALID_HANDLE;
    *isODSEvent = 0;
    return EPSEC_SUCCESS;
}

int EPSecFileGetName(uint64_t fileHandle, unsigned char *name, uint32_t *bytesNeeded)
{
    uint32_t need = STRING_HEADER + 2 * strlen(cur.name);
    if (fileHandle != cur.file)
        return EPSEC_ERROR_INVALID_HANDLE;
    if (!name || *bytesNeeded < need) {
        *bytesNeeded = need;
        return EPSEC_ERROR_BUFFER_TOO_SMALL;
    }
    put_string_header(name, need - STRING_HEADER, name + STRING_HEADER);
    put_utf16(name + STRING_HEADER, cur.name);
    *bytesNeeded = need;
    return EPSEC_SUCCESS;
}

/* Windows volume properties: OS, fsType, devType, devCharacteristics, serial, then the name. */
int EPSecFileGetVolumeProperties(uint64_t fileHandle, unsigned char *props, uint32_t *bytesNeeded)
{
    uint32_t need = 32 + STRING_HEADER + 2 * strlen(cur.volume);
    int32_t os = 1;
    uint64_t fsType = 2, devType = 7, devCharacteristics = 0;
    uint32_t serial = 0x1234abcd;
    if (fileHandle != cur.file)
        return EPSEC_ERROR_INVALID_HANDLE;
    if (!props || *bytesNeeded < need) {
        *bytesNeeded = need;
        return EPSEC_ERROR_BUFFER_TOO_SMALL;
    }
    memcpy(props, &os, 4);
    memcpy(props + 4, &fsType, 8);
    memcpy(props + 12, &devType, 8);
    memcpy(props + 20, &devCharacteristics, 8);
    memcpy(props + 28, &serial, 4);
    put_string_header(props + 32, need - 32 - STRING_HEADER, props + 32 + STRING_HEADER);
    put_utf16(props + 32 + STRING_HEADER, cur.volume);
    *bytesNeeded = need;
    return EPSEC_SUCCESS;
}

/* EPSecFileEventContext: a 32-bit length and a pointer, packed. */
int EPSecFileEventGetContext(unsigned char *context, int *contextStatus)
{
    void *ptr = cur.contextLength ? cur.context : NULL;
    memcpy(context, &cur.contextLength, 4);
    memcpy(context + 4, &ptr, sizeof ptr);
    *contextStatus = cur.contextLength ? EPSEC_SUCCESS : EPSEC_ERROR_NOT_INITIALIZED;
    return EPSEC_SUCCESS;
}

static const char *message_types[] = { "REQUEST", "REQUEST_RESPONSE", "SUBMIT", "SUBMIT_RESPONSE",
                                       "HEARTBEAT", "HEARTBEAT_RESPONSE", "NONE" };
static const char *file_results[] = { "UNKOWN", "GOOD", "VOTED", "BAD" };

/* Decodes the response: ContextMessage (version byte, 32-bit type), then the result or the IP. */
int EPSecFileEventSetContext(unsigned char *context)
{
    uint32_t length;
    unsigned char *msg;
    int32_t type, value;
    char text[128];
    memcpy(&length, context, 4);
    memcpy(&msg, context + 4, sizeof msg);
    if (!msg || length < 9)
        return EPSEC_ERROR_INVALID_PARAMETER;
    memcpy(&type, msg + 1, 4);
    memcpy(&value, msg + 5, 4);
    if (type < 0 || type > 6)
        return EPSEC_ERROR_INVALID_PARAMETER;
    if (type == 5 && length >= 25) {
        char ip[INET6_ADDRSTRLEN] = "";
        if (value == 0 || value == 1)
            inet_ntop(value == 0 ? AF_INET : AF_INET6, msg + 9, ip, sizeof ip);
        snprintf(text, sizeof text, "%s %s %s", message_types[type],
                 value == 0 ? "IPv4" : value == 1 ? "IPv6" : "IPvNone", ip);
    } else {
        snprintf(text, sizeof text, "%s %s", message_types[type],
                 value >= 0 && value <= 3 ? file_results[value] : "?");
    }
    answer(text);
    return EPSEC_SUCCESS;
}

int EPSecGuestCacheSetMaxSize(uint32_t size, uint32_t *prevSize)
{
    char text[48];
    if (prevSize)
        *prevSize = 1024;
    snprintf(text, sizeof text, "GuestCacheSetMaxSize(%u)", size);
    answer(text);
    return EPSEC_SUCCESS;
}

int EPSecGuestCachePurge(void)
{
    answer("GuestCachePurge");
    return EPSEC_SUCCESS;
}

static const char *actions[] = { "?", "ALLOW", "DENY", "IGNORE" };

static int guest(const char *vm)
{
    int n = vm ? atoi(vm) : -1;
    return n >= 0 && n < MAX_VMS ? n : -1;
}

/* Raises one script line; returns the text to print, or NULL for a line that raises nothing. */
static int raise_event(char *line)
{
    char *event = strtok(line, " \t\r\n");
    char *arg[8] = { 0 };
    for (int i = 0; i < 8 && event; i++)
        arg[i] = strtok(NULL, " \t\r\n");
    if (!event || event[0] == '#')
        return 0;
    memset(&cur, 0, sizeof cur);
    cur.vm = guest(arg[0]);
    if (!strcmp(event, "wait")) {
        usleep((useconds_t)(atof(arg[0] ? arg[0] : "0") * 1e6));
        return 0;
    }
    if (!strcmp(event, "panic")) {
        printf("epsec: panic\n");
        fflush(stdout);
        handlers.panic();
        return 0;
    }
    if (cur.vm < 0) {
        printf("epsec: bad line: %s\n", event);
        return 0;
    }
    if (!strcmp(event, "on")) {
        if (hex_bytes(arg[1], vms[cur.vm].uuid, 16) || !arg[2]) {
            printf("epsec: bad line: on %s\n", arg[0]);
            return 0;
        }
        snprintf(vms[cur.vm].conf, sizeof vms[cur.vm].conf, "%s", arg[2]);
        handlers.vm(EPSEC_VM_EVENT_POWER_ON, vm_handle(cur.vm), vms[cur.vm].data);
        printf("epsec: on %d %s %s\n", cur.vm, arg[1], arg[2]);
    } else if (!strcmp(event, "off")) {
        handlers.vm(EPSEC_VM_EVENT_POWER_OFF, vm_handle(cur.vm), vms[cur.vm].data);
        printf("epsec: off %d\n", cur.vm);
    } else if (!strcmp(event, "timer")) {
        handlers.timer(vms[cur.vm].data);
        printf("epsec: timer %d ->%s\n", cur.vm, cur.answer[0] ? cur.answer : " (no guest cache call)");
    } else {
        static uint64_t files = 0x100000;
        char *slash = arg[1] ? strchr(arg[1], '\\') : NULL;
        unsigned char *c = cur.context;
        int32_t type = !strcmp(event, "request") ? 0 : !strcmp(event, "submit") ? 2 : !strcmp(event, "heartbeat") ? 4 : -1;
        if (!slash || (type < 0 && strcmp(event, "plain"))) {
            printf("epsec: bad line: %s %s\n", event, arg[0]);
            return 0;
        }
        snprintf(cur.volume, sizeof cur.volume, "%.*s", (int)(slash - arg[1]), arg[1]);
        snprintf(cur.name, sizeof cur.name, "%s", slash);
        c[0] = 1;
        memcpy(c + 1, &type, 4);
        if (type == 0 || type == 2) {
            uint32_t rev = arg[6] ? strtoul(arg[6], NULL, 10) : 0;
            if (hex_bytes(arg[2], c + 5, 32) || !arg[5]) {
                printf("epsec: bad line: %s %s\n", event, arg[0]);
                return 0;
            }
            memcpy(c + 37, &rev, 4);
            c[41] = (unsigned char)atoi(arg[4]);
            c[42] = (unsigned char)atoi(arg[5]);
            c[43] = (unsigned char)(atoi(arg[3]) - 1900);
            cur.contextLength = 44;
        } else if (type == 4) {
            if (hex_bytes(arg[2], c + 5, 16)) {
                printf("epsec: bad line: %s %s\n", event, arg[0]);
                return 0;
            }
            cur.contextLength = 21;
        }
        cur.file = ++files;
        int action = handlers.file(EPSEC_FILE_EVENT_OPEN, cur.file, vms[cur.vm].data);
        printf("epsec: %s %d %s -> %s%s\n", event, cur.vm, arg[1], action >= 1 && action <= 3 ? actions[action] : "?",
               cur.answer[0] ? cur.answer : " (no context set)");
    }
    fflush(stdout);
    return 0;
}

static void *run_script(void *path)
{
    FILE *script = fopen(path, "r");
    char line[1024];
    if (!script) {
        printf("epsec: cannot read event script %s\n", (char *)path);
        fflush(stdout);
        return NULL;
    }
    while (fgets(line, sizeof line, script))
        raise_event(line);
    fclose(script);
    printf("epsec: event script done\n");
    fflush(stdout);
    return NULL;
}
