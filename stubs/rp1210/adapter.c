/*
 * Stand-in for an RP1210 adapter and its vendor driver DLL: the RP1210_* exports that RP1210Impl
 * binds, over a simulated bus, and the WiFi module the adapter carries (device 98,
 * "WIRELESS_CONFIG"). Built by stubs/Makefile under three vendor names:
 *   ADAPTER.DLL    with a Lantronix module (module type 1)
 *   ADAPTERTI.DLL  with a TI CC3200 module (module type 2)
 *   SOFTRP32.DLL   with Softing's statistics commands and ReadDataBusStats instead of the
 *                  statistics IOCTLs (and a Lantronix module)
 * Its state lasts as long as the process, as a real adapter keeps its settings.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include "../lantronix_records.h"

#ifndef MODULE_TYPE
#define MODULE_TYPE 1
#endif

/* RP1210ErrorCodes */
#define ERR_INVALID_CLIENT_ID 129
#define ERR_CLIENT_AREA_FULL 131
#define ERR_INVALID_DEVICE 134
#define ERR_INVALID_PROTOCOL 136
#define ERR_MESSAGE_TOO_LONG 141
#define ERR_COMMAND_NOT_SUPPORTED 143
#define ERR_INVALID_COMMAND 144
#define ERR_CODE_NOT_FOUND 154
#define ERR_INVALID_IOCTL_ID 600
#define ERR_HARDWARE_NOT_SUPPORTED 602

/* RP1210SendCommands */
#define CMD_SET_ALL_FILTERS_TO_PASS 3
#define CMD_GENERIC_DRIVER_COMMAND 14
#define CMD_ECHO_TRANSMITTED_MESSAGES 16
#define CMD_SET_ALL_FILTERS_TO_DISCARD 17
#define CMD_GET_WLAN_MODULE_TYPE 308
#define CMD_NON1939_BUS_LOAD 400
#define CMD_NON1939_BUS_LOAD_PEAK 401
#define CMD_NON1939_STATISTICS_LAST_PERIOD 402
#define CMD_NON1939_STATISTICS_LIFETIME 403

/* RP1210IoctlCommands */
#define IOCTL_GET_CONFIG 1
#define IOCTL_SET_CONFIG 2
#define IOCTL_FIVE_BAUD_INIT 4
#define IOCTL_GET_BUS_STATS 0x10000
#define IOCTL_CLEAR_BUS_STATS 0x10001
#define STAT_CAN_BUS_LOAD 0x10002
#define STAT_BUS_ERROR_FRAME_COUNT 0x10003

#define MAX_CLIENTS 128
#define QUEUE_LENGTH 16
/* A CAN frame: type byte, 4 identifier bytes, up to 8 data bytes. A longer message cannot go on
 * the bus and counts as an error frame. */
#define FRAME_MAX 13
/* A slow bus, so that a few messages give a visible load. */
#define BUS_BITS_PER_SECOND 10000
#define CONFIG_PARAMETERS 64

struct sbyte_array { uint32_t count; uint8_t *bytes; };
struct sconfig { uint32_t parameter, value; };
struct sconfig_list { uint32_t count; struct sconfig *items; };
struct sstatus_list { uint32_t count; struct sconfig *items; };

struct client {
    int connected, echo, pass, last_error;
    uint8_t queue[QUEUE_LENGTH][FRAME_MAX];
    int lengths[QUEUE_LENGTH], head, queued;
};

static struct client clients[MAX_CLIENTS];
static uint32_t config[CONFIG_PARAMETERS] = { [1] = 10400 };
/* Traffic since the statistics were last cleared, and since power-up. */
static uint32_t period_bits, period_error_frames, lifetime_bits, lifetime_error_frames;
#ifdef SOFTING
static float peak_load, latched_load, latched_peak;
static int32_t latched_error_frames;
#endif

static const struct { int code; const char *text; } error_texts[] = {
    { 0, "No error" },
    { ERR_INVALID_CLIENT_ID, "Invalid client id" },
    { ERR_CLIENT_AREA_FULL, "No more clients can connect" },
    { ERR_INVALID_DEVICE, "Invalid device id" },
    { ERR_INVALID_PROTOCOL, "Protocol not supported" },
    { ERR_MESSAGE_TOO_LONG, "Message too long" },
    { ERR_COMMAND_NOT_SUPPORTED, "Command not supported" },
    { ERR_INVALID_COMMAND, "Invalid command" },
    { ERR_INVALID_IOCTL_ID, "Invalid IOCTL id" },
    { ERR_HARDWARE_NOT_SUPPORTED, "Not supported by the hardware" },
};

static const char *protocols[] = { "CAN", "J1939", "J1708", "WIRELESS_CONFIG" };

static struct client *client_of(short id)
{
    return id >= 0 && id < MAX_CLIENTS && clients[id].connected ? &clients[id] : NULL;
}

static short fail(struct client *c, short code)
{
    if (c)
        c->last_error = code;
    return code;
}

static float bus_load_percent(uint32_t bits)
{
    return bits * 100.0f / BUS_BITS_PER_SECOND;
}

short RP1210_ClientConnect(void *hwnd, short device, const char *protocol, int32_t tx_size, int32_t rx_size,
                           short packetize)
{
    size_t p = 0;
    if (device != 1 && device != 98)
        return ERR_INVALID_DEVICE;
    while (p < sizeof protocols / sizeof *protocols && strcmp(protocol, protocols[p]) != 0)
        p++;
    if (p == sizeof protocols / sizeof *protocols)
        return ERR_INVALID_PROTOCOL;
    for (short id = 0; id < MAX_CLIENTS; id++) {
        if (!clients[id].connected) {
            /* A new client starts with echo off and all filters discarding. */
            memset(&clients[id], 0, sizeof clients[id]);
            clients[id].connected = 1;
            return id;
        }
    }
    return ERR_CLIENT_AREA_FULL;
}

short RP1210_ClientDisconnect(short id)
{
    struct client *c = client_of(id);
    if (!c)
        return ERR_INVALID_CLIENT_ID;
    c->connected = 0;
    return 0;
}

short RP1210_SendMessage(short id, const uint8_t *message, short size, short notify, short block)
{
    struct client *c = client_of(id);
    if (!c)
        return ERR_INVALID_CLIENT_ID;
    if (size > FRAME_MAX) {
        period_error_frames++;
        lifetime_error_frames++;
        return fail(c, ERR_MESSAGE_TOO_LONG);
    }
    period_bits += size * 8;
    lifetime_bits += size * 8;
    if (c->echo && c->pass && c->queued < QUEUE_LENGTH) {
        int slot = (c->head + c->queued++) % QUEUE_LENGTH;
        memcpy(c->queue[slot], message, size);
        c->lengths[slot] = size;
    }
    return 0;
}

/* Returns the byte count, 0 when nothing is queued, or a negative error code. */
short RP1210_ReadMessage(short id, uint8_t *buffer, short size, short block)
{
    struct client *c = client_of(id);
    if (!c)
        return -ERR_INVALID_CLIENT_ID;
    if (c->queued == 0)
        return 0;
    int length = c->lengths[c->head];
    if (length > size)
        return -fail(c, ERR_MESSAGE_TOO_LONG);
    memcpy(buffer, c->queue[c->head], length);
    c->head = (c->head + 1) % QUEUE_LENGTH;
    c->queued--;
    return (short)length;
}

static short module_command(uint8_t *buffer, short size);

short RP1210_SendCommand(short command, short id, uint8_t *buffer, short size)
{
    struct client *c = client_of(id);
    if (!c)
        return ERR_INVALID_CLIENT_ID;
    switch (command) {
    case CMD_SET_ALL_FILTERS_TO_PASS:
        c->pass = 1;
        return 0;
    case CMD_SET_ALL_FILTERS_TO_DISCARD:
        c->pass = 0;
        return 0;
    case CMD_ECHO_TRANSMITTED_MESSAGES:
        if (size < 1)
            return fail(c, ERR_INVALID_COMMAND);
        c->echo = buffer[0] != 0;
        return 0;
    case CMD_GET_WLAN_MODULE_TYPE:
        buffer[0] = MODULE_TYPE;
        return 0;
    case CMD_GENERIC_DRIVER_COMMAND:
        return fail(c, module_command(buffer, size));
#ifdef SOFTING
    case CMD_NON1939_BUS_LOAD:
        /* 1 clears the load and error frames of the period */
        if (size >= 1 && buffer[0] == 1)
            period_bits = period_error_frames = 0;
        return 0;
    case CMD_NON1939_BUS_LOAD_PEAK:
        if (size >= 1 && buffer[0] == 1)
            peak_load = 0;
        return 0;
    case CMD_NON1939_STATISTICS_LAST_PERIOD:
    case CMD_NON1939_STATISTICS_LIFETIME: {
        /* Latches the statistics that ReadDataBusStats then reads. */
        int lifetime = command == CMD_NON1939_STATISTICS_LIFETIME;
        latched_load = bus_load_percent(lifetime ? lifetime_bits : period_bits);
        if (latched_load > peak_load)
            peak_load = latched_load;
        latched_peak = peak_load;
        latched_error_frames = (int32_t)(lifetime ? lifetime_error_frames : period_error_frames);
        return 0;
    }
#endif
    default:
        return fail(c, ERR_COMMAND_NOT_SUPPORTED);
    }
}

#ifdef SOFTING
short ReadDataBusStats(short id, int32_t *error_frames, float *error_frames_per_second, float *bus_load,
                       float *bus_load_peak)
{
    if (!client_of(id))
        return ERR_INVALID_CLIENT_ID;
    *error_frames = latched_error_frames;
    *error_frames_per_second = 0;
    *bus_load = latched_load;
    *bus_load_peak = latched_peak;
    return 0;
}
#endif

void RP1210_ReadVersion(char *dll_major, char *dll_minor, char *api_major, char *api_minor)
{
    strcpy(dll_major, "1");
    strcpy(dll_minor, "0");
    strcpy(api_major, "3");
    strcpy(api_minor, "0");
}

short RP1210_ReadDetailedVersion(short id, char *api_info, char *dll_info, char *firmware_info)
{
    Dl_info self;
    const char *name = "";
    if (!client_of(id))
        return ERR_INVALID_CLIENT_ID;
    if (dladdr((void *)RP1210_ReadDetailedVersion, &self) && self.dli_fname) {
        name = strrchr(self.dli_fname, '/');
        name = name ? name + 1 : self.dli_fname;
    }
    snprintf(api_info, 80, "RP1210 API 3.0");
    snprintf(dll_info, 80, "%s 1.0", name);
    snprintf(firmware_info, 80, "Adapter stand-in firmware 1.0, module type %d", MODULE_TYPE);
    return 0;
}

short RP1210_GetErrorMsg(short code, char *description)
{
    for (size_t i = 0; i < sizeof error_texts / sizeof *error_texts; i++) {
        if (error_texts[i].code == code) {
            snprintf(description, 80, "%s", error_texts[i].text);
            return 0;
        }
    }
    return ERR_CODE_NOT_FOUND;
}

/* The sub error code is the client's last error. */
short RP1210_GetLastErrorMsg(short code, int32_t *sub_error, char *description, short id)
{
    struct client *c = client_of(id);
    if (!c)
        return ERR_INVALID_CLIENT_ID;
    *sub_error = c->last_error;
    return RP1210_GetErrorMsg(code, description);
}

/* Byte 0: 1 while the adapter is attached; byte 1: the clients connected. */
short RP1210_GetHardwareStatus(short id, uint8_t *buffer, short size, short block)
{
    struct client *c = client_of(id);
    if (!c)
        return ERR_INVALID_CLIENT_ID;
    if (size < 16)
        return fail(c, ERR_MESSAGE_TOO_LONG);
    memset(buffer, 0, size);
    buffer[0] = 1;
    for (int i = 0; i < MAX_CLIENTS; i++)
        buffer[1] += clients[i].connected;
    return 0;
}

short RP1210_Ioctl(short id, uint32_t ioctl, void *input, void *output)
{
    struct client *c = client_of(id);
    struct sconfig_list *list = input;
    struct sbyte_array *in = input, *out = output;
    if (!c)
        return ERR_INVALID_CLIENT_ID;
    switch (ioctl) {
    case IOCTL_GET_CONFIG:
    case IOCTL_SET_CONFIG:
        for (uint32_t i = 0; i < list->count; i++) {
            if (list->items[i].parameter >= CONFIG_PARAMETERS)
                return fail(c, ERR_HARDWARE_NOT_SUPPORTED);
            if (ioctl == IOCTL_GET_CONFIG)
                list->items[i].value = config[list->items[i].parameter];
            else
                config[list->items[i].parameter] = list->items[i].value;
        }
        return 0;
    case IOCTL_FIVE_BAUD_INIT:
        /* The ECU answers the address byte with its key bytes 08 08 and the inverted address,
         * after a first byte holding their count. */
        if (in->count < 1 || out->count < 4)
            return fail(c, ERR_MESSAGE_TOO_LONG);
        out->bytes[0] = 3;
        out->bytes[1] = 0x08;
        out->bytes[2] = 0x08;
        out->bytes[3] = (uint8_t)~in->bytes[0];
        out->count = 4;
        return 0;
#ifndef SOFTING
    case IOCTL_GET_BUS_STATS:
    case IOCTL_CLEAR_BUS_STATS: {
        struct sstatus_list *stats = input;
        for (uint32_t i = 0; i < stats->count; i++) {
            uint32_t *counter;
            if (stats->items[i].parameter == STAT_CAN_BUS_LOAD)
                counter = &period_bits;
            else if (stats->items[i].parameter == STAT_BUS_ERROR_FRAME_COUNT)
                counter = &period_error_frames;
            else
                return fail(c, ERR_HARDWARE_NOT_SUPPORTED);
            if (ioctl == IOCTL_CLEAR_BUS_STATS)
                *counter = 0;
            else if (counter == &period_bits)
                stats->items[i].value = (uint32_t)(bus_load_percent(period_bits) * 10 + 0.5f); /* 0.1 % */
            else
                stats->items[i].value = period_error_frames;
        }
        return 0;
    }
#endif
    default:
        return fail(c, ERR_INVALID_IOCTL_ID);
    }
}

/*
 * The WiFi module. Lantronix.cs and TiCc3200Settings.2.cs send it frames through
 * GenericDriverCommand: '<' or 'C', a two-byte length (low byte first) counting what follows it,
 * and a last byte that makes the frame's bytes add up to zero. It answers in the same buffer.
 */
#define CMD_FACTORY_DEFAULTS 0xFE
#define TI_RECORD_MAX 512

static int module_ready;
static struct lantronix_module lantronix;
static uint8_t ti_record[TI_RECORD_MAX];
static int ti_record_length;

static uint8_t *put(uint8_t *p, const void *bytes, int count, int width)
{
    memcpy(p, bytes, count);
    return p + width;
}

static void module_defaults(void)
{
    static const uint8_t mac[6] = { 0x00, 0x20, 0x4A, 0xAD, 0xA0, 0x01 };
    static const uint8_t ip[4] = { 192, 168, 10, 20 }, gateway[4] = { 192, 168, 10, 1 };
    lantronix_defaults(&lantronix, mac, 0x1234, "ADAPTER-WIFI-01", ip, 8, gateway, gateway, "WORKSHOP");

    /* The TI CC3200 record, in the order TICC3200Settings.LoadConfiguration reads it. */
    uint8_t *p = ti_record;
    memset(ti_record, 0, sizeof ti_record);
    *p++ = 0x02;                                           /* device mode: access point */
    p = put(p, "TI-ADAPTER-01", 13, 33);                   /* device name */
    p = put(p, "TI-ADAPTER-AP", 13, 33);                   /* access point SSID */
    p = put(p, "\x00\x06\x02\x01", 4, 4);                  /* region US, channel 6, security, text key */
    p = put(p, "apkey12345", 10, 65);
    *p++ = 10;                                             /* key length */
    p = put(p, "\xC0\xA8\x01\x01", 4, 4);                  /* access point address */
    p = put(p, "adapter.local", 13, 25);                   /* domain name */
    p = put(p, "\xC0\xA8\x01\x02\xC0\xA8\x01\x14", 8, 8);  /* DHCP first and last address */
    p = put(p, "\x80\x51\x01\x00", 4, 4);                  /* DHCP lease: one day */
    p = put(p, "\x01\x00\x00\x00\x01", 5, 5);              /* connection policy, station DHCP on */
    p = put(p, "\xC0\xA8\x14\x32\xC0\xA8\x14\x01\xC0\xA8\x14\x01\xFF\xFF\xFF\x00", 16, 16);
    p = put(p, "WORKSHOP", 8, 33);                         /* station SSID */
    p = put(p, "\x02\x00", 2, 2);                          /* security, hex key */
    p = put(p, "\xA1\xB2\xC3\xD4\xE5", 5, 65);
    *p++ = 5;                                              /* key length */
    ti_record_length = (int)(p - ti_record);
    module_ready = 1;
}

static int sums_to_zero(const uint8_t *bytes, int count)
{
    uint8_t sum = 0;
    while (count-- > 0)
        sum += *bytes++;
    return sum == 0;
}

#if MODULE_TYPE != 2
/* One Intel hex line ending in CR LF. */
static int hex_line(char *out, int address, int type, const uint8_t *data, int count)
{
    uint8_t sum = (uint8_t)(count + (address >> 8) + address + type);
    int n = sprintf(out, ":%02X%04X%02X", count, address, type);
    for (int i = 0; i < count; i++) {
        n += sprintf(out + n, "%02X", data[i]);
        sum += data[i];
    }
    return n + sprintf(out + n, "%02X\r\n", (uint8_t)-sum);
}

static int hex_value(const uint8_t *text, int digits)
{
    int value = 0;
    for (int i = 0; i < digits; i++) {
        int c = text[i];
        int v = c >= '0' && c <= '9' ? c - '0' : c >= 'A' && c <= 'F' ? c - 'A' + 10 : -1;
        if (v < 0)
            return -1;
        value = value << 4 | v;
    }
    return value;
}

/* 'G' and a selector: 'M' for the MAC address, else a record, answered as Intel hex text. */
static short lantronix_read(uint8_t *buffer, short size)
{
    char text[400];
    int n = 0, count;
    const uint8_t *record;
    switch (buffer[4]) {
    case 'M':
        n = sprintf(text, "%02X:%02X:%02X:%02X:%02X:%02X\r\n", lantronix.mac[0], lantronix.mac[1],
                    lantronix.mac[2], lantronix.mac[3], lantronix.mac[4], lantronix.mac[5]);
        break;
    case '0': record = lantronix.record0; count = 120; goto records;
    case '3': record = lantronix.record3; count = 120; goto records;
    case '4': record = lantronix.record4; count = 120; goto records;
    case '8': record = lantronix.record8; count = LANTRONIX_RECORD_SIZE;
    records:
        for (int offset = 0; offset < count; offset += 32)
            n += hex_line(text + n, offset, 0, record + offset, count - offset < 32 ? count - offset : 32);
        n += hex_line(text + n, 0, 1, NULL, 0);
        break;
    default:
        return ERR_INVALID_COMMAND;
    }
    if (size < 7 + n)
        return ERR_MESSAGE_TOO_LONG;
    /* '=', the reply's whole length, the request's 'G' and selector, CR LF, the text */
    buffer[0] = '=';
    buffer[1] = (uint8_t)(7 + n);
    buffer[2] = (uint8_t)((7 + n) >> 8);
    buffer[5] = '\r';
    buffer[6] = '\n';
    memcpy(buffer + 7, text, n);
    return 0;
}

/* 'S', the record number, CR and the record as Intel hex. */
static short lantronix_write(uint8_t *buffer, int length)
{
    uint8_t *record, decoded[LANTRONIX_RECORD_SIZE];
    const uint8_t *p = buffer + 6, *end = buffer + 3 + length - 1;
    switch (buffer[4]) {
    case '0': record = lantronix.record0; break;
    case '3': record = lantronix.record3; break;
    case '8': record = lantronix.record8; break;
    case '9': record = lantronix.record9; break;
    default: return ERR_INVALID_COMMAND;
    }
    memcpy(decoded, record, sizeof decoded);
    for (;;) {
        while (p < end && (*p == '\r' || *p == '\n'))
            p++;
        if (p + 11 > end || *p != ':')
            return ERR_INVALID_COMMAND;
        int count = hex_value(p + 1, 2), address = hex_value(p + 3, 4), type = hex_value(p + 7, 2);
        if (count < 0 || address < 0 || type < 0 || p + 11 + 2 * count > end)
            return ERR_INVALID_COMMAND;
        uint8_t line[4 + 255 + 1];
        for (int i = 0; i < 4 + count + 1; i++)
            line[i] = (uint8_t)hex_value(p + 1 + 2 * i, 2);
        if (!sums_to_zero(line, 4 + count + 1))
            return ERR_INVALID_COMMAND;
        p += 11 + 2 * count;
        if (type == 1)
            break;
        if (type == 0) {
            if (address + count > LANTRONIX_RECORD_SIZE)
                return ERR_MESSAGE_TOO_LONG;
            memcpy(decoded + address, line + 4, count);
        }
    }
    memcpy(record, decoded, sizeof decoded);
    memcpy(buffer, "=\x07\x00S", 4);
    memcpy(buffer + 5, "\r\n0>", 4);
    return 0;
}
#endif

static short module_command(uint8_t *buffer, short size)
{
    if (!module_ready)
        module_defaults();
    if (size == 1 && buffer[0] == CMD_FACTORY_DEFAULTS) {
        module_defaults();
        return 0;
    }
    if (size < 4)
        return ERR_INVALID_COMMAND;
    int length = buffer[1] | buffer[2] << 8;
    if (3 + length > size || !sums_to_zero(buffer, 3 + length))
        return ERR_INVALID_COMMAND;
#if MODULE_TYPE == 2
    if (buffer[0] == '<' && length == 1) {
        /* Read: '=', the record's length and the record. */
        if (size < 3 + ti_record_length)
            return ERR_MESSAGE_TOO_LONG;
        buffer[0] = '=';
        buffer[1] = (uint8_t)ti_record_length;
        buffer[2] = (uint8_t)(ti_record_length >> 8);
        memcpy(buffer + 3, ti_record, ti_record_length);
        return 0;
    }
    if (buffer[0] == 'C' && length - 1 <= TI_RECORD_MAX) {
        /* Write: the record, acknowledged 0x0B, length, 'C'. */
        ti_record_length = length - 1;
        memcpy(ti_record, buffer + 3, ti_record_length);
        memcpy(buffer, "\x0B\x04\x00" "C", 4);
        return 0;
    }
#else
    if (buffer[0] == '<' && buffer[3] == 'G')
        return lantronix_read(buffer, size);
    if (buffer[0] == '<' && buffer[3] == 'S')
        return lantronix_write(buffer, length);
#endif
    return ERR_INVALID_COMMAND;
}
