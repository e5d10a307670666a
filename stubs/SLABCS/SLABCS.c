/*
 * Stand-in for SLABCS.dll, the library of the arm's USB HID-UART bridge, so that SCARA_Helper's
 * servo frames run in the tests. It is not the real driver: it plays one bridge with the
 * VID/PID 0x10C4 / 0xEA80 and, like the half-duplex servo bus, hands back on read every byte
 * that was written. Built by the test project with gcc as SLABCS.dll.
 */
#include <stdint.h>
#include <string.h>

#define HID_UART_SUCCESS 0x00
#define HID_UART_DEVICE_NOT_FOUND 0x01
#define HID_UART_INVALID_HANDLE 0x02
#define HID_UART_READ_TIMED_OUT 0x12
#define HID_UART_WRITE_ERROR 0x11

#define BRIDGE_VID 0x10C4
#define BRIDGE_PID 0xEA80

static struct
{
    int isOpen;
    uint8_t queue[4096];
    uint32_t count;
} bridge;

static int isOpenHandle(void *dev)
{
    return dev == (void *)&bridge && bridge.isOpen;
}

int _HidUart_GetNumDevices(uint32_t *numDevices, uint16_t vid, uint16_t pid)
{
    *numDevices = (vid == BRIDGE_VID && pid == BRIDGE_PID) ? 1 : 0;
    return HID_UART_SUCCESS;
}

int _HidUart_Open(void **dev, uint32_t numDevice, uint16_t vid, uint16_t pid)
{
    *dev = 0;
    if (numDevice != 0 || vid != BRIDGE_VID || pid != BRIDGE_PID)
        return HID_UART_DEVICE_NOT_FOUND;
    bridge.isOpen = 1;
    bridge.count = 0;
    *dev = &bridge;
    return HID_UART_SUCCESS;
}

int _HidUart_Close(void *dev)
{
    if (!isOpenHandle(dev))
        return HID_UART_INVALID_HANDLE;
    bridge.isOpen = 0;
    bridge.count = 0;
    return HID_UART_SUCCESS;
}

int _HidUart_Write(void *dev, const uint8_t *buf, uint32_t len, uint32_t *written)
{
    *written = 0;
    if (!isOpenHandle(dev))
        return HID_UART_INVALID_HANDLE;
    if (len > sizeof(bridge.queue) - bridge.count)
        return HID_UART_WRITE_ERROR;
    /* The bus echoes what is sent: it waits in the queue for the next read. */
    memcpy(bridge.queue + bridge.count, buf, len);
    bridge.count += len;
    *written = len;
    return HID_UART_SUCCESS;
}

int _HidUart_Read(void *dev, uint8_t *buf, uint32_t len, uint32_t *read)
{
    uint32_t n;
    *read = 0;
    if (!isOpenHandle(dev))
        return HID_UART_INVALID_HANDLE;
    n = len < bridge.count ? len : bridge.count;
    memcpy(buf, bridge.queue, n);
    memmove(bridge.queue, bridge.queue + n, bridge.count - n);
    bridge.count -= n;
    *read = n;
    return n < len ? HID_UART_READ_TIMED_OUT : HID_UART_SUCCESS;
}

int SetTXOpenDrain(void *dev)
{
    return isOpenHandle(dev) ? HID_UART_SUCCESS : HID_UART_INVALID_HANDLE;
}
