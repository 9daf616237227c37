/*
 * Stand-in for SimConnect.dll, the flight simulator's own client library, which cannot be had
 * on this machine. It is not the simulator: it keeps the little state that SimConnection's
 * calls touch (variables, client data areas, events, input events, facility records) and
 * answers from it, with the message layouts that Obritec.Core's readers expect.
 * The Stub_* exports are the driver: through them a test or the example plays the simulator
 * and its add-ons (see SimulatorDriver.cs beside this file).
 * Built by SimConnect.targets into the output folder as SimConnect.dll.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define S_OK 0
#define E_FAIL ((int)0x80004005)
#define MAX 64
#define AREA_BYTES 4096

enum { KIND_OPEN = 2, KIND_EVENT = 4, KIND_EVENT_FRAME = 7, KIND_SIMOBJECT_DATA = 8, KIND_CLIENT_DATA = 16,
       KIND_FACILITY_DATA = 28, KIND_FACILITY_DATA_END = 29, KIND_ENUMERATE_INPUT_EVENTS = 34 };
enum { TYPE_FLOAT64 = 4, TYPE_STRING256 = 9, TYPE_INITPOSITION = 12 };
enum { PERIOD_NEVER = 0, PERIOD_ONCE = 1, CLIENT_PERIOD_ON_SET = 3 };

typedef struct Message { struct Message *next; uint32_t size; unsigned char bytes[]; } Message;
typedef struct { char name[64]; int text; double number; char string[256]; } Variable;
typedef struct { uint32_t id; int count; char names[MAX][64]; uint32_t types[MAX]; } Definition;
typedef struct { uint32_t request, define, period; uint32_t last_size; unsigned char *last; } ObjectRequest;
typedef struct { char name[64]; int bound; uint32_t id; uint32_t size; unsigned char data[AREA_BYTES]; } Area;
typedef struct { uint32_t id, size; } ClientDefinition;
typedef struct { uint32_t area, request, define, period; } ClientRequest;
typedef struct { uint32_t id; char name[64]; int grouped; uint32_t group; } MappedEvent;
typedef struct { uint32_t id; char name[64]; } Subscription;
typedef struct { char name[64]; uint64_t hash; double value; } InputEvent;
typedef struct { char icao[16]; uint32_t type, parent, unique, size; unsigned char *data; } Facility;
typedef struct { char name[64]; uint32_t data; } Transmitted;

static pthread_mutex_t gate = PTHREAD_MUTEX_INITIALIZER;
static struct {
    int absent;
    char app[256];
    uint32_t major, minor;
    uintptr_t handle, sessions;
    Message *head, *tail, *handed;
    int variable_count, definition_count, request_count, area_count, client_definition_count,
        client_request_count, mapped_count, subscription_count, input_count, facility_count, transmitted_count,
        facility_definition_count;
    Variable variables[4 * MAX];
    Definition definitions[MAX];
    ObjectRequest requests[MAX];
    Area areas[16];
    ClientDefinition client_definitions[MAX];
    ClientRequest client_requests[MAX];
    MappedEvent mapped[MAX];
    Subscription subscriptions[MAX];
    InputEvent inputs[MAX];
    Facility facilities[MAX];
    uint32_t facility_definitions[MAX];
    Transmitted transmitted[4 * MAX];
} sim = { .app = "Stand-in Simulator", .major = 12, .minor = 1 };

static void copy_name(char *to, const char *from, size_t size) {
    strncpy(to, from ? from : "", size - 1);
    to[size - 1] = 0;
}

static unsigned char *queue(uint32_t kind, uint32_t size) {
    Message *m = calloc(1, sizeof(Message) + size);
    m->size = size;
    memcpy(m->bytes, &size, 4);
    uint32_t version = 1;
    memcpy(m->bytes + 4, &version, 4);
    memcpy(m->bytes + 8, &kind, 4);
    if (sim.tail) sim.tail->next = m; else sim.head = m;
    sim.tail = m;
    return m->bytes;
}

static void put32(unsigned char *at, uint32_t value) { memcpy(at, &value, 4); }

static void free_messages(void) {
    while (sim.head) { Message *next = sim.head->next; free(sim.head); sim.head = next; }
    sim.tail = NULL;
    free(sim.handed);
    sim.handed = NULL;
}

/* What a session registered belongs to its handle; the simulator's own state stays. */
static void end_session(void) {
    free_messages();
    for (int i = 0; i < sim.request_count; i++) free(sim.requests[i].last);
    sim.handle = 0;
    sim.definition_count = sim.request_count = sim.client_definition_count = sim.client_request_count = 0;
    sim.mapped_count = sim.subscription_count = sim.facility_definition_count = 0;
    for (int i = 0; i < sim.area_count; i++) sim.areas[i].bound = 0;
}

static int live(void *h) { return sim.handle != 0 && (uintptr_t)h == sim.handle; }

static Variable *variable(const char *name, int create) {
    for (int i = 0; i < sim.variable_count; i++)
        if (strcmp(sim.variables[i].name, name) == 0) return &sim.variables[i];
    if (!create || sim.variable_count == 4 * MAX) return NULL;
    Variable *v = &sim.variables[sim.variable_count++];
    memset(v, 0, sizeof *v);
    copy_name(v->name, name, sizeof v->name);
    return v;
}

static Definition *definition(uint32_t id, int create) {
    for (int i = 0; i < sim.definition_count; i++)
        if (sim.definitions[i].id == id) return &sim.definitions[i];
    if (!create || sim.definition_count == MAX) return NULL;
    Definition *d = &sim.definitions[sim.definition_count++];
    memset(d, 0, sizeof *d);
    d->id = id;
    return d;
}

/* Room for one definition's values: at most MAX datums of at most 256 bytes. */
static unsigned char scratch[MAX * 256];

static uint32_t datum_size(uint32_t type) {
    return type == TYPE_STRING256 ? 256 : type == TYPE_INITPOSITION ? 56 : 8;
}

/* The definition's current values, laid out as the client defined them; unset ones are 0 or empty. */
static uint32_t values(const Definition *d, unsigned char *out) {
    uint32_t at = 0;
    for (int i = 0; i < d->count; i++) {
        uint32_t size = datum_size(d->types[i]);
        memset(out + at, 0, size);
        Variable *v = variable(d->names[i], 0);
        if (v && d->types[i] == TYPE_STRING256) memcpy(out + at, v->string, 256);
        else if (v && d->types[i] == TYPE_FLOAT64) memcpy(out + at, &v->number, 8);
        at += size;
    }
    return at;
}

static void send_values(uint32_t request, const Definition *d, const unsigned char *payload, uint32_t size) {
    unsigned char *m = queue(KIND_SIMOBJECT_DATA, 40 + size);
    put32(m + 12, request);
    put32(m + 20, d->id);
    put32(m + 32, 1);
    put32(m + 36, (uint32_t)d->count);
    memcpy(m + 40, payload, size);
}

/* Standing requests are answered again whenever one of their variables changed. */
static void object_data_changed(void) {
    for (int i = 0; i < sim.request_count; i++) {
        ObjectRequest *r = &sim.requests[i];
        Definition *d = definition(r->define, 0);
        if (!d) continue;
        uint32_t size = values(d, scratch);
        if (r->last && r->last_size == size && memcmp(r->last, scratch, size) == 0) continue;
        free(r->last);
        r->last = malloc(size ? size : 1);
        memcpy(r->last, scratch, size);
        r->last_size = size;
        send_values(r->request, d, scratch, size);
    }
}

static Area *area_named(const char *name, int create) {
    for (int i = 0; i < sim.area_count; i++)
        if (strcmp(sim.areas[i].name, name) == 0) return &sim.areas[i];
    if (!create || sim.area_count == 16) return NULL;
    Area *a = &sim.areas[sim.area_count++];
    memset(a, 0, sizeof *a);
    copy_name(a->name, name, sizeof a->name);
    return a;
}

static Area *area_bound(uint32_t id) {
    for (int i = 0; i < sim.area_count; i++)
        if (sim.areas[i].bound && sim.areas[i].id == id) return &sim.areas[i];
    return NULL;
}

static void send_area(const ClientRequest *r) {
    Area *a = area_bound(r->area);
    uint32_t size = 0;
    for (int i = 0; i < sim.client_definition_count; i++)
        if (sim.client_definitions[i].id == r->define) size = sim.client_definitions[i].size;
    if (!a || size == 0 || size > AREA_BYTES) return;
    unsigned char *m = queue(KIND_CLIENT_DATA, 40 + size);
    put32(m + 12, r->request);
    put32(m + 20, r->define);
    put32(m + 32, 1);
    put32(m + 36, 1);
    memcpy(m + 40, a->data, size);
}

static void area_written(const Area *a) {
    for (int i = 0; i < sim.client_request_count; i++)
        if (a->bound && sim.client_requests[i].area == a->id && sim.client_requests[i].period == CLIENT_PERIOD_ON_SET)
            send_area(&sim.client_requests[i]);
}

static MappedEvent *mapped_event(uint32_t id) {
    for (int i = 0; i < sim.mapped_count; i++)
        if (sim.mapped[i].id == id) return &sim.mapped[i];
    return NULL;
}

static void queue_event(uint32_t group, uint32_t id, uint32_t data, int frame) {
    unsigned char *m = queue(frame ? KIND_EVENT_FRAME : KIND_EVENT, frame ? 32 : 24);
    put32(m + 12, group);
    put32(m + 16, id);
    put32(m + 20, data);
}

/* ---- SimConnect entry points ---- */

int SimConnect_Open(void **phSimConnect, const char *szName, void *hWnd, uint32_t userEventWin32,
                    void *hEventHandle, uint32_t configIndex) {
    (void)szName; (void)hWnd; (void)userEventWin32; (void)hEventHandle; (void)configIndex;
    pthread_mutex_lock(&gate);
    int result = E_FAIL;
    *phSimConnect = NULL;
    if (!sim.absent) {
        end_session();
        sim.handle = ++sim.sessions;
        *phSimConnect = (void *)sim.handle;
        unsigned char *m = queue(KIND_OPEN, 276);
        memcpy(m + 12, sim.app, 256);
        put32(m + 268, sim.major);
        put32(m + 272, sim.minor);
        result = S_OK;
    }
    pthread_mutex_unlock(&gate);
    return result;
}

int SimConnect_Close(void *h) {
    pthread_mutex_lock(&gate);
    int ok = live(h);
    if (ok) end_session();
    pthread_mutex_unlock(&gate);
    return ok ? S_OK : E_FAIL;
}

int SimConnect_GetNextDispatch(void *h, void **ppData, uint32_t *pcbData) {
    pthread_mutex_lock(&gate);
    int result = E_FAIL;
    *ppData = NULL;
    *pcbData = 0;
    if (live(h)) {
        free(sim.handed);
        sim.handed = sim.head;
        if (sim.head) {
            sim.head = sim.head->next;
            if (!sim.head) sim.tail = NULL;
            *ppData = sim.handed->bytes;
            *pcbData = sim.handed->size;
            result = S_OK;
        }
    }
    pthread_mutex_unlock(&gate);
    return result;
}

int SimConnect_MapClientDataNameToID(void *h, const char *name, uint32_t clientDataId) {
    pthread_mutex_lock(&gate);
    Area *a = live(h) ? area_named(name, 1) : NULL;
    if (a) { a->bound = 1; a->id = clientDataId; }
    pthread_mutex_unlock(&gate);
    return a ? S_OK : E_FAIL;
}

int SimConnect_AddToClientDataDefinition(void *h, uint32_t defineId, uint32_t offset, uint32_t sizeOrType,
                                         float epsilon, uint32_t datumId) {
    (void)epsilon; (void)datumId;
    pthread_mutex_lock(&gate);
    int ok = live(h) && sim.client_definition_count < MAX && offset + sizeOrType <= AREA_BYTES;
    if (ok) {
        ClientDefinition *d = NULL;
        for (int i = 0; i < sim.client_definition_count; i++)
            if (sim.client_definitions[i].id == defineId) d = &sim.client_definitions[i];
        if (!d) { d = &sim.client_definitions[sim.client_definition_count++]; d->id = defineId; d->size = 0; }
        if (offset + sizeOrType > d->size) d->size = offset + sizeOrType;
    }
    pthread_mutex_unlock(&gate);
    return ok ? S_OK : E_FAIL;
}

int SimConnect_RequestClientData(void *h, uint32_t clientDataId, uint32_t requestId, uint32_t defineId,
                                 uint32_t period, uint32_t flags, uint32_t origin, uint32_t interval,
                                 uint32_t limit) {
    (void)flags; (void)origin; (void)interval; (void)limit;
    pthread_mutex_lock(&gate);
    int ok = live(h) && area_bound(clientDataId) != NULL;
    if (ok) {
        ClientRequest r = { clientDataId, requestId, defineId, period };
        if (period != PERIOD_NEVER) send_area(&r);
        if (period != PERIOD_ONCE && sim.client_request_count < MAX) sim.client_requests[sim.client_request_count++] = r;
    }
    pthread_mutex_unlock(&gate);
    return ok ? S_OK : E_FAIL;
}

int SimConnect_SetClientData(void *h, uint32_t clientDataId, uint32_t defineId, uint32_t flags, uint32_t reserved,
                             uint32_t cbUnitSize, const void *pDataSet) {
    (void)defineId; (void)flags; (void)reserved;
    pthread_mutex_lock(&gate);
    Area *a = live(h) && cbUnitSize <= AREA_BYTES ? area_bound(clientDataId) : NULL;
    if (a) {
        memcpy(a->data, pDataSet, cbUnitSize);
        if (cbUnitSize > a->size) a->size = cbUnitSize;
        area_written(a);
    }
    pthread_mutex_unlock(&gate);
    return a ? S_OK : E_FAIL;
}

int SimConnect_AddToDataDefinition(void *h, uint32_t defineId, const char *datumName, const char *unitsName,
                                   uint32_t datumType, float epsilon, uint32_t datumId) {
    (void)unitsName; (void)epsilon; (void)datumId;
    pthread_mutex_lock(&gate);
    int known = datumType == TYPE_FLOAT64 || datumType == TYPE_STRING256 || datumType == TYPE_INITPOSITION;
    Definition *d = live(h) && known && datumName ? definition(defineId, 1) : NULL;
    int ok = d && d->count < MAX;
    if (ok) {
        copy_name(d->names[d->count], datumName, 64);
        d->types[d->count++] = datumType;
    }
    pthread_mutex_unlock(&gate);
    return ok ? S_OK : E_FAIL;
}

int SimConnect_RequestDataOnSimObject(void *h, uint32_t requestId, uint32_t defineId, uint32_t objectId,
                                      uint32_t period, uint32_t flags, uint32_t origin, uint32_t interval,
                                      uint32_t limit) {
    (void)objectId; (void)flags; (void)origin; (void)interval; (void)limit;
    pthread_mutex_lock(&gate);
    Definition *d = live(h) ? definition(defineId, 0) : NULL;
    int ok = d && sim.request_count < MAX;
    if (ok && period == PERIOD_ONCE) {
        send_values(requestId, d, scratch, values(d, scratch));
    } else if (ok && period != PERIOD_NEVER) {
        sim.requests[sim.request_count++] = (ObjectRequest){ requestId, defineId, period, 0, NULL };
        object_data_changed();
    }
    pthread_mutex_unlock(&gate);
    return ok ? S_OK : E_FAIL;
}

/* An initial position moves the aircraft; every other datum writes its own variable. */
int SimConnect_SetDataOnSimObject(void *h, uint32_t defineId, uint32_t objectId, uint32_t flags,
                                  uint32_t arrayCount, uint32_t unitSize, const unsigned char *data) {
    (void)objectId; (void)flags; (void)arrayCount;
    static const char *moved[] = { "PLANE LATITUDE", "PLANE LONGITUDE", "PLANE ALTITUDE", "PLANE PITCH DEGREES",
                                   "PLANE BANK DEGREES", "PLANE HEADING DEGREES TRUE" };
    pthread_mutex_lock(&gate);
    Definition *d = live(h) ? definition(defineId, 0) : NULL;
    uint32_t needed = 0;
    for (int i = 0; d && i < d->count; i++) needed += datum_size(d->types[i]);
    int ok = d && unitSize >= needed;
    for (int i = 0, at = 0; ok && i < d->count; at += datum_size(d->types[i]), i++) {
        if (d->types[i] == TYPE_INITPOSITION) {
            for (int k = 0; k < 6; k++) {
                Variable *v = variable(moved[k], 1);
                memcpy(&v->number, data + at + 8 * k, 8);
            }
            continue;
        }
        Variable *v = variable(d->names[i], 1);
        if (!v) continue;
        v->text = d->types[i] == TYPE_STRING256;
        if (v->text) copy_name(v->string, (const char *)data + at, 256);
        else memcpy(&v->number, data + at, 8);
    }
    if (ok) object_data_changed();
    pthread_mutex_unlock(&gate);
    return ok ? S_OK : E_FAIL;
}

int SimConnect_SubscribeToSystemEvent(void *h, uint32_t clientEventId, const char *systemEventName) {
    pthread_mutex_lock(&gate);
    int ok = live(h) && systemEventName && sim.subscription_count < MAX;
    if (ok) {
        Subscription *s = &sim.subscriptions[sim.subscription_count++];
        s->id = clientEventId;
        copy_name(s->name, systemEventName, sizeof s->name);
    }
    pthread_mutex_unlock(&gate);
    return ok ? S_OK : E_FAIL;
}

static int facility_defined(uint32_t defineId) {
    for (int i = 0; i < sim.facility_definition_count; i++)
        if (sim.facility_definitions[i] == defineId) return 1;
    return 0;
}

int SimConnect_AddToFacilityDefinition(void *h, uint32_t defineId, const char *fieldName) {
    (void)fieldName;
    pthread_mutex_lock(&gate);
    int ok = live(h) && (facility_defined(defineId) || sim.facility_definition_count < MAX);
    if (ok && !facility_defined(defineId)) sim.facility_definitions[sim.facility_definition_count++] = defineId;
    pthread_mutex_unlock(&gate);
    return ok ? S_OK : E_FAIL;
}

/* Only a definition made on this session's handle can be asked for. */
int SimConnect_RequestFacilityData(void *h, uint32_t defineId, uint32_t requestId, const char *icao,
                                   const char *region) {
    (void)region;
    pthread_mutex_lock(&gate);
    int ok = live(h) && icao && facility_defined(defineId);
    for (int i = 0; ok && i < sim.facility_count; i++) {
        Facility *f = &sim.facilities[i];
        if (strcmp(f->icao, icao) != 0) continue;
        unsigned char *m = queue(KIND_FACILITY_DATA, 40 + f->size);
        put32(m + 12, requestId);
        put32(m + 16, f->unique);
        put32(m + 20, f->parent);
        put32(m + 24, f->type);
        memcpy(m + 40, f->data, f->size);
    }
    if (ok) put32(queue(KIND_FACILITY_DATA_END, 16) + 12, requestId);
    pthread_mutex_unlock(&gate);
    return ok ? S_OK : E_FAIL;
}

int SimConnect_MapClientEventToSimEvent(void *h, uint32_t eventId, const char *eventName) {
    pthread_mutex_lock(&gate);
    int ok = live(h) && eventName && *eventName && sim.mapped_count < MAX;
    if (ok) {
        MappedEvent *e = &sim.mapped[sim.mapped_count++];
        memset(e, 0, sizeof *e);
        e->id = eventId;
        copy_name(e->name, eventName, sizeof e->name);
    }
    pthread_mutex_unlock(&gate);
    return ok ? S_OK : E_FAIL;
}

int SimConnect_TransmitClientEvent(void *h, uint32_t objectId, uint32_t eventId, uint32_t dwData, uint32_t groupId,
                                   uint32_t flags) {
    (void)objectId; (void)groupId; (void)flags;
    pthread_mutex_lock(&gate);
    MappedEvent *e = live(h) ? mapped_event(eventId) : NULL;
    int ok = e && sim.transmitted_count < 4 * MAX;
    if (ok) {
        Transmitted *t = &sim.transmitted[sim.transmitted_count++];
        copy_name(t->name, e->name, sizeof t->name);
        t->data = dwData;
    }
    pthread_mutex_unlock(&gate);
    return ok ? S_OK : E_FAIL;
}

int SimConnect_EnumerateInputEvents(void *h, uint32_t requestId) {
    pthread_mutex_lock(&gate);
    int ok = live(h);
    if (ok) {
        unsigned char *m = queue(KIND_ENUMERATE_INPUT_EVENTS, 28 + 76 * (uint32_t)sim.input_count);
        put32(m + 12, requestId);
        put32(m + 16, (uint32_t)sim.input_count);
        put32(m + 24, 1);
        for (int i = 0; i < sim.input_count; i++) {
            memcpy(m + 28 + 76 * i, sim.inputs[i].name, 64);
            memcpy(m + 28 + 76 * i + 64, &sim.inputs[i].hash, 8);
        }
    }
    pthread_mutex_unlock(&gate);
    return ok ? S_OK : E_FAIL;
}

int SimConnect_SetInputEvent(void *h, uint64_t hash, uint32_t size, const void *value) {
    pthread_mutex_lock(&gate);
    int ok = 0;
    for (int i = 0; live(h) && size == 8 && i < sim.input_count; i++)
        if (sim.inputs[i].hash == hash) { memcpy(&sim.inputs[i].value, value, 8); ok = 1; }
    pthread_mutex_unlock(&gate);
    return ok ? S_OK : E_FAIL;
}

int SimConnect_AddClientEventToNotificationGroup(void *h, uint32_t groupId, uint32_t eventId, int maskable) {
    (void)maskable;
    pthread_mutex_lock(&gate);
    MappedEvent *e = live(h) ? mapped_event(eventId) : NULL;
    if (e) { e->grouped = 1; e->group = groupId; }
    pthread_mutex_unlock(&gate);
    return e ? S_OK : E_FAIL;
}

int SimConnect_SetNotificationGroupPriority(void *h, uint32_t groupId, uint32_t priority) {
    (void)groupId; (void)priority;
    pthread_mutex_lock(&gate);
    int ok = live(h);
    pthread_mutex_unlock(&gate);
    return ok ? S_OK : E_FAIL;
}

/* ---- The driver: the simulator's and its add-ons' side ---- */

void Stub_Reset(void) {
    pthread_mutex_lock(&gate);
    end_session();
    for (int i = 0; i < sim.facility_count; i++) free(sim.facilities[i].data);
    sim.absent = 0;
    copy_name(sim.app, "Stand-in Simulator", sizeof sim.app);
    sim.major = 12;
    sim.minor = 1;
    sim.variable_count = sim.area_count = sim.input_count = sim.facility_count = sim.transmitted_count = 0;
    pthread_mutex_unlock(&gate);
}

void Stub_SetIdentity(const char *name, uint32_t major, uint32_t minor) {
    pthread_mutex_lock(&gate);
    copy_name(sim.app, name, sizeof sim.app);
    sim.major = major;
    sim.minor = minor;
    pthread_mutex_unlock(&gate);
}

void Stub_SetRunning(int running) {
    pthread_mutex_lock(&gate);
    sim.absent = !running;
    pthread_mutex_unlock(&gate);
}

void Stub_WriteArea(const char *name, const void *data, uint32_t size) {
    pthread_mutex_lock(&gate);
    Area *a = size <= AREA_BYTES ? area_named(name, 1) : NULL;
    if (a) {
        memcpy(a->data, data, size);
        if (size > a->size) a->size = size;
        area_written(a);
    }
    pthread_mutex_unlock(&gate);
}

uint32_t Stub_ReadArea(const char *name, void *out, uint32_t size) {
    pthread_mutex_lock(&gate);
    Area *a = area_named(name, 0);
    uint32_t n = a ? (size < a->size ? size : a->size) : 0;
    if (n) memcpy(out, a->data, n);
    pthread_mutex_unlock(&gate);
    return n;
}

void Stub_SetNumber(const char *name, double value) {
    pthread_mutex_lock(&gate);
    Variable *v = variable(name, 1);
    if (v) { v->text = 0; v->number = value; object_data_changed(); }
    pthread_mutex_unlock(&gate);
}

void Stub_SetText(const char *name, const char *text) {
    pthread_mutex_lock(&gate);
    Variable *v = variable(name, 1);
    if (v) { v->text = 1; copy_name(v->string, text, sizeof v->string); object_data_changed(); }
    pthread_mutex_unlock(&gate);
}

double Stub_GetNumber(const char *name) {
    pthread_mutex_lock(&gate);
    Variable *v = variable(name, 0);
    double value = v && !v->text ? v->number : 0;
    pthread_mutex_unlock(&gate);
    return value;
}

/* Frame and PauseFrame arrive as frame events, the rest as plain events. */
void Stub_FireSystemEvent(const char *name, uint32_t data) {
    pthread_mutex_lock(&gate);
    int frame = strcmp(name, "Frame") == 0 || strcmp(name, "PauseFrame") == 0;
    for (int i = 0; sim.handle && i < sim.subscription_count; i++)
        if (strcmp(sim.subscriptions[i].name, name) == 0) queue_event(0, sim.subscriptions[i].id, data, frame);
    pthread_mutex_unlock(&gate);
}

/* A flight-control event the client put in a notification group reaches it instead of the aircraft. */
int Stub_MoveAxis(const char *simEventName, int32_t value) {
    pthread_mutex_lock(&gate);
    int sent = 0;
    for (int i = 0; sim.handle && i < sim.mapped_count; i++)
        if (sim.mapped[i].grouped && strcmp(sim.mapped[i].name, simEventName) == 0) {
            queue_event(sim.mapped[i].group, sim.mapped[i].id, (uint32_t)value, 0);
            sent = 1;
        }
    pthread_mutex_unlock(&gate);
    return sent;
}

void Stub_DeclareInputEvent(const char *name, uint64_t hash) {
    pthread_mutex_lock(&gate);
    if (sim.input_count < MAX) {
        InputEvent *e = &sim.inputs[sim.input_count++];
        memset(e, 0, sizeof *e);
        copy_name(e->name, name, sizeof e->name);
        e->hash = hash;
    }
    pthread_mutex_unlock(&gate);
}

double Stub_InputEventValue(uint64_t hash) {
    pthread_mutex_lock(&gate);
    double value = 0;
    for (int i = 0; i < sim.input_count; i++)
        if (sim.inputs[i].hash == hash) value = sim.inputs[i].value;
    pthread_mutex_unlock(&gate);
    return value;
}

void Stub_AddFacility(const char *icao, uint32_t type, uint32_t parent, uint32_t unique, const void *data,
                      uint32_t size) {
    pthread_mutex_lock(&gate);
    if (sim.facility_count < MAX) {
        Facility *f = &sim.facilities[sim.facility_count++];
        copy_name(f->icao, icao, sizeof f->icao);
        f->type = type;
        f->parent = parent;
        f->unique = unique;
        f->size = size;
        f->data = malloc(size ? size : 1);
        memcpy(f->data, data, size);
    }
    pthread_mutex_unlock(&gate);
}

/* How many client events were transmitted; the one at index, if there is one, into name and data. */
int Stub_Transmitted(int index, char *name, int capacity, uint32_t *data) {
    pthread_mutex_lock(&gate);
    int count = sim.transmitted_count;
    if (index >= 0 && index < count && capacity > 0) {
        copy_name(name, sim.transmitted[index].name, (size_t)capacity);
        *data = sim.transmitted[index].data;
    }
    pthread_mutex_unlock(&gate);
    return count;
}

/* A bare message of any kind, with word as its fourth dword (an exception's code). */
void Stub_Send(uint32_t kind, uint32_t word) {
    pthread_mutex_lock(&gate);
    if (sim.handle) put32(queue(kind, 16) + 12, word);
    pthread_mutex_unlock(&gate);
}
