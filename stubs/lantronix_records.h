/*
 * Stand-in data for the Lantronix WiFi module: its setup records 0, 3, 4 and 8 and its F4
 * version record, laid out as LantronixSettings reads them. Shared by the adapter stand-in
 * (stubs/rp1210) and the network module stand-in (stubs/wifi-module).
 */
#ifndef LANTRONIX_RECORDS_H
#define LANTRONIX_RECORDS_H

#include <stdint.h>
#include <string.h>

#define LANTRONIX_RECORD_SIZE 126

struct lantronix_module {
    uint8_t mac[6];
    uint8_t record0[LANTRONIX_RECORD_SIZE];
    uint8_t record3[LANTRONIX_RECORD_SIZE];
    uint8_t record4[LANTRONIX_RECORD_SIZE];
    uint8_t record8[LANTRONIX_RECORD_SIZE];
    uint8_t record9[LANTRONIX_RECORD_SIZE];
    uint8_t recordF4[28];
};

/*
 * The defaults: the name (16 characters at most) is split over records 0 and 3; addresses are
 * in network order; the subnet is given as its host bits.
 */
static void lantronix_defaults(struct lantronix_module *m, const uint8_t mac[6], uint32_t oemid, const char *name,
                               const uint8_t ip[4], uint8_t host_bits, const uint8_t gateway[4],
                               const uint8_t dns[4], const char *ssid)
{
    memset(m, 0, sizeof *m);
    memcpy(m->mac, mac, 6);
    memcpy(m->record0, ip, 4);
    m->record0[6] = host_bits;
    memcpy(m->record0 + 12, gateway, 4);
    size_t length = strlen(name);
    memcpy(m->record0 + 112, name, length < 8 ? length : 8);
    memcpy(m->record3 + 88, dns, 4);
    if (length > 8)
        memcpy(m->record3 + 102, name + 8, length - 8);
    m->record4[0] = (uint8_t)(oemid >> 24);
    m->record4[1] = (uint8_t)(oemid >> 16);
    m->record4[2] = (uint8_t)(oemid >> 8);
    m->record4[3] = (uint8_t)oemid;
    m->record8[1] = 0x01; /* infrastructure network */
    memcpy(m->record8 + 3, ssid, strlen(ssid));
    strcpy((char *)m->recordF4 + 12, "7.10.0.0R4");
}

#endif
