/* Stand-in for the FTDI D2XX driver (FTD2XX.dll) with one FT232 attached, and behind it a
   bootloader device with 128 KiB of flash. Only the calls FT232BM makes are here. The device
   answers the frames laid out in BootPacket's summary a few milliseconds after they are written,
   and signals the event armed with FT_SetEventNotification. Built as FTD2XX.dll.so. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include "event.h"

enum { FT_OK, FT_INVALID_HANDLE, FT_DEVICE_NOT_FOUND, FT_DEVICE_NOT_OPENED };

#define FT_LIST_BY_INDEX 0x40000000u
#define FT_EVENT_RXCHAR 0x00000001u
#define SERIAL "FTSTUB01"

#define FLASH_SIZE 131072
#define CRC_AT 122878
#define FRAME_START 0x55

/* frame codes, as in BootPacket.PacketCode and AppPacket.AppPacketCode */
enum {
    START_BOOTLOADER = 0x01, READY, WRITE_BLOCK, BLOCK_ACK, CHECK_CRC, FINISH, APP_STARTED, TEXT,
    RESTART = 0x21, BOOTLOADER_STARTED
};

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static uint32_t open_handle; /* 0 while the device is closed */
static uint32_t last_handle;
static stub_event *notify_event;
static uint32_t notify_mask;
static unsigned char rx[4096];
static size_t rx_len;
static unsigned char flash[FLASH_SIZE];

struct reply {
    uint32_t handle;
    size_t len;
    unsigned char bytes[64];
};

__attribute__((constructor)) static void erase_flash(void)
{
    memset(flash, 0xFF, sizeof flash);
}

static unsigned crc16(const unsigned char *data, size_t count)
{
    unsigned crc = 0xFFFF;

    for (size_t i = 0; i < count; i++) {
        crc ^= (unsigned)data[i] << 8;
        for (int bit = 0; bit < 8; bit++)
            crc = (crc & 0x8000) ? (crc << 1) ^ 0x1021 : crc << 1;
        crc &= 0xFFFF;
    }
    return crc;
}

static size_t frame(unsigned char *out, unsigned char address, unsigned char code, const char *text)
{
    size_t len = text ? strlen(text) : 0;
    unsigned crc;

    out[0] = FRAME_START;
    out[1] = address;
    out[2] = code;
    out[3] = len & 0xFF;
    out[4] = len >> 8;
    if (len)
        memcpy(out + 5, text, len);
    crc = crc16(out + 1, 4 + len);
    out[5 + len] = crc >> 8;
    out[6 + len] = crc & 0xFF;
    return 7 + len;
}

/* The device: the reply to one written frame, or 0 when it cannot parse it. */
static size_t device_answer(const unsigned char *f, size_t n, unsigned char *out)
{
    size_t len, at;
    unsigned crc;

    if (n < 7 || f[0] != FRAME_START)
        return 0;
    len = f[3] | (size_t)f[4] << 8;
    if (n < 7 + len)
        return 0;
    crc = crc16(f + 1, 4 + len);
    if (f[5 + len] != crc >> 8 || f[6 + len] != (crc & 0xFF))
        return 0;

    switch (f[2]) {
    case START_BOOTLOADER:
        return frame(out, f[1], READY, NULL);
    case WRITE_BLOCK:
        at = 2 * (size_t)(f[5] | f[6] << 8);
        if (len != 258 || at + 256 > FLASH_SIZE)
            return 0;
        memcpy(flash + at, f + 7, 256);
        return frame(out, f[1], BLOCK_ACK, NULL);
    case CHECK_CRC:
        crc = crc16(flash, CRC_AT);
        return frame(out, f[1], TEXT, flash[CRC_AT] == crc >> 8 && flash[CRC_AT + 1] == (crc & 0xFF)
                                          ? "CRC zgodne" : "CRC niezgodne");
    case FINISH:
        return frame(out, f[1], APP_STARTED, NULL);
    case RESTART:
        return frame(out, f[1], BOOTLOADER_STARTED, NULL);
    }
    return 0;
}

static void notify_if_waiting(void)
{
    if (rx_len > 0 && notify_event && (notify_mask & FT_EVENT_RXCHAR))
        stub_event_set(notify_event);
}

/* Puts a reply into the receive queue a few milliseconds after the write, as over USB. */
static void *deliver(void *arg)
{
    struct reply *r = arg;

    usleep(2000);
    pthread_mutex_lock(&lock);
    if (r->handle == open_handle && rx_len + r->len <= sizeof rx) {
        memcpy(rx + rx_len, r->bytes, r->len);
        rx_len += r->len;
        notify_if_waiting();
    }
    pthread_mutex_unlock(&lock);
    free(r);
    return NULL;
}

uint32_t FT_CreateDeviceInfoList(uint32_t *count)
{
    *count = 1;
    return FT_OK;
}

uint32_t FT_ListDevices(void *index, void *buffer, uint32_t flags)
{
    if (!(flags & FT_LIST_BY_INDEX) || (uintptr_t)index != 0)
        return FT_DEVICE_NOT_FOUND;
    strcpy(buffer, SERIAL);
    return FT_OK;
}

uint32_t FT_Open(int32_t number, uint32_t *handle)
{
    uint32_t status = FT_OK;

    pthread_mutex_lock(&lock);
    if (number != 0)
        status = FT_DEVICE_NOT_FOUND;
    else if (open_handle)
        status = FT_DEVICE_NOT_OPENED;
    else
        *handle = open_handle = ++last_handle;
    pthread_mutex_unlock(&lock);
    return status;
}

/* Takes the lock and returns FT_OK when handle is the open one; else unlocks. */
static uint32_t lock_handle(uint32_t handle)
{
    pthread_mutex_lock(&lock);
    if (handle != 0 && handle == open_handle)
        return FT_OK;
    pthread_mutex_unlock(&lock);
    return FT_INVALID_HANDLE;
}

uint32_t FT_Close(uint32_t handle)
{
    if (lock_handle(handle) != FT_OK)
        return FT_INVALID_HANDLE;
    open_handle = 0;
    rx_len = 0;
    notify_event = NULL;
    pthread_mutex_unlock(&lock);
    return FT_OK;
}

uint32_t FT_ResetDevice(uint32_t handle)
{
    if (lock_handle(handle) != FT_OK)
        return FT_INVALID_HANDLE;
    rx_len = 0;
    pthread_mutex_unlock(&lock);
    return FT_OK;
}

static uint32_t check_handle(uint32_t handle)
{
    if (lock_handle(handle) != FT_OK)
        return FT_INVALID_HANDLE;
    pthread_mutex_unlock(&lock);
    return FT_OK;
}

uint32_t FT_SetBaudRate(uint32_t handle, uint32_t baud_rate)
{
    (void)baud_rate;
    return check_handle(handle);
}

uint32_t FT_SetDataCharacteristics(uint32_t handle, uint8_t bits, uint8_t stop_bits, uint8_t parity)
{
    (void)bits;
    (void)stop_bits;
    (void)parity;
    return check_handle(handle);
}

uint32_t FT_SetFlowControl(uint32_t handle, uint16_t flow_control, uint8_t xon, uint8_t xoff)
{
    (void)flow_control;
    (void)xon;
    (void)xoff;
    return check_handle(handle);
}

uint32_t FT_GetStatus(uint32_t handle, uint32_t *rx_bytes, uint32_t *tx_bytes, uint32_t *event_status)
{
    *rx_bytes = *tx_bytes = *event_status = 0;
    if (lock_handle(handle) != FT_OK)
        return FT_INVALID_HANDLE;
    *rx_bytes = (uint32_t)rx_len;
    pthread_mutex_unlock(&lock);
    return FT_OK;
}

uint32_t FT_SetEventNotification(uint32_t handle, uint32_t mask, void *event)
{
    if (lock_handle(handle) != FT_OK)
        return FT_INVALID_HANDLE;
    notify_event = event;
    notify_mask = mask;
    notify_if_waiting();
    pthread_mutex_unlock(&lock);
    return FT_OK;
}

uint32_t FT_Read(uint32_t handle, unsigned char *buffer, uint32_t to_read, uint32_t *returned)
{
    size_t n;

    *returned = 0;
    if (lock_handle(handle) != FT_OK)
        return FT_INVALID_HANDLE;
    n = to_read < rx_len ? to_read : rx_len;
    memcpy(buffer, rx, n);
    memmove(rx, rx + n, rx_len - n);
    rx_len -= n;
    *returned = (uint32_t)n;
    pthread_mutex_unlock(&lock);
    return FT_OK;
}

uint32_t FT_Write(uint32_t handle, const unsigned char *buffer, uint32_t to_write, uint32_t *written)
{
    struct reply *r;
    pthread_t thread;

    *written = 0;
    if (lock_handle(handle) != FT_OK)
        return FT_INVALID_HANDLE;
    *written = to_write;
    r = malloc(sizeof *r);
    if (r && (r->len = device_answer(buffer, to_write, r->bytes)) > 0) {
        r->handle = handle;
        if (pthread_create(&thread, NULL, deliver, r) == 0) {
            pthread_detach(thread);
            r = NULL;
        }
    }
    pthread_mutex_unlock(&lock);
    free(r);
    return FT_OK;
}
