/*
 * valvalix-device: a stand-in for an Inverse3 arm or a handle on a serial line, for the SDK's
 * tests and its example. It is not a device simulation beyond what the wire protocol needs
 * (the requests listed below): it opens a pseudo terminal, links the slave side under the
 * given name (on Linux a link `COM7` in the working folder is port COM7), and answers each
 * request from its own state until it is killed.
 *
 *   valvalix-device inverse3|handle LINKNAME [--id N]
 *
 * --id N      the device id in the wakeup reply (decimal or 0x..). A handle with an id of
 *             0xF000 or above is taken by the SDK as wireless, any other as wired.
 * On stdout: one line "ready LINKNAME /dev/pts/N" once it listens. SIGTERM/SIGINT remove the
 * link and end it. Unknown request bytes are dropped one at a time (resync on the next byte).
 *
 * Requests (little-endian, float32) and what the stand-in does with them:
 *   0x0A wakeup        arm: 0x0B id type=1 v1.2 device-Guid; handle: 0xD0 0 id type=2 v1.1.
 *                      Replies still queued for the port (a client gone or paused) are dropped.
 *   0x0D 0xD1 / 0xD2   same two bytes, 0, device Guid (from type and id) / firmware Guid.
 *                      A handle also takes the one-byte form D1 / D2 and answers D1 / D2, 0, Guid.
 *   0x0E 0xE1/E2/E3    + 0 get | 1 set + body: gravity compensation (bool, float), torque
 *                      scaling (bool), handedness (u8); a set is what a later get returns.
 *   0x0E 0xE0 save     0x0E 0xE0 + number of settings changed since the last save.
 *   0x0C / 0xAC / 0xAA / 0xAB   orientation w,x,y,z (fixed, 30 deg about z) / power 1 /
 *                      temperature 31.5 / motor currents (follow the last torques or force).
 *   0x1A torques, 0x1C angle targets + 3 floats    0x1B + 3 angles, 3 angular velocities.
 *   0x2A force, 0x2C position target + 3 floats    0x2B + position xyz, velocity xyz.
 *   handle: 0xDB u16 id, u8 len, bytes   0xDA u16 id, u8 error 0, u8 hall 200, w,x,y,z
 *                      (fixed, 20 deg about x), u8 len, bytes: the user data last sent. A wired
 *                      handle pads the bytes with zeros to 4, a fixed 25 data bytes.
 *           0xDA       the same status, user data unchanged.  0xDF u16 id   0xDF id, error 0.
 *
 * Arm state: cursor position/velocity (metres, m/s) and joint angles (degrees) with joint
 * velocities (rad/s, the unit the SDK's Jacobian works in), kept consistent with the forward and
 * inverse kinematics of the SDK's default parameters. Motion runs on the real time between
 * commands. No gravity, no spring: a force pushes a damped mass (1 N gives 0.1 m/s), a position
 * target is approached (time constant 50 ms), torques drive damped joints, angle targets are
 * approached, and the cursor is kept within 8 cm of the rest point (0, -0.15, 0.15).
 */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <math.h>
#include <poll.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <termios.h>
#include <time.h>
#include <unistd.h>

#define DEG (M_PI / 180.0)
#define WORKSPACE_RADIUS 0.08
static const double REST[3] = {0.0, -0.15, 0.15};

static volatile sig_atomic_t g_stop;
static int g_handle;                      /* 0 = inverse3, 1 = handle */
static unsigned g_id;
static int g_master = -1, g_slave = -1;
static const char *g_link;

/* configuration: what a set stores is what a later get returns; save counts the changes */
struct config { uint8_t grav_on; float grav_scale; uint8_t torque_on; uint8_t hand; };
static struct config g_cfg = {1, 1.0f, 1, 1}, g_saved = {1, 1.0f, 1, 1};

/* arm state */
static double g_pos[3], g_vel[3], g_ang[3], g_angvel[3], g_last;
static float g_orient[4] = {0.9659258f, 0.0f, 0.0f, 0.2588190f};   /* w,x,y,z: 30 deg about z */
static float g_temperature = 31.5f, g_currents[3];
static uint8_t g_power = 1;

/* handle state */
static uint8_t g_user[255], g_user_len, g_hall = 200, g_error;
static float g_handle_orient[4] = {0.9848078f, 0.1736482f, 0.0f, 0.0f}; /* 20 deg about x */

/* ---- kinematics: default parameters of the SDK's Inverse3 kinematics ---- */
static const double l1 = 0.14, L1 = 0.165, l2 = 0.14, L2 = 0.165;
/* frames as d, theta, a, alpha: f0, f1, fP */
static const double F0[4] = {0.18645, 0, 0, 0}, F1[4] = {0, 0, 0, M_PI / 2}, FP[4] = {-0.0223, -M_PI / 2, 0, 0};

typedef double m3[3][3];
static void rot(m3 r, double t, double a)
{
    double ct = cos(t), st = sin(t), ca = cos(a), sa = sin(a);
    m3 m = {{ct, -st * ca, st * sa}, {st, ct * ca, -ct * sa}, {0, sa, ca}};
    memcpy(r, m, sizeof m);
}
static void mul(m3 a, m3 b) /* a = a * b */
{
    m3 r;
    for (int i = 0; i < 3; i++)
        for (int j = 0; j < 3; j++) r[i][j] = a[i][0] * b[0][j] + a[i][1] * b[1][j] + a[i][2] * b[2][j];
    memcpy(a, r, sizeof r);
}
static void tv(m3 m, const double v[3], double o[3])
{
    for (int i = 0; i < 3; i++) o[i] = m[i][0] * v[0] + m[i][1] * v[1] + m[i][2] * v[2];
}
static void frame(m3 r, double p[3], double d, double theta, double a, double alpha)
{
    double o[3], z[3] = {0, 0, d}, x[3] = {a, 0, 0};
    m3 t;
    tv(r, z, o); for (int i = 0; i < 3; i++) p[i] += o[i];
    rot(t, theta, 0); mul(r, t);
    tv(r, x, o); for (int i = 0; i < 3; i++) p[i] += o[i];
    rot(t, 0, alpha); mul(r, t);
}
static void chain(m3 r, double p[3], double angle0)
{
    m3 id = {{1, 0, 0}, {0, 1, 0}, {0, 0, 1}};
    memcpy(r, id, sizeof id); p[0] = p[1] = p[2] = 0;
    frame(r, p, F0[0], angle0, F0[2], F0[3]);
    frame(r, p, F1[0], F1[1], F1[2], F1[3]);
    frame(r, p, FP[0], FP[1], FP[2], FP[3]);
}
static void forward(const double ang[3], double out[3])          /* degrees -> metres */
{
    double t1 = ang[1] * DEG, t2 = ang[2] * DEG;
    double pax = l1 * cos(t1), pay = l1 * sin(t1), pbx = l2 * cos(t2), pby = l2 * sin(t2);
    double hx = pbx - pax, hy = pby - pay, hl2 = hx * hx + hy * hy, hl = sqrt(hl2);
    hx /= hl; hy /= hl;
    double dot = -(L2 * L2 - hl2 - L1 * L1) / (2 * L1 * hl);
    double h1x = L1 * dot * hx, h1y = L1 * dot * hy, cr = sqrt(1 - dot * dot), h1l = sqrt(h1x * h1x + h1y * h1y);
    double pe[3] = {pax + h1x - L1 * cr * h1y / h1l, pay + h1y + L1 * cr * h1x / h1l, 0}, o[3];
    m3 r;
    chain(r, out, F0[1] + ang[0] * DEG);
    tv(r, pe, o);
    for (int i = 0; i < 3; i++) out[i] += o[i];
}
static int inverse(const double p[3], double ang[3])             /* metres -> degrees; 0 = fail */
{
    double mag = sqrt(p[0] * p[0] + p[1] * p[1]);
    double a0 = F0[1] + atan2(p[1], p[0]) + asin(FP[0] / mag);
    double org[3], rbe[3], rbp[3], pe[3];
    m3 r, t;
    chain(r, org, a0);
    for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++) t[i][j] = r[j][i];
    tv(t, p, rbe); tv(t, org, rbp);
    for (int i = 0; i < 3; i++) pe[i] = rbe[i] - rbp[i];
    double eta = atan2(pe[1], pe[0]), r2 = pe[0] * pe[0] + pe[1] * pe[1] + pe[2] * pe[2];
    double g = acos(-(L1 * L1 - r2 - l1 * l1) / (2.0 * sqrt(r2) * l1));
    ang[0] = a0 / DEG; ang[1] = (g + eta) / DEG; ang[2] = (eta - g) / DEG;
    return !isnan(ang[0]) && !isnan(ang[1]) && !isnan(ang[2]);
}
static int in_workspace(const double p[3])
{
    double d2 = 0;
    for (int i = 0; i < 3; i++) d2 += (p[i] - REST[i]) * (p[i] - REST[i]);
    return !isnan(d2) && d2 <= WORKSPACE_RADIUS * WORKSPACE_RADIUS * 1.0001;
}

/* ---- motion: advanced by the real time since the previous command (at most 20 ms) ---- */
enum { FORCE, POSITION, TORQUE, ANGLES };
static double now(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec + ts.tv_nsec * 1e-9;
}
static void advance(int mode, const float cmd[3])
{
    double t = now(), dt = t - g_last, np[3], nq[3];
    g_last = t;
    if (dt > 0.02) dt = 0.02;
    if (dt <= 0 || !isfinite(cmd[0]) || !isfinite(cmd[1]) || !isfinite(cmd[2])) return;
    if (mode == FORCE || mode == POSITION) {
        double v[3], d2 = 0;
        for (int i = 0; i < 3; i++) {
            if (mode == FORCE)          /* mass 0.2 kg, damping 10 N s/m, implicit step */
                v[i] = (g_vel[i] + dt * cmd[i] / 0.2) / (1 + dt * 10.0 / 0.2);
            else                        /* first-order approach, time constant 50 ms */
                v[i] = (cmd[i] - g_pos[i]) / fmax(0.05, dt);
            d2 += v[i] * v[i];
        }
        if (mode == POSITION && d2 > 0.25) for (int i = 0; i < 3; i++) v[i] *= 0.5 / sqrt(d2);
        double off[3], n = 0;
        for (int i = 0; i < 3; i++) { np[i] = g_pos[i] + v[i] * dt; off[i] = np[i] - REST[i]; n += off[i] * off[i]; }
        if (n > WORKSPACE_RADIUS * WORKSPACE_RADIUS) {          /* stop at the sphere */
            n = sqrt(n);
            for (int i = 0; i < 3; i++) { np[i] = REST[i] + off[i] * WORKSPACE_RADIUS / n; v[i] = (np[i] - g_pos[i]) / dt; }
        }
        if (!inverse(np, nq)) { memset(g_vel, 0, sizeof g_vel); memset(g_angvel, 0, sizeof g_angvel); return; }
        for (int i = 0; i < 3; i++) {
            g_angvel[i] = (nq[i] - g_ang[i]) * DEG / dt;
            g_vel[i] = v[i]; g_pos[i] = np[i]; g_ang[i] = nq[i];
        }
    } else {
        double w[3];
        for (int i = 0; i < 3; i++) {
            if (mode == TORQUE)         /* inertia 0.002 kg m^2, damping 0.05 N m s/rad */
                w[i] = (g_angvel[i] + dt * cmd[i] / 0.002) / (1 + dt * 0.05 / 0.002);
            else                        /* first-order approach, at most 5 rad/s */
                w[i] = fmax(-5, fmin(5, (cmd[i] - g_ang[i]) * DEG / fmax(0.05, dt)));
            nq[i] = g_ang[i] + w[i] / DEG * dt;
        }
        forward(nq, np);
        if (!in_workspace(np)) { memset(g_vel, 0, sizeof g_vel); memset(g_angvel, 0, sizeof g_angvel); return; }
        for (int i = 0; i < 3; i++) {
            g_vel[i] = (np[i] - g_pos[i]) / dt;
            g_angvel[i] = w[i]; g_pos[i] = np[i]; g_ang[i] = nq[i];
        }
    }
}

/* ---- replies: little-endian, written to the master in one write ---- */
static uint8_t g_out[512];
static size_t g_n;
static void u8(unsigned v) { g_out[g_n++] = (uint8_t)v; }
static void u16(unsigned v) { u8(v & 0xff); u8(v >> 8); }
static void f32(float f) { uint32_t u; memcpy(&u, &f, 4); for (int i = 0; i < 4; i++) u8(u >> (8 * i)); }
static float rf32(const uint8_t *p) { uint32_t u = p[0] | p[1] << 8 | p[2] << 16 | (uint32_t)p[3] << 24; float f; memcpy(&f, &u, 4); return f; }
static void guid(int firmware)
{
    /* device Guid from type and id; firmware Guid fixed per type */
    static const uint8_t base[16] = {0x56, 0x56, 0x58, 0x2d, 0, 0, 0, 0x40, 0x80, 0x53, 0x54, 0x41, 0x4e, 0x44, 0, 0};
    for (int i = 0; i < 16; i++) {
        uint8_t b = base[i];
        if (i == 4) b = firmware ? 0xF0 : (uint8_t)g_handle;
        if (i == 5) b = firmware ? 1 : g_id & 0xff;
        if (i == 6) b = firmware ? 0 : (g_id >> 8) & 0xff;
        u8(b);
    }
}
static void send_reply(void)
{
    size_t off = 0;
    double give_up = now() + 0.2;
    while (off < g_n && now() < give_up) {
        ssize_t w = write(g_master, g_out + off, g_n - off);
        if (w > 0) { off += (size_t)w; continue; }
        if (w < 0 && errno != EAGAIN && errno != EINTR) break;
        tcflush(g_slave, TCIFLUSH);                 /* nobody reads: drop what is queued */
        usleep(1000);
    }
    g_n = 0;
}
static void cursor_reply(void)
{
    u8(0x2B);
    for (int i = 0; i < 3; i++) f32((float)g_pos[i]);
    for (int i = 0; i < 3; i++) f32((float)g_vel[i]);
}
static void joint_reply(void)
{
    u8(0x1B);
    for (int i = 0; i < 3; i++) f32((float)g_ang[i]);
    for (int i = 0; i < 3; i++) f32((float)g_angvel[i]);
}
static void handle_status(void)
{
    u8(0xDA); u16(g_id); u8(g_error); u8(g_hall);
    for (int i = 0; i < 4; i++) f32(g_handle_orient[i]);
    u8(g_user_len);
    for (int i = 0; i < g_user_len || (g_id < 0xF000 && i < 4); i++) u8(i < g_user_len ? g_user[i] : 0);
}

/* Answers the request at the start of b. Returns the bytes it used: 0 = wait for more,
 * 1 with no reply = an unknown byte dropped. */
#define NEED(k) do { if (n < (size_t)(k)) return 0; } while (0)
static size_t request(const uint8_t *b, size_t n)
{
    float c[3];
    switch (b[0]) {
    case 0x0A:                                              /* wakeup */
        tcflush(g_slave, TCIFLUSH);                         /* a new exchange: drop stale replies */
        if (g_handle) { u8(0xD0); u8(0); u16(g_id); u8(2); u8(1); u8(1); }
        else { u8(0x0B); u16(g_id); u8(1); u8(1); u8(2); guid(0); }
        return 1;
    case 0x0D:                                              /* device id / firmware id */
        NEED(2);
        if (b[1] != 0xD1 && b[1] != 0xD2) return 1;
        u8(0x0D); u8(b[1]); u8(0); guid(b[1] == 0xD2);
        return 2;
    }
    if (g_handle) switch (b[0]) {
    case 0xDB:                                              /* state: u16 id, u8 len, bytes */
        NEED(4); NEED(4 + b[3]);
        g_user_len = b[3];
        memcpy(g_user, b + 4, b[3]);
        handle_status();
        return 4 + b[3];
    case 0xDA: handle_status(); return 1;                   /* status query */
    case 0xD1: case 0xD2: u8(b[0]); u8(0); guid(b[0] == 0xD2); return 1;  /* one-byte form */
    case 0xDF: NEED(3); u8(0xDF); u16(b[1] | b[2] << 8); u8(g_error); return 3;
    default: return 1;
    }
    switch (b[0]) {
    case 0x0E: {                                            /* configuration */
        NEED(2);
        if (b[1] == 0xE0) {
            int changed = (g_cfg.grav_on != g_saved.grav_on || g_cfg.grav_scale != g_saved.grav_scale)
                        + (g_cfg.torque_on != g_saved.torque_on) + (g_cfg.hand != g_saved.hand);
            g_saved = g_cfg;
            u8(0x0E); u8(0xE0); u8(changed);
            return 2;
        }
        int body = b[1] == 0xE1 ? 5 : (b[1] == 0xE2 || b[1] == 0xE3) ? 1 : -1;
        if (body < 0) return 1;
        NEED(3);
        if (b[2] > 1) return 1;
        NEED(3 + body);
        int set = b[2] == 1;
        u8(0x0E); u8(b[1]);
        if (b[1] == 0xE1) {
            if (set) { g_cfg.grav_on = b[3] != 0; g_cfg.grav_scale = rf32(b + 4); }
            u8(g_cfg.grav_on); f32(g_cfg.grav_scale);
        } else if (b[1] == 0xE2) {
            if (set) g_cfg.torque_on = b[3] != 0;
            u8(g_cfg.torque_on);
        } else {
            if (set) g_cfg.hand = b[3];
            u8(g_cfg.hand);
        }
        return 3 + body;
    }
    case 0x0C: u8(0x0C); for (int i = 0; i < 4; i++) f32(g_orient[i]); return 1;
    case 0xAC: u8(0xAC); u8(g_power); return 1;
    case 0xAA: u8(0xAA); f32(g_temperature); return 1;
    case 0xAB: u8(0xAB); for (int i = 0; i < 3; i++) f32(g_currents[i]); return 1;
    case 0x1A: case 0x1C: case 0x2A: case 0x2C:
        NEED(13);
        for (int i = 0; i < 3; i++) c[i] = rf32(b + 1 + 4 * i);
        if (b[0] == 0x1A) for (int i = 0; i < 3; i++) g_currents[i] = c[i] * 2.5f;  /* A per N m */
        if (b[0] == 0x2A) for (int i = 0; i < 3; i++) g_currents[i] = c[i] * 0.3f;
        advance(b[0] == 0x1A ? TORQUE : b[0] == 0x1C ? ANGLES : b[0] == 0x2A ? FORCE : POSITION, c);
        if (b[0] < 0x20) joint_reply(); else cursor_reply();
        return 13;
    default: return 1;
    }
}

static void on_signal(int s) { (void)s; g_stop = 1; }
static void usage(void)
{
    fprintf(stderr, "usage: valvalix-device inverse3|handle LINKNAME [--id N]\n");
    exit(2);
}

int main(int argc, char **argv)
{
    if (argc < 3) usage();
    if (!strcmp(argv[1], "handle")) g_handle = 1;
    else if (strcmp(argv[1], "inverse3")) usage();
    g_link = argv[2];
    g_id = g_handle ? 0x2001 : 0x1001;
    for (int i = 3; i < argc; i++) {
        char *end;
        if (!strcmp(argv[i], "--id") && i + 1 < argc) {
            unsigned long v = strtoul(argv[++i], &end, 0);
            if (*end || v > 0xffff) usage();
            g_id = (unsigned)v;
        } else usage();
    }

    g_master = posix_openpt(O_RDWR | O_NOCTTY);
    if (g_master < 0 || grantpt(g_master) || unlockpt(g_master)) { perror("posix_openpt"); return 1; }
    const char *slave = ptsname(g_master);
    struct termios tio;
    tcgetattr(g_master, &tio);
    cfmakeraw(&tio);
    tcsetattr(g_master, TCSANOW, &tio);
    /* keep one slave descriptor open, so a client closing the port does not hang up the master */
    g_slave = open(slave, O_RDWR | O_NOCTTY);
    if (g_slave < 0) { perror(slave); return 1; }
    fcntl(g_master, F_SETFL, fcntl(g_master, F_GETFL) | O_NONBLOCK);

    struct stat st;
    if (lstat(g_link, &st) == 0 && S_ISLNK(st.st_mode)) unlink(g_link);   /* left by an earlier run */
    if (symlink(slave, g_link)) { perror(g_link); return 1; }

    struct sigaction sa;
    memset(&sa, 0, sizeof sa);
    sa.sa_handler = on_signal;
    sigaction(SIGTERM, &sa, NULL);
    sigaction(SIGINT, &sa, NULL);
    sigaction(SIGHUP, &sa, NULL);
    signal(SIGPIPE, SIG_IGN);

    g_last = now();
    memcpy(g_pos, REST, sizeof g_pos);
    inverse(g_pos, g_ang);

    printf("ready %s %s\n", g_link, slave);
    fflush(stdout);

    uint8_t in[4096];
    size_t have = 0;
    double last_byte = 0, last_request = 0;
    while (!g_stop) {
        struct pollfd pfd = {g_master, POLLIN, 0};
        int r = poll(&pfd, 1, 50);
        if (r > 0 && (pfd.revents & POLLIN)) {
            ssize_t got = read(g_master, in + have, sizeof in - have);
            if (got > 0) { have += (size_t)got; last_byte = now(); }
        } else if (r > 0) usleep(10000);                    /* hang-up without data: wait */
        size_t used;
        while (have > 0) {
            /* after a pause (or a new client) replies still queued for the port are stale */
            if (now() - last_request > 0.1) tcflush(g_slave, TCIFLUSH);
            used = request(in, have);
            if (used) last_request = now();
            if (used == 0) {
                if (now() - last_byte < 0.2 && have < sizeof in) break;
                used = 1;                                   /* a request never completed */
                g_n = 0;
                last_request = now();
            }
            if (g_n) send_reply();
            memmove(in, in + used, have - used);
            have -= used;
        }
    }
    unlink(g_link);
    return 0;
}
