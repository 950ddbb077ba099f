/*
 * Replacement for the RakNetDLL native library, which no package registry serves.
 * It exports only the functions that the game's networking code reaches through
 * 014_EllatixRakNetApi (CreateInstance, DestroyInstance, Startup, SetMaximumIncomingConnections,
 * GetMyGUID, Connect, Send, Receive, DeallocatePacket, Shutdown) and does their work over UDP
 * (IPv4) with its own small protocol, written from those callers:
 *   - a peer binds one UDP socket and runs a network thread that receives, acknowledges and
 *     resends;
 *   - connecting sends a request up to sendConnectionAttemptCount times; the listener answers
 *     with an accept (or a refusal when it has no free incoming slot);
 *   - every message is delivered reliably and in order per connection (sequence numbers, acks,
 *     resends), whatever reliability, priority and channel the caller asks for;
 *   - the packets handed to the caller carry the message ids of DefaultMessageIDTypes.
 */
#define _GNU_SOURCE
#include <arpa/inet.h>
#include <errno.h>
#include <netdb.h>
#include <netinet/in.h>
#include <poll.h>
#include <pthread.h>
#include <stdbool.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/random.h>
#include <sys/socket.h>
#include <time.h>
#include <unistd.h>

/* Message ids handed to the caller (DefaultMessageIDTypes). */
enum {
    ID_CONNECTION_REQUEST_ACCEPTED = 16,
    ID_CONNECTION_ATTEMPT_FAILED = 17,
    ID_NEW_INCOMING_CONNECTION = 19,
    ID_NO_FREE_INCOMING_CONNECTIONS = 20,
    ID_DISCONNECTION_NOTIFICATION = 21,
};

/* StartupResult and ConnectionAttemptResult codes. */
enum { STARTED = 0, ALREADY_STARTED = 1, INVALID_SOCKET_DESCRIPTORS = 2, INVALID_MAX_CONNECTIONS = 3,
       FAMILY_NOT_SUPPORTED = 4, PORT_IN_USE = 5, FAILED_TO_BIND = 6, NO_THREAD = 9 };
enum { ATTEMPT_STARTED = 0, INVALID_PARAMETER = 1, CANNOT_RESOLVE = 2, ALREADY_CONNECTED = 3,
       ATTEMPT_IN_PROGRESS = 4 };

/* Frame kinds on the wire; every frame starts with one of these bytes. */
enum { F_REQUEST = 'C', F_ACCEPT = 'A', F_REFUSE = 'R', F_DATA = 'D', F_CLOSE = 'X', F_ACK = 'K' };

#define MAX_DATAGRAM 65000
#define RESEND_MS 200

typedef struct { uint64_t g; uint16_t systemIndex; } RakNetGUID;
typedef struct { struct sockaddr_in addr4; uint16_t debugPort; uint16_t systemIndex; } SystemAddress;
typedef struct { RakNetGUID rakNetGuid; SystemAddress systemAddress; } AddressOrGUID;
typedef struct { uint16_t port; char hostAddress[32]; int16_t socketFamily; } SocketDescriptor;
typedef struct {
    SystemAddress systemAddress;
    RakNetGUID guid;
    uint32_t length;
    uint32_t bitSize;
    uint8_t *data;
    bool deleteData;
    bool wasGeneratedLocally;
} Packet;

typedef struct Frame {
    struct Frame *next;
    uint32_t seq;
    uint64_t sentMs;
    uint32_t size;
    uint8_t bytes[];
} Frame;

typedef struct QueuedPacket { struct QueuedPacket *next; Packet *packet; } QueuedPacket;

enum { SLOT_FREE, SLOT_CONNECTING, SLOT_CONNECTED, SLOT_CLOSING };

typedef struct {
    int state;
    bool outgoing;        /* we connected to it, rather than it to us */
    struct sockaddr_in address;
    uint64_t remoteGuid;
    uint32_t nextSendSeq;
    uint32_t nextReceiveSeq;
    Frame *unacked;       /* sent, waiting for an ack */
    Frame *early;         /* received ahead of nextReceiveSeq, sorted by seq */
    unsigned attemptsLeft, attemptIntervalMs;
    uint64_t lastAttemptMs;
} Connection;

typedef struct {
    pthread_mutex_t lock;
    pthread_t thread;
    bool active;
    int socket;
    uint64_t guid;
    uint16_t maxIncoming;
    unsigned slotCount;
    Connection *slots;
    QueuedPacket *head, *tail;
    uint32_t nextReceipt;
} RakPeer;

static uint64_t now_ms(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return (uint64_t)t.tv_sec * 1000 + (uint64_t)t.tv_nsec / 1000000;
}

static bool same_address(const struct sockaddr_in *a, const struct sockaddr_in *b)
{
    return a->sin_addr.s_addr == b->sin_addr.s_addr && a->sin_port == b->sin_port;
}

static void put32(uint8_t *p, uint32_t v) { v = htonl(v); memcpy(p, &v, 4); }
static uint32_t get32(const uint8_t *p) { uint32_t v; memcpy(&v, p, 4); return ntohl(v); }
static void put64(uint8_t *p, uint64_t v) { put32(p, (uint32_t)(v >> 32)); put32(p + 4, (uint32_t)v); }
static uint64_t get64(const uint8_t *p) { return (uint64_t)get32(p) << 32 | get32(p + 4); }

static void send_to(RakPeer *peer, const struct sockaddr_in *to, const uint8_t *bytes, size_t size)
{
    sendto(peer->socket, bytes, size, 0, (const struct sockaddr *)to, sizeof *to);
}

/* Queues a packet for Receive: the message id byte followed by the payload. */
static void push_packet(RakPeer *peer, unsigned slot, uint8_t id, const uint8_t *payload, uint32_t size)
{
    Connection *c = &peer->slots[slot];
    Packet *p = malloc(sizeof *p + 1 + size);
    memset(p, 0, sizeof *p);
    p->data = (uint8_t *)(p + 1);
    p->data[0] = id;
    if (size) memcpy(p->data + 1, payload, size);
    p->length = 1 + size;
    p->bitSize = p->length * 8;
    p->systemAddress.addr4 = c->address;
    p->systemAddress.debugPort = ntohs(c->address.sin_port);
    p->systemAddress.systemIndex = (uint16_t)slot;
    p->guid.g = c->remoteGuid;
    p->guid.systemIndex = (uint16_t)slot;
    p->deleteData = false;
    p->wasGeneratedLocally = false;
    QueuedPacket *q = malloc(sizeof *q);
    q->next = NULL;
    q->packet = p;
    if (peer->tail) peer->tail->next = q; else peer->head = q;
    peer->tail = q;
}

static void free_frames(Frame *f)
{
    while (f) { Frame *n = f->next; free(f); f = n; }
}

static void free_slot(Connection *c)
{
    free_frames(c->unacked);
    free_frames(c->early);
    memset(c, 0, sizeof *c);
}

/* Sends a sequenced frame (data or close) and keeps it until the remote acknowledges it. */
static void send_reliable(RakPeer *peer, Connection *c, uint8_t kind, const uint8_t *payload, uint32_t size)
{
    Frame *f = malloc(sizeof *f + 5 + size);
    f->next = NULL;
    f->seq = c->nextSendSeq++;
    f->size = 5 + size;
    f->bytes[0] = kind;
    put32(f->bytes + 1, f->seq);
    if (size) memcpy(f->bytes + 5, payload, size);
    f->sentMs = now_ms();
    Frame **end = &c->unacked;
    while (*end) end = &(*end)->next;
    *end = f;
    send_to(peer, &c->address, f->bytes, f->size);
}

static void send_handshake(RakPeer *peer, const struct sockaddr_in *to, uint8_t kind)
{
    uint8_t bytes[9];
    bytes[0] = kind;
    put64(bytes + 1, peer->guid);
    send_to(peer, to, bytes, sizeof bytes);
}

static int find_slot(RakPeer *peer, const struct sockaddr_in *from)
{
    for (unsigned i = 0; i < peer->slotCount; i++)
        if (peer->slots[i].state != SLOT_FREE && same_address(&peer->slots[i].address, from)) return (int)i;
    return -1;
}

static int free_slot_index(RakPeer *peer)
{
    for (unsigned i = 0; i < peer->slotCount; i++)
        if (peer->slots[i].state == SLOT_FREE) return (int)i;
    return -1;
}

static unsigned incoming_count(RakPeer *peer)
{
    unsigned n = 0;
    for (unsigned i = 0; i < peer->slotCount; i++)
        if (peer->slots[i].state == SLOT_CONNECTED && !peer->slots[i].outgoing) n++;
    return n;
}

/* Delivers a sequenced frame that is next in order; returns false when the connection closed. */
static bool deliver(RakPeer *peer, unsigned slot, uint8_t kind, const uint8_t *payload, uint32_t size)
{
    Connection *c = &peer->slots[slot];
    c->nextReceiveSeq++;
    if (kind == F_CLOSE) {
        push_packet(peer, slot, ID_DISCONNECTION_NOTIFICATION, NULL, 0);
        free_slot(c);
        return false;
    }
    /* A data frame's payload starts with the caller's own message id. */
    if (size == 0) return true;
    push_packet(peer, slot, payload[0], payload + 1, size - 1);
    return true;
}

static void on_sequenced(RakPeer *peer, unsigned slot, const uint8_t *bytes, size_t size)
{
    Connection *c = &peer->slots[slot];
    uint32_t seq = get32(bytes + 1);
    uint8_t ack[5] = { F_ACK };
    put32(ack + 1, seq);
    send_to(peer, &c->address, ack, sizeof ack);
    if ((int32_t)(seq - c->nextReceiveSeq) < 0) return; /* already delivered */
    if (seq != c->nextReceiveSeq) {
        Frame **at = &c->early;
        while (*at && (int32_t)((*at)->seq - seq) < 0) at = &(*at)->next;
        if (*at && (*at)->seq == seq) return;
        Frame *f = malloc(sizeof *f + size);
        f->seq = seq;
        f->size = (uint32_t)size;
        memcpy(f->bytes, bytes, size);
        f->next = *at;
        *at = f;
        return;
    }
    if (!deliver(peer, slot, bytes[0], bytes + 5, (uint32_t)size - 5)) return;
    while (c->early && c->early->seq == c->nextReceiveSeq) {
        Frame *f = c->early;
        c->early = f->next;
        bool open = deliver(peer, slot, f->bytes[0], f->bytes + 5, f->size - 5);
        free(f);
        if (!open) return;
    }
}

static void on_datagram(RakPeer *peer, const struct sockaddr_in *from, const uint8_t *bytes, size_t size)
{
    if (size < 1) return;
    int slot = find_slot(peer, from);
    switch (bytes[0]) {
    case F_REQUEST:
        if (size < 9) return;
        if (slot >= 0) { /* our accept was lost: answer again */
            if (peer->slots[slot].state == SLOT_CONNECTED) send_handshake(peer, from, F_ACCEPT);
            return;
        }
        slot = free_slot_index(peer);
        if (slot < 0 || incoming_count(peer) >= peer->maxIncoming) {
            uint8_t refuse[2] = { F_REFUSE, ID_NO_FREE_INCOMING_CONNECTIONS };
            send_to(peer, from, refuse, sizeof refuse);
            return;
        }
        peer->slots[slot].state = SLOT_CONNECTED;
        peer->slots[slot].address = *from;
        peer->slots[slot].remoteGuid = get64(bytes + 1);
        send_handshake(peer, from, F_ACCEPT);
        push_packet(peer, (unsigned)slot, ID_NEW_INCOMING_CONNECTION, NULL, 0);
        return;
    case F_ACCEPT:
        if (slot < 0 || size < 9 || peer->slots[slot].state != SLOT_CONNECTING) return;
        peer->slots[slot].state = SLOT_CONNECTED;
        peer->slots[slot].remoteGuid = get64(bytes + 1);
        push_packet(peer, (unsigned)slot, ID_CONNECTION_REQUEST_ACCEPTED, NULL, 0);
        return;
    case F_REFUSE:
        if (slot < 0 || size < 2 || peer->slots[slot].state != SLOT_CONNECTING) return;
        push_packet(peer, (unsigned)slot, bytes[1], NULL, 0);
        free_slot(&peer->slots[slot]);
        return;
    case F_DATA:
    case F_CLOSE:
        if (slot < 0 || size < 5 || peer->slots[slot].state == SLOT_CONNECTING) return;
        on_sequenced(peer, (unsigned)slot, bytes, size);
        return;
    case F_ACK: {
        if (slot < 0 || size < 5) return;
        uint32_t seq = get32(bytes + 1);
        Connection *c = &peer->slots[slot];
        for (Frame **at = &c->unacked; *at; at = &(*at)->next)
            if ((*at)->seq == seq) { Frame *f = *at; *at = f->next; free(f); break; }
        if (c->state == SLOT_CLOSING && !c->unacked) free_slot(c);
        return;
    }
    }
}

/* Resends unacknowledged frames and connection requests; gives up on exhausted attempts. */
static void on_timer(RakPeer *peer)
{
    uint64_t now = now_ms();
    for (unsigned i = 0; i < peer->slotCount; i++) {
        Connection *c = &peer->slots[i];
        if (c->state == SLOT_CONNECTING && now - c->lastAttemptMs >= c->attemptIntervalMs) {
            if (c->attemptsLeft == 0) {
                push_packet(peer, i, ID_CONNECTION_ATTEMPT_FAILED, NULL, 0);
                free_slot(c);
                continue;
            }
            c->attemptsLeft--;
            c->lastAttemptMs = now;
            send_handshake(peer, &c->address, F_REQUEST);
        }
        for (Frame *f = c->unacked; f; f = f->next)
            if (now - f->sentMs >= RESEND_MS) {
                f->sentMs = now;
                send_to(peer, &c->address, f->bytes, f->size);
            }
    }
}

static void *network_thread(void *arg)
{
    RakPeer *peer = arg;
    uint8_t *buffer = malloc(MAX_DATAGRAM);
    for (;;) {
        pthread_mutex_lock(&peer->lock);
        bool active = peer->active;
        pthread_mutex_unlock(&peer->lock);
        if (!active) break;
        struct pollfd pfd = { .fd = peer->socket, .events = POLLIN };
        int ready = poll(&pfd, 1, 10);
        pthread_mutex_lock(&peer->lock);
        while (ready > 0) {
            struct sockaddr_in from;
            socklen_t fromLength = sizeof from;
            ssize_t n = recvfrom(peer->socket, buffer, MAX_DATAGRAM, MSG_DONTWAIT, (struct sockaddr *)&from, &fromLength);
            if (n < 0) break;
            on_datagram(peer, &from, buffer, (size_t)n);
        }
        on_timer(peer);
        pthread_mutex_unlock(&peer->lock);
    }
    free(buffer);
    return NULL;
}

RakPeer *CreateInstance(void)
{
    RakPeer *peer = calloc(1, sizeof *peer);
    pthread_mutex_init(&peer->lock, NULL);
    peer->socket = -1;
    /* The all-ones value means "unassigned", so a peer never takes it. */
    do getrandom(&peer->guid, sizeof peer->guid, 0); while (peer->guid == UINT64_MAX || peer->guid == 0);
    peer->nextReceipt = 1;
    return peer;
}

int Startup(RakPeer *peer, unsigned maxConnections, SocketDescriptor *descriptors, unsigned descriptorCount, int threadPriority)
{
    (void)threadPriority;
    if (peer->active) return ALREADY_STARTED;
    if (descriptorCount == 0) return INVALID_SOCKET_DESCRIPTORS;
    if (maxConnections == 0) return INVALID_MAX_CONNECTIONS;
    /* One socket: the first descriptor. */
    SocketDescriptor *d = &descriptors[0];
    if (d->socketFamily != AF_INET) return FAMILY_NOT_SUPPORTED;
    struct sockaddr_in bind_to = { .sin_family = AF_INET, .sin_port = htons(d->port), .sin_addr.s_addr = htonl(INADDR_ANY) };
    char host[sizeof d->hostAddress + 1] = { 0 };
    memcpy(host, d->hostAddress, sizeof d->hostAddress);
    if (host[0] && inet_pton(AF_INET, host, &bind_to.sin_addr) != 1) return FAILED_TO_BIND;
    int s = socket(AF_INET, SOCK_DGRAM, 0);
    if (s < 0) return FAILED_TO_BIND;
    if (bind(s, (struct sockaddr *)&bind_to, sizeof bind_to) != 0) {
        int error = errno;
        close(s);
        return error == EADDRINUSE ? PORT_IN_USE : FAILED_TO_BIND;
    }
    peer->socket = s;
    peer->slotCount = maxConnections;
    peer->slots = calloc(maxConnections, sizeof *peer->slots);
    peer->active = true;
    if (pthread_create(&peer->thread, NULL, network_thread, peer) != 0) {
        peer->active = false;
        free(peer->slots);
        peer->slots = NULL;
        close(s);
        peer->socket = -1;
        return NO_THREAD;
    }
    return STARTED;
}

void SetMaximumIncomingConnections(RakPeer *peer, uint16_t numberAllowed)
{
    pthread_mutex_lock(&peer->lock);
    peer->maxIncoming = numberAllowed;
    pthread_mutex_unlock(&peer->lock);
}

RakNetGUID GetMyGUID(RakPeer *peer)
{
    RakNetGUID guid = { peer->guid, 0xFFFF };
    return guid;
}

int Connect(RakPeer *peer, const char *host, uint16_t remotePort, const char *passwordData, int passwordDataLength,
            void *publicKey, unsigned connectionSocketIndex, unsigned sendConnectionAttemptCount,
            unsigned timeBetweenSendConnectionAttemptsMS, unsigned timeoutTime)
{
    (void)passwordData; (void)passwordDataLength; (void)publicKey; (void)connectionSocketIndex; (void)timeoutTime;
    if (!peer->active || host == NULL || remotePort == 0) return INVALID_PARAMETER;
    struct addrinfo hints = { .ai_family = AF_INET, .ai_socktype = SOCK_DGRAM }, *found;
    if (getaddrinfo(host, NULL, &hints, &found) != 0) return CANNOT_RESOLVE;
    struct sockaddr_in to = *(struct sockaddr_in *)found->ai_addr;
    freeaddrinfo(found);
    to.sin_port = htons(remotePort);
    pthread_mutex_lock(&peer->lock);
    int result = ATTEMPT_STARTED;
    int slot = find_slot(peer, &to);
    if (slot >= 0)
        result = peer->slots[slot].state == SLOT_CONNECTING ? ATTEMPT_IN_PROGRESS : ALREADY_CONNECTED;
    else if ((slot = free_slot_index(peer)) < 0)
        result = INVALID_PARAMETER;
    else {
        Connection *c = &peer->slots[slot];
        c->state = SLOT_CONNECTING;
        c->outgoing = true;
        c->address = to;
        c->attemptsLeft = sendConnectionAttemptCount;
        c->attemptIntervalMs = timeBetweenSendConnectionAttemptsMS ? timeBetweenSendConnectionAttemptsMS : 1;
        c->lastAttemptMs = 0; /* the network thread sends the first request at once */
    }
    pthread_mutex_unlock(&peer->lock);
    return result;
}

static bool is_target(RakPeer *peer, unsigned slot, const AddressOrGUID *target)
{
    const Connection *c = &peer->slots[slot];
    if (target->rakNetGuid.g != UINT64_MAX) return c->remoteGuid == target->rakNetGuid.g;
    return same_address(&c->address, &target->systemAddress.addr4);
}

/* With broadcast the message goes to every connection except the target; else to the target. */
uint32_t Send(RakPeer *peer, const uint8_t *data, int length, int priority, int reliability, uint8_t orderingChannel,
              AddressOrGUID systemIdentifier, bool broadcast, uint32_t forceReceiptNumber)
{
    (void)priority; (void)reliability; (void)orderingChannel;
    if (length <= 0 || length > MAX_DATAGRAM - 5) return 0;
    pthread_mutex_lock(&peer->lock);
    uint32_t receipt = 0;
    if (peer->active) {
        bool sent = false;
        for (unsigned i = 0; i < peer->slotCount; i++) {
            if (peer->slots[i].state != SLOT_CONNECTED || is_target(peer, i, &systemIdentifier) == broadcast) continue;
            send_reliable(peer, &peer->slots[i], F_DATA, data, (uint32_t)length);
            sent = true;
        }
        if (sent || broadcast) receipt = forceReceiptNumber ? forceReceiptNumber : peer->nextReceipt++;
    }
    pthread_mutex_unlock(&peer->lock);
    return receipt;
}

Packet *Receive(RakPeer *peer)
{
    pthread_mutex_lock(&peer->lock);
    QueuedPacket *q = peer->head;
    if (q) {
        peer->head = q->next;
        if (!peer->head) peer->tail = NULL;
    }
    pthread_mutex_unlock(&peer->lock);
    if (!q) return NULL;
    Packet *p = q->packet;
    free(q);
    return p;
}

void DeallocatePacket(RakPeer *peer, Packet *packet)
{
    (void)peer;
    free(packet);
}

/* Tells every connected system, waits up to blockDuration ms for their acks, then closes. */
void Shutdown(RakPeer *peer, unsigned blockDuration, uint8_t orderingChannel, int disconnectionNotificationPriority)
{
    (void)orderingChannel; (void)disconnectionNotificationPriority;
    pthread_mutex_lock(&peer->lock);
    if (!peer->active) { pthread_mutex_unlock(&peer->lock); return; }
    bool waiting = false;
    if (blockDuration > 0)
        for (unsigned i = 0; i < peer->slotCount; i++)
            if (peer->slots[i].state == SLOT_CONNECTED) {
                send_reliable(peer, &peer->slots[i], F_CLOSE, NULL, 0);
                peer->slots[i].state = SLOT_CLOSING;
                waiting = true;
            }
    pthread_mutex_unlock(&peer->lock);
    uint64_t until = now_ms() + blockDuration;
    while (waiting && now_ms() < until) {
        usleep(5000);
        pthread_mutex_lock(&peer->lock);
        waiting = false;
        for (unsigned i = 0; i < peer->slotCount; i++)
            if (peer->slots[i].state == SLOT_CLOSING) waiting = true;
        pthread_mutex_unlock(&peer->lock);
    }
    pthread_mutex_lock(&peer->lock);
    peer->active = false;
    pthread_mutex_unlock(&peer->lock);
    pthread_join(peer->thread, NULL);
    close(peer->socket);
    peer->socket = -1;
    for (unsigned i = 0; i < peer->slotCount; i++) free_slot(&peer->slots[i]);
    free(peer->slots);
    peer->slots = NULL;
    peer->slotCount = 0;
    while (peer->head) {
        QueuedPacket *q = peer->head;
        peer->head = q->next;
        free(q->packet);
        free(q);
    }
    peer->tail = NULL;
}

void DestroyInstance(RakPeer *peer)
{
    Shutdown(peer, 0, 0, 0);
    pthread_mutex_destroy(&peer->lock);
    free(peer);
}
