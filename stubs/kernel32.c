/* Stand-in for Windows' kernel32 serial port calls (libkernel32.so), as far
   as SerialNET's Port calls them. COM port n is the entry COMn of the ports
   folder (ports.h): a tty, or the pty of a virtual port. Errors reach
   GetLastError through errno, as Windows' codes. On a pty, which has no
   modem lines, the port behaves as if a loopback plug is fitted:
   CTS follows RTS; DSR, DCD and RI follow DTR. A pty keeps no character
   size or parity either: it takes any ByteSize and Parity and carries
   whole bytes (CS8, no parity). */
#include <errno.h>
#include <fcntl.h>
#include <poll.h>
#include <stdint.h>
#include <string.h>
#include <sys/file.h>
#include <sys/ioctl.h>
#include <termios.h>
#include <unistd.h>
#include "ports.h"

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_ACCESS_DENIED 5
#define ERROR_GEN_FAILURE 31
#define ERROR_INVALID_PARAMETER 87
#define ERROR_BROKEN_PIPE 109

typedef struct {
    uint32_t DCBlength, BaudRate, Flags;
    uint16_t wReserved, XonLim, XoffLim;
    uint8_t ByteSize, Parity, StopBits, XonChar, XoffChar, ErrorChar, EofChar, EvtChar;
    uint16_t wReserved1;
} DCB;

typedef struct {
    int32_t ReadIntervalTimeout, ReadTotalTimeoutMultiplier, ReadTotalTimeoutConstant;
    int32_t WriteTotalTimeoutMultiplier, WriteTotalTimeoutConstant;
} COMMTIMEOUTS;

typedef struct {
    int fd;
    COMMTIMEOUTS timeouts;
    int lines; /* TIOCM_RTS / TIOCM_DTR where the device has no modem lines */
} Port;

static int fail(int code)
{
    errno = code;
    return 0;
}

void *CreateFile(const char *name, int access, int share, void *sec, int disp, int flags, void *tmpl)
{
    const char *com = strstr(name, "COM");
    char path[4200];
    int fd;
    port_path(path, sizeof path, com ? atoi(com + 3) : 0);
    fd = open(path, O_RDWR | O_NOCTTY | O_NONBLOCK);
    if (fd < 0) {
        errno = (errno == ENOENT || errno == ENXIO) ? ERROR_FILE_NOT_FOUND : ERROR_GEN_FAILURE;
        return (void *)-1;
    }
    if (flock(fd, LOCK_EX | LOCK_NB) != 0) {
        close(fd);
        errno = ERROR_ACCESS_DENIED;
        return (void *)-1;
    }
    fcntl(fd, F_SETFL, 0);
    Port *p = calloc(1, sizeof *p);
    p->fd = fd;
    return p;
}

int CloseHandle(Port *p)
{
    flock(p->fd, LOCK_UN);
    close(p->fd);
    free(p);
    return 1;
}

static const struct { uint32_t rate; speed_t speed; } speeds[] = {
    {50, B50}, {75, B75}, {110, B110}, {134, B134}, {150, B150}, {200, B200},
    {300, B300}, {600, B600}, {1200, B1200}, {1800, B1800}, {2400, B2400},
    {4800, B4800}, {9600, B9600}, {19200, B19200}, {38400, B38400},
    {57600, B57600}, {115200, B115200}, {230400, B230400}, {460800, B460800},
    {921600, B921600}, {1000000, B1000000}, {2000000, B2000000}, {4000000, B4000000},
};
#define NSPEEDS (sizeof speeds / sizeof speeds[0])

int GetCommState(Port *p, DCB *dcb)
{
    struct termios t;
    size_t i;
    if (tcgetattr(p->fd, &t) != 0)
        return fail(ERROR_GEN_FAILURE);
    memset(dcb, 0, sizeof *dcb);
    dcb->DCBlength = sizeof *dcb;
    for (i = 0; i < NSPEEDS; i++)
        if (speeds[i].speed == cfgetospeed(&t))
            dcb->BaudRate = speeds[i].rate;
    dcb->Flags = 0x1; /* fBinary */
    if (t.c_cflag & CRTSCTS)
        dcb->Flags |= 0x4 | 0x2000; /* fOutxCtsFlow, fRtsControl handshake */
    if (t.c_iflag & IXON)
        dcb->Flags |= 0x100; /* fOutX */
    if (t.c_iflag & IXOFF)
        dcb->Flags |= 0x200; /* fInX */
    switch (t.c_cflag & CSIZE) {
    case CS5: dcb->ByteSize = 5; break;
    case CS6: dcb->ByteSize = 6; break;
    case CS7: dcb->ByteSize = 7; break;
    default: dcb->ByteSize = 8;
    }
    if (t.c_cflag & PARENB) {
        dcb->Flags |= 0x2;
        if (t.c_cflag & CMSPAR)
            dcb->Parity = (t.c_cflag & PARODD) ? 3 : 4;
        else
            dcb->Parity = (t.c_cflag & PARODD) ? 1 : 2;
    }
    dcb->StopBits = (t.c_cflag & CSTOPB) ? 2 : 0;
    dcb->XonChar = t.c_cc[VSTART];
    dcb->XoffChar = t.c_cc[VSTOP];
    return 1;
}

static int set_lines(Port *p, int bits, int on)
{
    if (ioctl(p->fd, on ? TIOCMBIS : TIOCMBIC, &bits) == 0)
        return 1;
    if (on)
        p->lines |= bits;
    else
        p->lines &= ~bits;
    return 1;
}

int SetCommState(Port *p, DCB *dcb)
{
    static const tcflag_t sizes[] = {CS5, CS6, CS7, CS8};
    static const tcflag_t parities[] = {0, PARENB | PARODD, PARENB, PARENB | PARODD | CMSPAR, PARENB | CMSPAR};
    struct termios t;
    size_t i;
    int m;
    uint32_t rts = (dcb->Flags >> 12) & 3, dtr = (dcb->Flags >> 4) & 3;
    if (dcb->ByteSize < 5 || dcb->ByteSize > 8 || dcb->Parity > 4 || (dcb->StopBits != 0 && dcb->StopBits != 2))
        return fail(ERROR_INVALID_PARAMETER);
    for (i = 0; i < NSPEEDS && speeds[i].rate != dcb->BaudRate; i++)
        ;
    if (i == NSPEEDS || tcgetattr(p->fd, &t) != 0)
        return fail(ERROR_INVALID_PARAMETER);
    cfmakeraw(&t);
    cfsetispeed(&t, speeds[i].speed);
    cfsetospeed(&t, speeds[i].speed);
    t.c_cflag &= ~(CSIZE | PARENB | PARODD | CMSPAR | CSTOPB | CRTSCTS);
    if (ioctl(p->fd, TIOCMGET, &m) != 0) /* pty: no wire, so whole bytes without parity */
        t.c_cflag |= CLOCAL | CREAD | CS8;
    else
        t.c_cflag |= CLOCAL | CREAD | sizes[dcb->ByteSize - 5] | parities[dcb->Parity];
    if (dcb->StopBits == 2)
        t.c_cflag |= CSTOPB;
    if ((dcb->Flags & 0x4) || rts == 2)
        t.c_cflag |= CRTSCTS;
    t.c_iflag &= ~(IXON | IXOFF);
    if (dcb->Flags & 0x100)
        t.c_iflag |= IXON;
    if (dcb->Flags & 0x200)
        t.c_iflag |= IXOFF;
    t.c_cc[VMIN] = 0;
    t.c_cc[VTIME] = 0;
    if (tcsetattr(p->fd, TCSANOW, &t) != 0)
        return fail(ERROR_INVALID_PARAMETER);
    if (rts != 2)
        set_lines(p, TIOCM_RTS, rts == 1);
    if (dtr != 2)
        set_lines(p, TIOCM_DTR, dtr == 1);
    return 1;
}

int GetCommTimeouts(Port *p, COMMTIMEOUTS *ct)
{
    *ct = p->timeouts;
    return 1;
}

int SetCommTimeouts(Port *p, COMMTIMEOUTS *ct)
{
    p->timeouts = *ct;
    return 1;
}

/* Completes at once: waits up to ReadTotalTimeoutConstant for the first
   byte, then returns what is there. Fails when the other end is gone. */
int ReadFile(Port *p, uint8_t *buf, int n, int *nread, void *overlapped)
{
    struct pollfd pfd = {p->fd, POLLIN, 0};
    int r = poll(&pfd, 1, p->timeouts.ReadTotalTimeoutConstant);
    *nread = 0;
    if (r == 0)
        return 1;
    if (r < 0)
        return errno == EINTR ? 1 : fail(ERROR_GEN_FAILURE);
    r = read(p->fd, buf, n);
    if (r <= 0)
        return fail(ERROR_BROKEN_PIPE);
    *nread = r;
    return 1;
}

int WriteFile(Port *p, const uint8_t *buf, int n, int *nwritten, void *overlapped)
{
    int done = 0, r;
    while (done < n) {
        r = write(p->fd, buf + done, n - done);
        if (r < 0 && errno == EINTR)
            continue;
        if (r <= 0)
            break;
        done += r;
    }
    *nwritten = done;
    return done == n ? 1 : fail(ERROR_BROKEN_PIPE);
}

int PurgeComm(Port *p, int flags)
{
    int rx = flags & 0x8, tx = flags & 0x4; /* PURGE_RXCLEAR, PURGE_TXCLEAR */
    if (rx || tx)
        tcflush(p->fd, rx && tx ? TCIOFLUSH : rx ? TCIFLUSH : TCOFLUSH);
    return 1;
}

int EscapeCommFunction(Port *p, int fn)
{
    switch (fn) {
    case 3: return set_lines(p, TIOCM_RTS, 1);
    case 4: return set_lines(p, TIOCM_RTS, 0);
    case 5: return set_lines(p, TIOCM_DTR, 1);
    case 6: return set_lines(p, TIOCM_DTR, 0);
    case 8:
    case 9: /* break on, off */
        return ioctl(p->fd, fn == 8 ? TIOCSBRK : TIOCCBRK) == 0 || errno == ENOTTY || errno == EINVAL ? 1 : fail(ERROR_GEN_FAILURE);
    }
    return fail(ERROR_INVALID_PARAMETER);
}

int GetCommModemStatus(Port *p, int *status)
{
    int m = 0;
    if (ioctl(p->fd, TIOCMGET, &m) != 0) /* no modem lines: loopback */
        m = ((p->lines & TIOCM_RTS) ? TIOCM_CTS : 0) |
            ((p->lines & TIOCM_DTR) ? TIOCM_DSR | TIOCM_CD | TIOCM_RNG : 0);
    *status = ((m & TIOCM_CTS) ? 0x10 : 0) | ((m & TIOCM_DSR) ? 0x20 : 0) |
              ((m & TIOCM_RNG) ? 0x40 : 0) | ((m & TIOCM_CD) ? 0x80 : 0);
    return 1;
}
