/* Stand-in for the SerialTools driver SerialXP (libSerialXP.so), as far as
   SerialNET's VPort and Error call it. A created virtual port is a Linux
   pseudo-terminal: the entry COMn of the ports folder (ports.h) links to
   its slave, which a Port or another program opens; this side reads and
   writes the master. Strings in are UTF-16, strings out are BSTRs that
   liboleaut32's SysFreeString frees. */
#include <errno.h>
#include <fcntl.h>
#include <poll.h>
#include <pthread.h>
#include <pty.h>
#include <stdint.h>
#include <string.h>
#include <sys/stat.h>
#include <termios.h>
#include <time.h>
#include <unistd.h>
#include "ports.h"

typedef uint16_t wchar;

typedef struct {
    pthread_mutex_t lock;
    int com, created, deleted, escape, busy;
    int master, wake[2];
    wchar *start, *end;
    int buffer_size, timeout;
    wchar *pending; /* received, not yet returned */
    size_t npending;
} VPort;

static pthread_mutex_t table_lock = PTHREAD_MUTEX_INITIALIZER;
static VPort **table;
static int ntable;

/* The error of the last call, per thread, so that the event thread's
   calls do not clear what the caller's thread is about to read. */
static __thread int err_handle;
static __thread short err_num;
static __thread const char *err_text;

static int set_error(int h, short num, const char *text)
{
    err_handle = h;
    err_num = num;
    err_text = text;
    return 0;
}

static VPort *get(int h)
{
    VPort *v = NULL;
    set_error(h, 0, NULL);
    pthread_mutex_lock(&table_lock);
    if (h > 0 && h <= ntable && !table[h - 1]->deleted)
        v = table[h - 1];
    pthread_mutex_unlock(&table_lock);
    if (!v)
        set_error(h, 5, "Invalid virtual port handle");
    return v;
}

static wchar *bstr(const wchar *s, size_t n)
{
    uint32_t *b = malloc(4 + 2 * n + 2);
    b[0] = (uint32_t)(2 * n);
    memcpy(b + 1, s, 2 * n);
    ((wchar *)(b + 1))[n] = 0;
    return (wchar *)(b + 1);
}

static size_t wlen(const wchar *s)
{
    size_t n = 0;
    while (s && s[n])
        n++;
    return n;
}

static wchar *wdup(const wchar *s)
{
    size_t n = wlen(s);
    wchar *d;
    if (n == 0)
        return NULL;
    d = malloc(2 * n + 2);
    memcpy(d, s, 2 * n + 2);
    return d;
}

static long now_ms(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec * 1000L + ts.tv_nsec / 1000000;
}

int VPort_New(void)
{
    VPort *v = calloc(1, sizeof *v);
    int h;
    pthread_mutex_init(&v->lock, NULL);
    v->com = 1;
    v->master = -1;
    pipe(v->wake);
    fcntl(v->wake[0], F_SETFL, O_NONBLOCK);
    pthread_mutex_lock(&table_lock);
    table = realloc(table, (ntable + 1) * sizeof *table);
    table[ntable] = v;
    h = ++ntable;
    pthread_mutex_unlock(&table_lock);
    return h;
}

int VPort_GetErrHandle(int h)
{
    return h;
}

short Error_ErrNum(int h)
{
    return err_handle == h ? err_num : 0;
}

void Error_ErrDesc(int h, wchar **msg)
{
    wchar w[256];
    size_t n = 0;
    const char *t = (err_handle == h && err_text) ? err_text : "";
    while (t[n] && n < 255) {
        w[n] = (unsigned char)t[n];
        n++;
    }
    *msg = bstr(w, n);
}

/* A blocking call holds the port; the master and the wake pipe are closed
   only when no call holds them any longer. */
static int enter(int h, VPort *v)
{
    int ok;
    pthread_mutex_lock(&v->lock);
    ok = v->created;
    if (ok)
        v->busy++;
    pthread_mutex_unlock(&v->lock);
    return ok ? 1 : set_error(h, 3, "Virtual port is not created");
}

static void release(VPort *v)
{
    if (!v->created && v->busy == 0 && v->master >= 0) {
        close(v->master);
        v->master = -1;
    }
    if (v->deleted && v->busy == 0 && v->wake[0] >= 0) {
        close(v->wake[0]);
        close(v->wake[1]);
        v->wake[0] = v->wake[1] = -1;
    }
}

static void leave(VPort *v)
{
    pthread_mutex_lock(&v->lock);
    v->busy--;
    release(v);
    pthread_mutex_unlock(&v->lock);
}

static void remove_port(VPort *v)
{
    char path[4200];
    if (!v->created)
        return;
    v->created = 0;
    port_path(path, sizeof path, v->com);
    unlink(path);
    write(v->wake[1], "x", 1); /* wakes every call blocked on this port */
    release(v);
}

static int create_port(int h, VPort *v)
{
    char path[4200], dir[4096], name[256];
    struct termios t;
    struct stat st;
    int slave;
    char c;
    if (v->created)
        return 1;
    port_path(path, sizeof path, v->com);
    if (lstat(path, &st) == 0)
        return set_error(h, 1, "A port with this number already exists");
    mkdir(ports_dir(dir, sizeof dir), 0777);
    memset(&t, 0, sizeof t);
    cfmakeraw(&t);
    cfsetspeed(&t, B9600);
    t.c_cflag |= CREAD | CLOCAL;
    if (v->master >= 0 || openpty(&v->master, &slave, name, &t, NULL) != 0)
        return set_error(h, 4, "Could not create the virtual port");
    close(slave);
    if (symlink(name, path) != 0) {
        close(v->master);
        v->master = -1;
        return set_error(h, 4, "Could not create the virtual port");
    }
    fcntl(v->master, F_SETFL, O_NONBLOCK);
    while (read(v->wake[0], &c, 1) == 1) /* a wake-up left by the last removal */
        ;
    v->npending = 0;
    v->created = 1;
    return 1;
}

/* The handle is spent; its entry stays, so that a late call finds it
   deleted instead of freed memory. */
void VPort_Delete(int h)
{
    VPort *v = get(h);
    if (!v)
        return;
    pthread_mutex_lock(&v->lock);
    remove_port(v);
    v->deleted = 1;
    release(v);
    pthread_mutex_unlock(&v->lock);
}

int VPort_GetCreated(int h)
{
    VPort *v = get(h);
    return v ? v->created : 0;
}

void VPort_SetCreated(int h, int created)
{
    VPort *v = get(h);
    if (!v)
        return;
    pthread_mutex_lock(&v->lock);
    if (created)
        create_port(h, v);
    else
        remove_port(v);
    pthread_mutex_unlock(&v->lock);
}

int VPort_GetComPort(int h)
{
    VPort *v = get(h);
    return v ? v->com : 0;
}

void VPort_SetComPort(int h, int com)
{
    VPort *v = get(h);
    if (!v)
        return;
    if (v->created)
        set_error(h, 2, "ComPort cannot be changed while the virtual port is created");
    else
        v->com = com;
}

static wchar *get_string(VPort *v, wchar *const *field)
{
    wchar *out;
    pthread_mutex_lock(&v->lock);
    out = *field ? bstr(*field, wlen(*field)) : NULL;
    pthread_mutex_unlock(&v->lock);
    return out;
}

static void set_string(VPort *v, wchar **field, const wchar *s)
{
    pthread_mutex_lock(&v->lock);
    free(*field);
    *field = wdup(s);
    pthread_mutex_unlock(&v->lock);
}

void VPort_GetStartTrigger(int h, wchar **t) { VPort *v = get(h); *t = v ? get_string(v, &v->start) : NULL; }
void VPort_SetStartTrigger(int h, const wchar *t) { VPort *v = get(h); if (v) set_string(v, &v->start, t); }
void VPort_GetEndTrigger(int h, wchar **t) { VPort *v = get(h); *t = v ? get_string(v, &v->end) : NULL; }
void VPort_SetEndTrigger(int h, const wchar *t) { VPort *v = get(h); if (v) set_string(v, &v->end, t); }
int VPort_GetBufferSize(int h) { VPort *v = get(h); return v ? v->buffer_size : 0; }
void VPort_SetBufferSize(int h, int n) { VPort *v = get(h); if (v) v->buffer_size = n; }
int VPort_GetTimeout(int h) { VPort *v = get(h); return v ? v->timeout : 0; }
void VPort_SetTimeout(int h, int ms) { VPort *v = get(h); if (v) v->timeout = ms; }
void VPort_EscapeZeros(int h) { VPort *v = get(h); if (v) v->escape = 1; }

/* Whether another program has the slave open: the master hangs up while
   no slave is open. */
static int slave_open(VPort *v)
{
    struct pollfd p = {v->master, 0, 0};
    return poll(&p, 1, 0) >= 0 && !(p.revents & POLLHUP);
}

/* Waits up to ms (negative: no limit) for data. 1: data, 0: time out or
   the other side closed (when stop_on_close), -1: the port was removed. */
static int wait_data(VPort *v, long ms, int stop_on_close)
{
    long until = now_ms() + ms;
    for (;;) {
        struct pollfd p[2] = {{v->master, POLLIN, 0}, {v->wake[0], POLLIN, 0}};
        long left = ms < 0 ? 1000 : until - now_ms();
        if (left < 0)
            left = 0;
        if (!v->created)
            return -1;
        if (poll(p, 2, 0) > 0 && (p[0].revents & POLLHUP) && !(p[0].revents & POLLIN)) {
            if (stop_on_close)
                return 0;
            poll(p + 1, 1, left < 20 ? left : 20); /* nobody has it open yet */
        } else if (poll(p, 2, left) > 0) {
            if (p[1].revents)
                return -1;
            if (p[0].revents & POLLIN)
                return 1;
        }
        if (ms >= 0 && now_ms() >= until)
            return 0;
    }
}

/* Moves what the master has into pending. */
static void receive(VPort *v)
{
    uint8_t buf[1024];
    ssize_t r, i;
    while ((r = read(v->master, buf, sizeof buf)) > 0) {
        v->pending = realloc(v->pending, (v->npending + r) * sizeof(wchar));
        for (i = 0; i < r; i++)
            v->pending[v->npending++] = (buf[i] == 0 && v->escape) ? 256 : buf[i];
    }
}

static void drop(VPort *v, size_t n)
{
    memmove(v->pending, v->pending + n, (v->npending - n) * sizeof(wchar));
    v->npending -= n;
}

/* Hands the first n pending chars out as a BSTR (NULL for none). */
static wchar *take(VPort *v, size_t n)
{
    wchar *b = n ? bstr(v->pending, n) : NULL;
    drop(v, n);
    return b;
}

static long find(const wchar *s, size_t n, const wchar *t, size_t from)
{
    size_t tl = wlen(t), i;
    for (i = from; tl && i + tl <= n; i++)
        if (memcmp(s + i, t, tl * sizeof(wchar)) == 0)
            return (long)i;
    return -1;
}

int VPort_DataToPort(int h, const wchar *data)
{
    VPort *v = get(h);
    size_t n = wlen(data), done = 0, i;
    uint8_t *buf;
    if (!v || !enter(h, v))
        return 0;
    buf = malloc(n + 1);
    for (i = 0; i < n; i++)
        buf[i] = (data[i] == 256 && v->escape) ? 0 : (uint8_t)data[i];
    while (done < n && v->created) {
        struct pollfd p[2] = {{v->master, POLLOUT, 0}, {v->wake[0], POLLIN, 0}};
        ssize_t r = write(v->master, buf + done, n - done);
        if (r > 0)
            done += r;
        else if (r < 0 && errno != EAGAIN && errno != EINTR)
            break;
        else if (poll(p, 2, -1) > 0 && p[1].revents)
            break;
    }
    free(buf);
    leave(v);
    return (int)done;
}

void VPort_DataFromPort(int h, int buffer_size, int timeout, wchar **data)
{
    VPort *v = get(h);
    size_t want = buffer_size > 0 ? (size_t)buffer_size : (size_t)-1;
    *data = NULL;
    if (!v || !enter(h, v))
        return;
    while (v->npending < want && wait_data(v, timeout > 0 ? timeout : -1, 0) == 1)
        receive(v);
    *data = take(v, v->npending < want ? v->npending : want);
    leave(v);
}

void VPort_DataFromPort2(int h, const wchar *start, const wchar *end, int timeout, wchar **data)
{
    VPort *v = get(h);
    long s = -1, e = -1;
    *data = NULL;
    if (!v || !enter(h, v))
        return;
    pthread_mutex_lock(&v->lock);
    start = wdup(start ? start : v->start);
    end = wdup(end ? end : v->end);
    pthread_mutex_unlock(&v->lock);
    for (;;) {
        if (s < 0) {
            s = start ? find(v->pending, v->npending, start, 0) : (v->npending ? 0 : -1);
            if (s > 0)
                drop(v, s), s = 0;
            else if (s < 0 && start && v->npending >= wlen(start))
                drop(v, v->npending - wlen(start) + 1); /* keep what may begin the trigger */
        }
        if (s >= 0 && end && (e = find(v->pending, v->npending, end, wlen(start))) >= 0)
            break;
        if (wait_data(v, timeout > 0 ? timeout : -1, 0) != 1)
            break;
        receive(v);
    }
    if (s >= 0)
        *data = take(v, e >= 0 ? e + wlen(end) : v->npending);
    free((void *)start);
    free((void *)end);
    leave(v);
}

void VPort_DataFromPort3(int h, wchar **data)
{
    VPort *v = get(h);
    *data = NULL;
    if (!v || !enter(h, v))
        return;
    if (wait_data(v, -1, 1) == 1) {
        receive(v);
        *data = take(v, v->npending);
    }
    leave(v);
}

/* Waits up to timeout ms for the other side to reach status (0: returns
   at once); whether another program has the port open. */
int VPort_PortStatus(int h, int status, int timeout)
{
    VPort *v = get(h);
    long until = now_ms() + timeout;
    int open;
    if (!v || !enter(h, v))
        return 0;
    while ((open = slave_open(v)) != (status != 0) && v->created && now_ms() < until) {
        struct pollfd p = {v->wake[0], POLLIN, 0};
        poll(&p, 1, 10);
        if (p.revents)
            break;
    }
    open = v->created && slave_open(v);
    leave(v);
    return open;
}
