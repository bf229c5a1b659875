/* Stand-in for the Citrix session API (wfapi.dll) and the session query of wtsapi32, for Mono on
 * Linux (mapped by DrareDor.dll.config and MibeRen.Epic.Shared.dll.config). STUB_CITRIX_PORT set
 * makes this an ICA session whose client-side peer listens on 127.0.0.1 at that port; unset, the
 * session is a console session and the Citrix API answers nothing. Each virtual channel is one
 * TCP connection to the peer: the channel name goes first, then every write and every reply
 * travels as a frame of a 4-byte little-endian length and its bytes. Failures leave errno for
 * Marshal.GetLastWin32Error. */
#include <arpa/inet.h>
#include <errno.h>
#include <netinet/in.h>
#include <poll.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

#define WTS_CLIENT_PROTOCOL_TYPE 16

static int peer_port(void)
{
    const char *port = getenv("STUB_CITRIX_PORT");
    return port != NULL ? atoi(port) : 0;
}

int WTSQuerySessionInformationW(void *server, unsigned int session, int infoClass, void **buffer, unsigned int *bytes)
{
    if (infoClass != WTS_CLIENT_PROTOCOL_TYPE) {
        errno = EINVAL;
        return 0;
    }
    uint16_t *type = malloc(sizeof(uint16_t));
    *type = peer_port() > 0 ? 1 : 0;
    *buffer = type;
    *bytes = sizeof(uint16_t);
    return 1;
}

void WTSFreeMemory(void *memory)
{
    free(memory);
}

int WFQuerySessionInformationW(void *server, unsigned int session, int infoClass, void **buffer, unsigned int *bytes)
{
    if (peer_port() <= 0) {
        errno = ENOTCONN;
        return 0;
    }
    uint32_t *value = calloc(1, sizeof(uint32_t)); /* session 0, connect state active (0) */
    *buffer = value;
    *bytes = sizeof(uint32_t);
    return 1;
}

static int send_all(int fd, const void *data, size_t length)
{
    const char *p = data;
    while (length > 0) {
        ssize_t sent = send(fd, p, length, MSG_NOSIGNAL);
        if (sent <= 0)
            return 0;
        p += sent;
        length -= (size_t)sent;
    }
    return 1;
}

static int recv_all(int fd, void *data, size_t length)
{
    char *p = data;
    while (length > 0) {
        ssize_t got = recv(fd, p, length, 0);
        if (got <= 0)
            return 0;
        p += got;
        length -= (size_t)got;
    }
    return 1;
}

static int send_frame(int fd, const void *data, uint32_t length)
{
    return send_all(fd, &length, sizeof(length)) && send_all(fd, data, length);
}

void *WFVirtualChannelOpen(void *server, unsigned int session, const char *name)
{
    int port = peer_port();
    if (port <= 0) {
        errno = ENOTCONN;
        return NULL;
    }
    int fd = socket(AF_INET, SOCK_STREAM, 0);
    struct sockaddr_in peer = { .sin_family = AF_INET, .sin_port = htons((uint16_t)port) };
    peer.sin_addr.s_addr = htonl(INADDR_LOOPBACK);
    if (fd < 0 || connect(fd, (struct sockaddr *)&peer, sizeof(peer)) != 0 || !send_frame(fd, name, (uint32_t)strlen(name))) {
        int error = errno;
        if (fd >= 0)
            close(fd);
        errno = error;
        return NULL;
    }
    return (void *)(intptr_t)(fd + 1);
}

int WFVirtualChannelClose(void *channel)
{
    return close((int)(intptr_t)channel - 1) == 0;
}

int WFVirtualChannelWrite(void *channel, const void *buffer, unsigned int length, unsigned int *written)
{
    if (!send_frame((int)(intptr_t)channel - 1, buffer, length))
        return 0;
    *written = length;
    return 1;
}

/* One reply frame; bytes past bufferSize are dropped. */
int WFVirtualChannelRead(void *channel, unsigned int timeout, void *buffer, unsigned int bufferSize, unsigned int *bytesRead)
{
    int fd = (int)(intptr_t)channel - 1;
    struct pollfd ready = { .fd = fd, .events = POLLIN };
    int wait = timeout > (unsigned int)INT32_MAX ? -1 : (int)timeout;
    if (poll(&ready, 1, wait) <= 0) {
        errno = ETIMEDOUT;
        return 0;
    }
    uint32_t length;
    if (!recv_all(fd, &length, sizeof(length)))
        return 0;
    unsigned int keep = length < bufferSize ? length : bufferSize;
    if (!recv_all(fd, buffer, keep))
        return 0;
    char rest[256];
    for (uint32_t left = length - keep; left > 0;) {
        uint32_t chunk = left < sizeof(rest) ? left : sizeof(rest);
        if (!recv_all(fd, rest, chunk))
            return 0;
        left -= chunk;
    }
    *bytesRead = keep;
    return 1;
}
