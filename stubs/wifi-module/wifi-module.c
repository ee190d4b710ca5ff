/*
 * Stand-in for WiFi modules on the network: one process serving several simulated Lantronix and
 * TI CC3200 modules on UDP port 30718, each answering from its own address. Started by
 * stubs/wifi-network.sh inside a network namespace; each argument is one module:
 *   TYPE,ADDRESS,MAC,OEMID,NAME[,FLAG]
 * TYPE is lantronix or ti, MAC is written 00-20-4A-00-00-01, OEMID in decimal. FLAG "own" makes a
 * module answer only requests sent to its own address, as one that no broadcast reaches.
 * It answers discovery (00 00 00 F6) and, for Lantronix, the record reads F4, E0, E3, E4, E8 and
 * the record writes C0 and C3, keeping what was written while it runs.
 */
#define _GNU_SOURCE
#include <arpa/inet.h>
#include <netinet/in.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/uio.h>
#include "../lantronix_records.h"

#define PORT 30718
#define MAX_MODULES 16

struct module {
    int ti, own_address_only;
    struct in_addr address;
    uint32_t oemid;
    char name[33];
    struct lantronix_module records;
};

static struct module modules[MAX_MODULES];
static int module_count;

static void parse_module(const char *spec)
{
    char type[16] = "", address[32] = "", name[33] = "", flag[16] = "";
    unsigned int mac[6], oemid;
    struct module *m = &modules[module_count];
    if (module_count == MAX_MODULES ||
        sscanf(spec, "%15[^,],%31[^,],%x-%x-%x-%x-%x-%x,%u,%32[^,],%15s", type, address, &mac[0], &mac[1], &mac[2],
               &mac[3], &mac[4], &mac[5], &oemid, name, flag) < 10 ||
        inet_pton(AF_INET, address, &m->address) != 1) {
        fprintf(stderr, "wifi-module: bad module %s\n", spec);
        exit(2);
    }
    uint8_t mac_bytes[6], ip[4], gateway[4];
    for (int i = 0; i < 6; i++)
        mac_bytes[i] = (uint8_t)mac[i];
    memcpy(ip, &m->address, 4);
    memcpy(gateway, ip, 3);
    gateway[3] = 1;
    m->ti = strcmp(type, "ti") == 0;
    m->own_address_only = strcmp(flag, "own") == 0;
    m->oemid = oemid;
    strcpy(m->name, name);
    lantronix_defaults(&m->records, mac_bytes, oemid, name, ip, 8, gateway, gateway, "YARD-NET");
    module_count++;
}

/* The discovery reply: 30 bytes for Lantronix, 48 bytes for TI CC3200. */
static size_t discovery_reply(const struct module *m, uint8_t *reply)
{
    if (m->ti) {
        memset(reply, 0, 48);
        reply[1] = 0xF7;
        memcpy(reply + 2, m->records.mac, 6);
        reply[8] = 1;                         /* firmware 1.2 */
        reply[9] = 2;
        memcpy(reply + 10, &m->oemid, 4);     /* little-endian, as BinaryReader reads it */
        memcpy(reply + 14, m->name, strlen(m->name));
        return 48;
    }
    memset(reply, 0, 30);
    reply[3] = 0xF7;
    reply[6] = 0x10;                          /* firmware 7.1 */
    reply[7] = 7;
    memcpy(reply + 8, "X5", 2);
    memcpy(reply + 24, m->records.mac, 6);
    return 30;
}

/* A request for the module; returns the reply's length, 0 for none. */
static size_t answer(struct module *m, const uint8_t *request, size_t length, uint8_t *reply)
{
    struct lantronix_module *r = &m->records;
    uint8_t *record = NULL;
    size_t record_length = 120;
    if (length < 4)
        return 0;
    if (length == 4 && request[3] == 0xF6)
        return discovery_reply(m, reply);
    if (m->ti)
        return 0;
    switch (request[3]) {
    case 0xF4: record = r->recordF4; record_length = sizeof r->recordF4; break;
    case 0xE0: case 0xC0: record = r->record0; break;
    case 0xE3: case 0xC3: record = r->record3; break;
    case 0xE4: record = r->record4; break;
    case 0xE8: record = r->record8; record_length = LANTRONIX_RECORD_SIZE; break;
    default: return 0;
    }
    memset(reply, 0, 4);
    if ((request[3] & 0xF0) == 0xC0) {
        /* A write: store the record, answer with the 4-byte header alone. */
        if (length - 4 > LANTRONIX_RECORD_SIZE)
            return 0;
        memcpy(record, request + 4, length - 4);
        reply[3] = (uint8_t)(request[3] - 0x10);
        return 4;
    }
    reply[3] = request[3] == 0xF4 ? 0xF5 : (uint8_t)(request[3] - 0x10);
    memcpy(reply + 4, record, record_length);
    return 4 + record_length;
}

int main(int argc, char **argv)
{
    for (int i = 1; i < argc; i++)
        parse_module(argv[i]);
    int s = socket(AF_INET, SOCK_DGRAM, 0), on = 1;
    struct sockaddr_in local = { .sin_family = AF_INET, .sin_port = htons(PORT) };
    setsockopt(s, SOL_SOCKET, SO_REUSEADDR, &on, sizeof on);
    setsockopt(s, IPPROTO_IP, IP_PKTINFO, &on, sizeof on);
    if (bind(s, (struct sockaddr *)&local, sizeof local) != 0) {
        perror("wifi-module: bind");
        return 1;
    }
    for (;;) {
        uint8_t request[512], reply[512], control[256];
        struct sockaddr_in from;
        struct iovec iov = { request, sizeof request };
        struct msghdr msg = { .msg_name = &from, .msg_namelen = sizeof from, .msg_iov = &iov, .msg_iovlen = 1,
                              .msg_control = control, .msg_controllen = sizeof control };
        ssize_t length = recvmsg(s, &msg, 0);
        struct in_addr destination = { 0 };
        if (length < 0)
            continue;
        for (struct cmsghdr *c = CMSG_FIRSTHDR(&msg); c; c = CMSG_NXTHDR(&msg, c))
            if (c->cmsg_level == IPPROTO_IP && c->cmsg_type == IP_PKTINFO)
                destination = ((struct in_pktinfo *)CMSG_DATA(c))->ipi_addr;
        for (int i = 0; i < module_count; i++) {
            struct module *m = &modules[i];
            int to_module = destination.s_addr == m->address.s_addr;
            if (!to_module && (m->own_address_only || destination.s_addr != INADDR_BROADCAST))
                continue;
            size_t reply_length = answer(m, request, (size_t)length, reply);
            if (reply_length == 0)
                continue;
            /* Sent from the module's own address. */
            struct in_pktinfo source = { .ipi_spec_dst = m->address };
            struct iovec out = { reply, reply_length };
            uint8_t out_control[CMSG_SPACE(sizeof source)] = { 0 };
            struct msghdr reply_msg = { .msg_name = &from, .msg_namelen = sizeof from, .msg_iov = &out,
                                        .msg_iovlen = 1, .msg_control = out_control,
                                        .msg_controllen = sizeof out_control };
            struct cmsghdr *c = CMSG_FIRSTHDR(&reply_msg);
            c->cmsg_level = IPPROTO_IP;
            c->cmsg_type = IP_PKTINFO;
            c->cmsg_len = CMSG_LEN(sizeof source);
            memcpy(CMSG_DATA(c), &source, sizeof source);
            sendmsg(s, &reply_msg, 0);
        }
    }
}
