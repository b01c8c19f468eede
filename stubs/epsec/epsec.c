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
 * A file event line may end with fields that the file queries answer with:
 *   owner=SID group=SID writer=PID,SID,IMAGE acl=FLAGS,DACLCRC,DACLLEN,SACLCRC,SACLLEN dos=NAME[,NAME...]
 * File events while an ODS runs (from EPSecODSStart or EPSecODSStartWithAttrs on) are ODS events.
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
    EPSEC_ERROR_UNSUCCESSFUL = 6, EPSEC_ERROR_NOT_INITIALIZED = 8, EPSEC_ERROR_INVALID_PARAMETER = 12,
    EPSEC_ERROR_BUFFER_TOO_SMALL = 13, EPSEC_ERROR_ODS_BAD_MAX_PAUSE = 16, EPSEC_ERROR_INVALID_PATH = 19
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
    char owner[128], group[128], writerSid[128], writerImage[256], dos[512];
    uint32_t writerPid, acl[5];
    int ods;
} cur;

/* EPSecString and the structs built of it, as the C# side marshals them (packed). */
typedef struct __attribute__((packed)) { uint32_t length; unsigned char *buffer; } epsec_string;
typedef struct __attribute__((packed)) { epsec_string name, value; } string_attr;
typedef struct __attribute__((packed)) { epsec_string path; int32_t recursive; int32_t status; } path_rule;

static volatile int odsRunning;
static string_attr odsAttrs[16];
static uint16_t numOdsAttrs;
static int oaMode;
static uint32_t filterRulesIds;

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
    *isODSEvent = cur.ods;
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

/* Copies an EPSecString's UTF-16 text (length in bytes) as ASCII. */
static void ascii(char *out, size_t size, const epsec_string *text)
{
    size_t n = 0;
    for (uint32_t i = 0; text->buffer && i + 1 < text->length && n + 1 < size; i += 2)
        out[n++] = (char)text->buffer[i];
    out[n] = 0;
}

static epsec_string copy_string(const epsec_string *text)
{
    epsec_string copy = { text->length, malloc(text->length ? text->length : 1) };
    if (text->length)
        memcpy(copy.buffer, text->buffer, text->length);
    return copy;
}

int EPSecODSStart(uint64_t flags, uint32_t maxPause)
{
    if (!initialized)
        return EPSEC_ERROR_NOT_INITIALIZED;
    if (maxPause < 1 || maxPause > 60)
        return EPSEC_ERROR_ODS_BAD_MAX_PAUSE;
    if (odsRunning)
        return EPSEC_ERROR_UNSUCCESSFUL;
    odsRunning = 1;
    printf("epsec: ODS started flags=%llu maxPause=%u\n", (unsigned long long)flags, maxPause);
    fflush(stdout);
    return EPSEC_SUCCESS;
}

int EPSecODSStartWithAttrs(uint64_t flags, uint32_t maxPause, uint16_t numAttrs, string_attr *attrs)
{
    if (numAttrs > 16)
        return EPSEC_ERROR_INVALID_PARAMETER;
    int status = EPSecODSStart(flags, maxPause);
    if (status != EPSEC_SUCCESS)
        return status;
    for (int i = 0; i < numAttrs; i++) {
        char name[128], value[256];
        odsAttrs[i].name = copy_string(&attrs[i].name);
        odsAttrs[i].value = copy_string(&attrs[i].value);
        ascii(name, sizeof name, &attrs[i].name);
        ascii(value, sizeof value, &attrs[i].value);
        printf("epsec: ODS attribute %s=%s\n", name, value);
    }
    numOdsAttrs = numAttrs;
    fflush(stdout);
    return EPSEC_SUCCESS;
}

/* The EPSecStringAttr headers, then each name and value text in turn. */
int EPSecODSQueryAttrs(uint16_t *numAttrs, unsigned char *attrs, uint32_t *bytesNeeded)
{
    uint32_t need = numOdsAttrs * sizeof(string_attr);
    for (int i = 0; i < numOdsAttrs; i++)
        need += odsAttrs[i].name.length + odsAttrs[i].value.length;
    *numAttrs = numOdsAttrs;
    if (!attrs || *bytesNeeded < need) {
        *bytesNeeded = need;
        return EPSEC_ERROR_BUFFER_TOO_SMALL;
    }
    unsigned char *text = attrs + numOdsAttrs * sizeof(string_attr);
    for (int i = 0; i < numOdsAttrs; i++) {
        string_attr header = odsAttrs[i];
        header.name.buffer = text;
        memcpy(text, odsAttrs[i].name.buffer, odsAttrs[i].name.length);
        text += odsAttrs[i].name.length;
        header.value.buffer = text;
        memcpy(text, odsAttrs[i].value.buffer, odsAttrs[i].value.length);
        text += odsAttrs[i].value.length;
        memcpy(attrs + i * sizeof(string_attr), &header, sizeof header);
    }
    *bytesNeeded = need;
    return EPSEC_SUCCESS;
}

/* Keeps the rules; a path rule needs a drive letter and a backslash (C:\...). */
int EPSecSetFilterRulesEx(uint32_t subsystemMask, int excludeExtensions, uint16_t numExtensions, epsec_string *extensions,
                          uint16_t numPaths, path_rule *paths, uint16_t *numPathsApplied, uint32_t *filterRulesId, uint32_t timeoutMs)
{
    char text[256];
    if ((numExtensions && !extensions) || (numPaths && !paths))
        return 11; /* EPSEC_ERROR_INVALID_POINTER */
    printf("epsec: filter rules subsystems=%u %s", subsystemMask, excludeExtensions ? "exclude" : "include");
    for (int i = 0; i < numExtensions; i++) {
        ascii(text, sizeof text, &extensions[i]);
        printf(" .%s", text);
    }
    *numPathsApplied = 0;
    for (int i = 0; i < numPaths; i++) {
        ascii(text, sizeof text, &paths[i].path);
        int valid = strlen(text) >= 3 && text[1] == ':' && text[2] == '\\';
        paths[i].status = valid ? EPSEC_SUCCESS : EPSEC_ERROR_INVALID_PATH;
        *numPathsApplied += valid;
        printf(" %s%s=%s", text, paths[i].recursive ? "(recursive)" : "", valid ? "applied" : "invalid");
    }
    if (filterRulesId)
        *filterRulesId = ++filterRulesIds;
    printf("\n");
    fflush(stdout);
    return *numPathsApplied == numPaths ? EPSEC_SUCCESS : EPSEC_ERROR_INVALID_PATH;
}

int EPSecSetFilterRules(int excludeExtensions, uint16_t numExtensions, epsec_string *extensions,
                        uint16_t numPaths, path_rule *paths, uint16_t *numPathsApplied, uint32_t timeoutMs)
{
    return EPSecSetFilterRulesEx(3, excludeExtensions, numExtensions, extensions, numPaths, paths, numPathsApplied, NULL, timeoutMs);
}

int EPSecSetOAMode(int mode, int *oldMode)
{
    if (mode != 0 && mode != 1)
        return EPSEC_ERROR_INVALID_PARAMETER;
    if (oldMode)
        *oldMode = oaMode;
    oaMode = mode;
    printf("epsec: OA mode %s\n", mode ? "disabled" : "enabled");
    fflush(stdout);
    return EPSEC_SUCCESS;
}

/* Owner (1): owner and group byte lengths (16 bits each), then both texts. ACL hash (2): flags,
 * then the DACL and SACL hashes (crc and length each). Writer (4): pid, sid and image byte
 * lengths (16 bits), then both texts. */
int EPSecFileQuerySecurityInformation(uint64_t fileHandle, uint64_t secInfoType, unsigned char *info, uint32_t *size)
{
    unsigned char buffer[1024];
    uint32_t need;
    uint16_t first, second;
    if (fileHandle != cur.file)
        return EPSEC_ERROR_INVALID_HANDLE;
    if (secInfoType == 1) {
        first = put_utf16(buffer + 4, cur.owner);
        second = put_utf16(buffer + 4 + first, cur.group);
        memcpy(buffer, &first, 2);
        memcpy(buffer + 2, &second, 2);
        need = 4 + first + second;
    } else if (secInfoType == 4) {
        memcpy(buffer, &cur.writerPid, 4);
        first = put_utf16(buffer + 8, cur.writerSid);
        second = put_utf16(buffer + 8 + first, cur.writerImage);
        memcpy(buffer + 4, &first, 2);
        memcpy(buffer + 6, &second, 2);
        need = 8 + first + second;
    } else if (secInfoType == 2) {
        memcpy(buffer, cur.acl, sizeof cur.acl);
        need = sizeof cur.acl;
    } else {
        return EPSEC_ERROR_INVALID_PARAMETER;
    }
    if (!info || *size < need) {
        *size = need;
        return EPSEC_ERROR_BUFFER_TOO_SMALL;
    }
    memcpy(info, buffer, need);
    *size = need;
    return EPSEC_SUCCESS;
}

/* The EPSecString headers, then the texts, of the comma-separated dos= names. */
int EPSecFileGetDOSDeviceNames(uint64_t fileHandle, uint32_t *numNames, unsigned char *names, uint32_t *bytesNeeded)
{
    char list[512], *name, *rest;
    uint32_t count = 0, need = 0;
    if (fileHandle != cur.file)
        return EPSEC_ERROR_INVALID_HANDLE;
    snprintf(list, sizeof list, "%s", cur.dos);
    for (name = strtok_r(list, ",", &rest); name; name = strtok_r(NULL, ",", &rest), count++)
        need += STRING_HEADER + 2 * strlen(name);
    *numNames = count;
    if (!names || *bytesNeeded < need) {
        *bytesNeeded = need;
        return EPSEC_ERROR_BUFFER_TOO_SMALL;
    }
    unsigned char *text = names + count * STRING_HEADER;
    snprintf(list, sizeof list, "%s", cur.dos);
    count = 0;
    for (name = strtok_r(list, ",", &rest); name; name = strtok_r(NULL, ",", &rest), count++) {
        uint32_t length = put_utf16(text, name);
        put_string_header(names + count * STRING_HEADER, length, text);
        text += length;
    }
    *bytesNeeded = need;
    return EPSEC_SUCCESS;
}

static const char *actions[] = { "?", "ALLOW", "DENY", "IGNORE" };

static int guest(const char *vm)
{
    int n = vm ? atoi(vm) : -1;
    return n >= 0 && n < MAX_VMS ? n : -1;
}

/* Raises the event of one script line and prints what the program answered. */
static void raise_event(char *line)
{
    char *event = strtok(line, " \t\r\n");
    char *arg[16] = { 0 };
    for (int i = 0; i < 16 && event; i++)
        arg[i] = strtok(NULL, " \t\r\n");
    if (!event || event[0] == '#')
        return;
    memset(&cur, 0, sizeof cur);
    cur.vm = guest(arg[0]);
    if (!strcmp(event, "wait")) {
        usleep((useconds_t)(atof(arg[0] ? arg[0] : "0") * 1e6));
        return;
    }
    if (!strcmp(event, "panic")) {
        printf("epsec: panic\n");
        fflush(stdout);
        handlers.panic();
        return;
    }
    if (cur.vm < 0) {
        printf("epsec: bad line: %s\n", event);
        return;
    }
    if (!strcmp(event, "on")) {
        if (hex_bytes(arg[1], vms[cur.vm].uuid, 16) || !arg[2]) {
            printf("epsec: bad line: on %s\n", arg[0]);
            return;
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
            return;
        }
        snprintf(cur.volume, sizeof cur.volume, "%.*s", (int)(slash - arg[1]), arg[1]);
        snprintf(cur.name, sizeof cur.name, "%s", slash);
        c[0] = 1;
        memcpy(c + 1, &type, 4);
        if (type == 0 || type == 2) {
            uint32_t rev = arg[6] ? strtoul(arg[6], NULL, 10) : 0;
            if (hex_bytes(arg[2], c + 5, 32) || !arg[5]) {
                printf("epsec: bad line: %s %s\n", event, arg[0]);
                return;
            }
            memcpy(c + 37, &rev, 4);
            c[41] = (unsigned char)atoi(arg[4]);
            c[42] = (unsigned char)atoi(arg[5]);
            c[43] = (unsigned char)(atoi(arg[3]) - 1900);
            cur.contextLength = 44;
        } else if (type == 4) {
            if (hex_bytes(arg[2], c + 5, 16)) {
                printf("epsec: bad line: %s %s\n", event, arg[0]);
                return;
            }
            cur.contextLength = 21;
        }
        for (int i = 2; i < 16 && arg[i]; i++) {
            char *value = strchr(arg[i], '=');
            if (!value)
                continue;
            *value++ = 0;
            if (!strcmp(arg[i], "owner"))
                snprintf(cur.owner, sizeof cur.owner, "%s", value);
            else if (!strcmp(arg[i], "group"))
                snprintf(cur.group, sizeof cur.group, "%s", value);
            else if (!strcmp(arg[i], "writer"))
                sscanf(value, "%u,%127[^,],%255s", &cur.writerPid, cur.writerSid, cur.writerImage);
            else if (!strcmp(arg[i], "acl"))
                sscanf(value, "%u,%u,%u,%u,%u", &cur.acl[0], &cur.acl[1], &cur.acl[2], &cur.acl[3], &cur.acl[4]);
            else if (!strcmp(arg[i], "dos"))
                snprintf(cur.dos, sizeof cur.dos, "%s", value);
        }
        cur.ods = odsRunning;
        cur.file = ++files;
        int action = handlers.file(EPSEC_FILE_EVENT_OPEN, cur.file, vms[cur.vm].data);
        printf("epsec: %s %d %s -> %s%s\n", event, cur.vm, arg[1], action >= 1 && action <= 3 ? actions[action] : "?",
               cur.answer[0] ? cur.answer : " (no context set)");
    }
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
    while (fgets(line, sizeof line, script)) {
        raise_event(line);
        fflush(stdout);
    }
    fclose(script);
    printf("epsec: event script done\n");
    fflush(stdout);
    return NULL;
}
