/* Stand-in for the native library valvalix-inverse-c and its device service, for tests and the example: written from the calls in Valvalix.Inverse/src/Runtime.cs, it keeps one simulated Inverse3 and one VerseGrip in process and answers requests on a per-client reply queue. */
#include <pthread.h>
#include <stdbool.h>
#include <stdint.h>
#include <stdlib.h>
#include <stdio.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

enum { OK = 0, ERR_UNKNOWN = 1, ERR_TIMEOUT = 2 };

/* Same numbers as PollType in Valvalix.Inverse/src/Enums.cs. */
enum {
    P_NIL, P_PONG, P_DISCONNECTED, P_DEVICE_AVAILABLE, P_DEVICE_REMOVED, P_DEVICE_OPENED,
    P_DEVICE_CLOSED, P_STATUS_UPDATE_INVERSE, P_STATUS_UPDATE_VERSEGRIP, P_FIRMWARE, P_CURSOR,
    P_JOINTS, P_VERSEGRIP, P_ORIENTATION, P_CONFIG_SAVE, P_CONFIG_GRAVITY, P_CONFIG_TORQUE_SCALING,
    P_CONFIG_HANDEDNESS, P_MOTOR_CURRENT, P_POWER_SUPPLY, P_STATS_SERVICE, P_STATS_DEVICE,
    P_LIST_CLIENTS, P_GET_CLIENT, P_ERROR
};
enum { T_INVERSE3 = 1, T_VERSEGRIP = 2 };
enum { MODE_CURSOR = 0, MODE_JOINTS = 1 };
enum { HAND_RIGHT = 2 };

#define MAX_CLIENTS 16
#define QUEUE_LEN 256
#define DT 0.001f    /* one simulation step, s */
#define MASS 0.1f    /* cursor mass, kg */
#define INERTIA 0.01f

/* The structs below mirror Valvalix.Inverse/src/Structs.cs field for field. */
typedef struct { float x, y, z; } vec3;
typedef struct { float x, y, z, w; } quat;
typedef struct { uint8_t type; uint64_t owner_cid; } device_t;
typedef struct { uint8_t operating_mode, handedness; } inverse_state_t;
typedef struct { vec3 a, b; } pair_t; /* cursor: position, velocity; joints: angles, velocities */
typedef struct { bool enabled; float gravity_scale_factor; } gravity_t;
typedef struct { float temperature; uint8_t power_status; } status_inverse_t;
typedef struct { uint8_t error_flag, hall_effect_sensor_level; } status_grip_t;
typedef struct { uint32_t clients, devices; } stats_service_t;
typedef struct { uint64_t commands, states; } stats_device_t;
typedef struct { uint32_t count; uint64_t cids[MAX_CLIENTS]; } list_clients_t;
typedef struct { uint64_t cid; uint32_t pid; char desc[32]; } get_client_t;

typedef struct {
    uint8_t type, rid;
    uint32_t did;
    union {
        device_t device; pair_t pair; quat q; uint8_t u8; bool b; float f3[3]; gravity_t gravity;
        uint8_t guid[16]; status_inverse_t status_inverse; status_grip_t status_grip;
        stats_service_t stats_service; stats_device_t stats_device; list_clients_t list;
        get_client_t client; int32_t error;
    } data;
} poll_t;

typedef struct {
    device_t device; inverse_state_t inverse; quat grip; pair_t cursor; pair_t joints;
} latest_t;

typedef struct {
    uint32_t id;
    device_t device;
    inverse_state_t inverse;
    quat q;
    pair_t cursor, joints;
    gravity_t gravity;
    bool torque_scaling;
    uint8_t unsaved;
    vec3 current;
    stats_device_t stats;
} sim_t;

typedef struct {
    bool connected;
    uint64_t cid;
    char addr[64], desc[32];
    poll_t queue[QUEUE_LEN];
    unsigned head, count;
} client_t;

static pthread_mutex_t g_lock = PTHREAD_MUTEX_INITIALIZER;
static client_t *g_clients[MAX_CLIENTS];
static uint64_t g_next_cid = 1;
static sim_t g_devices[2] = {
    { 1, { T_INVERSE3, 0 }, { MODE_CURSOR, HAND_RIGHT }, { 0, 0, 0, 1 },
      { { 0.01f, 0.02f, 0.03f }, { 0, 0, 0 } }, { { 0, 0, 0 }, { 0, 0, 0 } }, { true, 1.0f }, true },
    { 2, { T_VERSEGRIP, 0 }, { 0, 0 }, { 0, 0, 0.70710678f, 0.70710678f } },
};

static sim_t *find(uint32_t id)
{
    for (int i = 0; i < 2; i++)
        if (g_devices[i].id == id) return &g_devices[i];
    return NULL;
}

static poll_t *push(client_t *c, uint8_t type, uint8_t rid, uint32_t did)
{
    static poll_t dropped;
    if (c->count == QUEUE_LEN) return &dropped; /* full: the reply is lost */
    poll_t *p = &c->queue[(c->head + c->count++) % QUEUE_LEN];
    memset(p, 0, sizeof *p);
    p->type = type; p->rid = rid; p->did = did;
    return p;
}

static void push_error(client_t *c, uint8_t rid, uint32_t did)
{
    push(c, P_ERROR, rid, did)->data.error = ERR_UNKNOWN;
}

static void push_state(client_t *c, sim_t *d)
{
    poll_t *p;
    if (d->device.type == T_VERSEGRIP) { push(c, P_VERSEGRIP, 0, d->id)->data.q = d->q; return; }
    p = push(c, d->inverse.operating_mode == MODE_CURSOR ? P_CURSOR : P_JOINTS, 0, d->id);
    p->data.pair = d->inverse.operating_mode == MODE_CURSOR ? d->cursor : d->joints;
    d->stats.states++;
}

/* A device request: the device must exist (and be an Inverse3 if need_inverse), else an Error. */
static sim_t *request(client_t *c, uint32_t did, uint8_t rid, bool need_inverse)
{
    sim_t *d = find(did);
    if (d && (!need_inverse || d->device.type == T_INVERSE3)) { d->stats.commands++; return d; }
    push_error(c, rid, did);
    return NULL;
}

/* Moves the state one step: v += a dt, x += v dt. */
static void step(pair_t *s, vec3 f, float m)
{
    s->b.x += f.x / m * DT; s->b.y += f.y / m * DT; s->b.z += f.z / m * DT;
    s->a.x += s->b.x * DT; s->a.y += s->b.y * DT; s->a.z += s->b.z * DT;
}

static uint64_t now_ns(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return (uint64_t)ts.tv_sec * 1000000000u + (uint64_t)ts.tv_nsec;
}

static void release(client_t *c)
{
    for (int i = 0; i < 2; i++)
        if (c->cid && g_devices[i].device.owner_cid == c->cid) g_devices[i].device.owner_cid = 0;
    for (int i = 0; i < MAX_CLIENTS; i++)
        if (g_clients[i] == c) g_clients[i] = NULL;
    c->connected = false;
}

#define LOCKED(...) do { pthread_mutex_lock(&g_lock); __VA_ARGS__; pthread_mutex_unlock(&g_lock); } while (0)
/* Body of a request taking (client, deviceId, requestId): `d` is the device, `c` the client. */
#define DEVICE_REQUEST(need_inverse, ...) \
    client_t *c = cl; int ret = OK; \
    LOCKED(if (!c->connected) ret = ERR_UNKNOWN; \
           else { sim_t *d = request(c, did, rid, need_inverse); if (d) { __VA_ARGS__; } }); \
    return ret

int valvalix_inverse_init(void) { return OK; }
const char *valvalix_inverse_version(void) { return "0.1.0-stand-in"; }

const char *valvalix_inverse_ret_str(int ret)
{
    return ret == OK ? "Ok" : ret == ERR_TIMEOUT ? "ErrTimeout" : "ErrUnknown";
}

uint64_t valvalix_inverse_now(void) { return now_ns(); }

uint64_t valvalix_inverse_wait_until(uint64_t ts)
{
    uint64_t t = now_ns();
    if (ts > t) {
        struct timespec d = { (time_t)((ts - t) / 1000000000u), (long)((ts - t) % 1000000000u) };
        nanosleep(&d, NULL);
    }
    return now_ns();
}

uint64_t valvalix_inverse_wait_for(uint64_t duration) { return valvalix_inverse_wait_until(now_ns() + duration); }

/* The service lives in this process, so it always answers. */
int valvalix_inverse_ping(uint64_t timeout_ns) { (void)timeout_ns; return OK; }

int valvalix_inverse_ping_ports(const char *client_port, const char *service_port, uint64_t timeout_ns)
{
    (void)client_port; (void)service_port; (void)timeout_ns;
    return OK;
}

void *valvalix_inverse_alloc(void) { return calloc(1, sizeof(client_t)); }

void valvalix_inverse_free(void *cl)
{
    LOCKED(release(cl));
    free(cl);
}

static int connect_as(client_t *c, const char *port, const char *desc)
{
    int ret = ERR_UNKNOWN;
    LOCKED(
        release(c);
        for (int i = 0; i < MAX_CLIENTS && ret != OK; i++)
            if (!g_clients[i]) { g_clients[i] = c; ret = OK; }
        if (ret == OK) {
            c->connected = true;
            c->cid = g_next_cid++;
            if (port) snprintf(c->addr, sizeof c->addr, "127.0.0.1:%s", port);
            else snprintf(c->addr, sizeof c->addr, "127.0.0.1:%u", 50000u + (unsigned)(c->cid % 10000));
            snprintf(c->desc, sizeof c->desc, "%s", desc ? desc : "");
            /* The service announces its devices and stats to a new client. */
            for (int i = 0; i < 2; i++) push(c, P_DEVICE_AVAILABLE, 0, g_devices[i].id)->data.device = g_devices[i].device;
            stats_service_t *s = &push(c, P_STATS_SERVICE, 0, 0)->data.stats_service;
            for (int i = 0; i < MAX_CLIENTS; i++) s->clients += g_clients[i] != NULL;
            s->devices = 2;
        });
    return ret;
}

int valvalix_inverse_connect(void *cl, const char *desc, uint16_t poll_rate, uint16_t flags, uint64_t client_timeout_ns, uint64_t socket_timeout_ns)
{
    (void)poll_rate; (void)flags; (void)client_timeout_ns; (void)socket_timeout_ns;
    return connect_as(cl, NULL, desc);
}

int valvalix_inverse_connect_ports(void *cl, const char *client_port, const char *service_port, const char *desc, uint16_t poll_rate, uint16_t flags, uint64_t client_timeout_ns, uint64_t socket_timeout_ns)
{
    (void)service_port; (void)poll_rate; (void)flags; (void)client_timeout_ns; (void)socket_timeout_ns;
    return connect_as(cl, client_port, desc);
}

int valvalix_inverse_disconnect(void *cl)
{
    client_t *c = cl;
    int ret = OK;
    LOCKED(if (!c->connected) ret = ERR_UNKNOWN; else { release(c); push(c, P_DISCONNECTED, 0, 0); });
    return ret;
}

const char *valvalix_inverse_get_socket_addr_str(void *cl) { return ((client_t *)cl)->addr; }
uint64_t valvalix_inverse_get_client_id(void *cl) { return ((client_t *)cl)->connected ? ((client_t *)cl)->cid : 0; }
uint32_t valvalix_inverse_get_process_id(void *cl) { (void)cl; return (uint32_t)getpid(); }

/* Takes the oldest reply, or writes a Nil one when there is none. */
int valvalix_inverse_poll(void *cl, poll_t *dst)
{
    client_t *c = cl;
    LOCKED(
        if (c->count == 0) memset(dst, 0, sizeof *dst);
        else { *dst = c->queue[c->head]; c->head = (c->head + 1) % QUEUE_LEN; c->count--; });
    return OK;
}

int valvalix_inverse_latest(void *cl, uint32_t did, latest_t *dst)
{
    int ret = OK;
    (void)cl;
    LOCKED(
        sim_t *d = find(did);
        if (!d) ret = ERR_UNKNOWN;
        else {
            memset(dst, 0, sizeof *dst);
            dst->device = d->device; dst->inverse = d->inverse; dst->grip = d->q;
            dst->cursor = d->cursor; dst->joints = d->joints;
        });
    return ret;
}

int valvalix_inverse_device_list(void *cl, uint32_t *dst, uint64_t *len)
{
    if (!((client_t *)cl)->connected) return ERR_UNKNOWN;
    for (uint64_t i = 0; i < 2 && i < *len; i++) dst[i] = g_devices[i].id;
    if (*len > 2) *len = 2;
    return OK;
}

int valvalix_inverse_ping_async(void *cl, uint8_t rid)
{
    client_t *c = cl;
    int ret = OK;
    LOCKED(if (!c->connected) ret = ERR_UNKNOWN; else push(c, P_PONG, rid, 0));
    return ret;
}

int valvalix_inverse_open_device(void *cl, uint32_t did, uint8_t rid, uint16_t poll_rate)
{
    (void)poll_rate;
    DEVICE_REQUEST(false,
        d->device.owner_cid = c->cid;
        push(c, P_DEVICE_OPENED, rid, did);
        push_state(c, d);
        if (d->device.type == T_INVERSE3) push(c, P_STATUS_UPDATE_INVERSE, 0, did)->data.status_inverse = (status_inverse_t){ 36.5f, 1 };
        else push(c, P_STATUS_UPDATE_VERSEGRIP, 0, did)->data.status_grip = (status_grip_t){ 0, 50 });
}

int valvalix_inverse_close_device(void *cl, uint32_t did, uint8_t rid)
{
    DEVICE_REQUEST(false,
        if (d->device.owner_cid == c->cid) d->device.owner_cid = 0;
        push(c, P_DEVICE_CLOSED, rid, did);
        push(c, P_STATS_DEVICE, 0, did)->data.stats_device = d->stats);
}

int valvalix_inverse_extended_firmware_version(void *cl, uint32_t did, uint8_t rid)
{
    DEVICE_REQUEST(false, memset(push(c, P_FIRMWARE, rid, did)->data.guid, (int)did, 16));
}

int valvalix_inverse_get_orientation(void *cl, uint32_t did, uint8_t rid)
{
    DEVICE_REQUEST(false, push(c, P_ORIENTATION, rid, did)->data.q = d->q);
}

/* Setters have no request id: a missing device or a grip is the call's own error. */
static int set_motion(client_t *c, uint32_t did, uint8_t mode, const vec3 *force, const vec3 *target)
{
    int ret = OK;
    LOCKED(
        sim_t *d = find(did);
        if (!c->connected || !d || d->device.type != T_INVERSE3) ret = ERR_UNKNOWN;
        else {
            pair_t *s = mode == MODE_CURSOR ? &d->cursor : &d->joints;
            d->inverse.operating_mode = mode;
            d->stats.commands++;
            if (force) {
                step(s, *force, mode == MODE_CURSOR ? MASS : INERTIA);
                if (mode == MODE_JOINTS) d->current = (vec3){ force->x * 10, force->y * 10, force->z * 10 };
            } else {
                s->a = *target;
                s->b = (vec3){ 0, 0, 0 };
            }
            push_state(c, d);
        });
    return ret;
}

int valvalix_inverse_cursor_set_force(void *cl, uint32_t did, const vec3 *v) { return set_motion(cl, did, MODE_CURSOR, v, NULL); }
int valvalix_inverse_cursor_set_position(void *cl, uint32_t did, const vec3 *v) { return set_motion(cl, did, MODE_CURSOR, NULL, v); }
int valvalix_inverse_joints_set_torque(void *cl, uint32_t did, const vec3 *v) { return set_motion(cl, did, MODE_JOINTS, v, NULL); }
int valvalix_inverse_joints_set_angles(void *cl, uint32_t did, const vec3 *v) { return set_motion(cl, did, MODE_JOINTS, NULL, v); }

int valvalix_inverse_config_save(void *cl, uint32_t did, uint8_t rid)
{
    DEVICE_REQUEST(true, push(c, P_CONFIG_SAVE, rid, did)->data.u8 = d->unsaved; d->unsaved = 0);
}

int valvalix_inverse_config_get_gravity_compensation(void *cl, uint32_t did, uint8_t rid)
{
    DEVICE_REQUEST(true, push(c, P_CONFIG_GRAVITY, rid, did)->data.gravity = d->gravity);
}

int valvalix_inverse_config_set_gravity_compensation(void *cl, uint32_t did, uint8_t rid, const gravity_t *v)
{
    DEVICE_REQUEST(true, d->gravity = *v; d->unsaved = 1; push(c, P_CONFIG_GRAVITY, rid, did)->data.gravity = d->gravity);
}

int valvalix_inverse_config_get_torque_scaling(void *cl, uint32_t did, uint8_t rid)
{
    DEVICE_REQUEST(true, push(c, P_CONFIG_TORQUE_SCALING, rid, did)->data.b = d->torque_scaling);
}

int valvalix_inverse_config_set_torque_scaling(void *cl, uint32_t did, uint8_t rid, const bool *v)
{
    DEVICE_REQUEST(true, d->torque_scaling = *v; d->unsaved = 1; push(c, P_CONFIG_TORQUE_SCALING, rid, did)->data.b = d->torque_scaling);
}

int valvalix_inverse_config_get_handedness(void *cl, uint32_t did, uint8_t rid)
{
    DEVICE_REQUEST(true, push(c, P_CONFIG_HANDEDNESS, rid, did)->data.u8 = d->inverse.handedness);
}

int valvalix_inverse_config_set_handedness(void *cl, uint32_t did, uint8_t rid, const uint8_t *v)
{
    DEVICE_REQUEST(true, d->inverse.handedness = *v; d->unsaved = 1; push(c, P_CONFIG_HANDEDNESS, rid, did)->data.u8 = d->inverse.handedness);
}

int valvalix_inverse_status_get_motor_current(void *cl, uint32_t did, uint8_t rid)
{
    DEVICE_REQUEST(true, memcpy(push(c, P_MOTOR_CURRENT, rid, did)->data.f3, &d->current, sizeof d->current));
}

int valvalix_inverse_status_get_power_supply(void *cl, uint32_t did, uint8_t rid)
{
    DEVICE_REQUEST(true, push(c, P_POWER_SUPPLY, rid, did)->data.u8 = 1);
}

int valvalix_inverse_service_get_list_clients(void *cl, uint8_t rid)
{
    client_t *c = cl;
    int ret = OK;
    LOCKED(
        if (!c->connected) ret = ERR_UNKNOWN;
        else {
            list_clients_t *l = &push(c, P_LIST_CLIENTS, rid, 0)->data.list;
            for (int i = 0; i < MAX_CLIENTS; i++)
                if (g_clients[i]) l->cids[l->count++] = g_clients[i]->cid;
        });
    return ret;
}

int valvalix_inverse_service_get_client_info(void *cl, uint64_t cid, uint8_t rid)
{
    client_t *c = cl;
    int ret = OK;
    LOCKED(
        client_t *found = NULL;
        for (int i = 0; i < MAX_CLIENTS; i++)
            if (g_clients[i] && g_clients[i]->cid == cid) found = g_clients[i];
        if (!c->connected) ret = ERR_UNKNOWN;
        else if (!found) push_error(c, rid, 0);
        else {
            get_client_t *g = &push(c, P_GET_CLIENT, rid, 0)->data.client;
            g->cid = cid; g->pid = (uint32_t)getpid();
            memcpy(g->desc, found->desc, sizeof g->desc);
        });
    return ret;
}

uint64_t valvalix_inverse_struct_poll_size(void) { return sizeof(poll_t); }
uint64_t valvalix_inverse_struct_latest_size(void) { return sizeof(latest_t); }
