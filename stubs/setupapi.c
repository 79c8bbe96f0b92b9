/*
 * Stand-in for setupapi.dll off Windows: lists the USB printer-class devices attached to the
 * stand-in machine, one interface path a line in usb-devices.txt beside this stand-in. A device's
 * hardware ID comes from its path; it has no other registry property. Only the entry points the
 * library calls are here.
 */
#define _GNU_SOURCE
#include <ctype.h>
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "machine.h"

#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_DATA 13
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NO_MORE_ITEMS 259

#define SPDRP_HARDWAREID 1
#define REG_MULTI_SZ 7

#define MAX_DEVICES 32
#define MAX_PATH_LENGTH 256

/* Laid out as NativeMethods' structures marshal. */
typedef struct
{
    uint32_t Data1;
    uint16_t Data2, Data3;
    uint8_t Data4[8];
} GUID;

typedef struct
{
    uint32_t cbSize;
    GUID InterfaceClassGuid;
    uint32_t Flags;
    uintptr_t Reserved;
} SP_DEVICE_INTERFACE_DATA;

typedef struct
{
    uint32_t cbSize;
    char DevicePath[1];
} SP_DEVICE_INTERFACE_DETAIL_DATA_A;

typedef struct
{
    uint32_t cbSize;
    GUID ClassGuid;
    uint32_t DevInst;
    uintptr_t Reserved;
} SP_DEVINFO_DATA;

/* A device information set: the attached devices whose interface is of the class asked for. */
typedef struct
{
    GUID interfaceClass;
    uint32_t count;
    char paths[MAX_DEVICES][MAX_PATH_LENGTH];
} device_set_t;

void *SetupDiGetClassDevsA(const GUID *ClassGuid, const char *Enumerator, void *hwndParent, uint32_t Flags)
{
    char path[4096], line[MAX_PATH_LENGTH + 2], interfaceClass[40];
    device_set_t *set = calloc(1, sizeof *set);
    FILE *file;

    if (set == NULL)
        return (void *)(intptr_t)-1;
    set->interfaceClass = *ClassGuid;
    snprintf(interfaceClass, sizeof interfaceClass, "{%08x-%04x-%04x-%02x%02x-%02x%02x%02x%02x%02x%02x}",
        ClassGuid->Data1, ClassGuid->Data2, ClassGuid->Data3, ClassGuid->Data4[0], ClassGuid->Data4[1], ClassGuid->Data4[2],
        ClassGuid->Data4[3], ClassGuid->Data4[4], ClassGuid->Data4[5], ClassGuid->Data4[6], ClassGuid->Data4[7]);
    stub_path("usb-devices.txt", path, sizeof path);
    if ((file = fopen(path, "r")) != NULL)
    {
        while (set->count < MAX_DEVICES && fgets(line, sizeof line, file) != NULL)
        {
            line[strcspn(line, "\r\n")] = '\0';
            if (line[0] != '#' && strcasestr(line, interfaceClass) != NULL)
                strcpy(set->paths[set->count++], line);
        }
        fclose(file);
    }
    return set;
}

int SetupDiEnumDeviceInterfaces(void *DeviceInfoSet, void *DeviceInfoData, const GUID *InterfaceClassGuid, uint32_t MemberIndex,
    SP_DEVICE_INTERFACE_DATA *DeviceInterfaceData)
{
    const device_set_t *set = DeviceInfoSet;

    if (MemberIndex >= set->count)
    {
        errno = ERROR_NO_MORE_ITEMS;
        return 0;
    }
    DeviceInterfaceData->InterfaceClassGuid = set->interfaceClass;
    DeviceInterfaceData->Flags = 0;
    DeviceInterfaceData->Reserved = MemberIndex;
    return 1;
}

/* Without a buffer large enough, fails and reports in RequiredSize the size it needs. */
int SetupDiGetDeviceInterfaceDetailA(void *DeviceInfoSet, const SP_DEVICE_INTERFACE_DATA *DeviceInterfaceData,
    SP_DEVICE_INTERFACE_DETAIL_DATA_A *DeviceInterfaceDetailData, uint32_t DeviceInterfaceDetailDataSize, uint32_t *RequiredSize,
    void *DeviceInfoData)
{
    const device_set_t *set = DeviceInfoSet;
    const char *path = set->paths[DeviceInterfaceData->Reserved];
    uint32_t size = (uint32_t)(offsetof(SP_DEVICE_INTERFACE_DETAIL_DATA_A, DevicePath) + strlen(path) + 1);

    if (RequiredSize != NULL)
        *RequiredSize = size;
    if (DeviceInterfaceDetailData == NULL || DeviceInterfaceDetailDataSize < size)
    {
        errno = ERROR_INSUFFICIENT_BUFFER;
        return 0;
    }
    strcpy(DeviceInterfaceDetailData->DevicePath, path);
    return 1;
}

int SetupDiEnumDeviceInfo(void *DeviceInfoSet, uint32_t MemberIndex, SP_DEVINFO_DATA *DeviceInfoData)
{
    const device_set_t *set = DeviceInfoSet;

    if (MemberIndex >= set->count)
    {
        errno = ERROR_NO_MORE_ITEMS;
        return 0;
    }
    DeviceInfoData->DevInst = MemberIndex;
    return 1;
}

/* The hardware ID is the path's bus and device part, "usb#vid_0a5f&pid_0100#..." giving
   "USB\VID_0A5F&PID_0100", as a REG_MULTI_SZ. */
int SetupDiGetDeviceRegistryPropertyA(void *DeviceInfoSet, const SP_DEVINFO_DATA *DeviceInfoData, uint32_t Property,
    uint32_t *PropertyRegDataType, uint8_t *PropertyBuffer, uint32_t PropertyBufferSize, uint32_t *RequiredSize)
{
    const device_set_t *set = DeviceInfoSet;
    char hardwareId[MAX_PATH_LENGTH + 2] = { 0 };
    const char *bus = set->paths[DeviceInfoData->DevInst];
    size_t length, i;

    if (Property != SPDRP_HARDWAREID)
    {
        errno = ERROR_INVALID_DATA;
        return 0;
    }
    if (strncmp(bus, "\\\\?\\", 4) == 0)
        bus += 4;
    length = strcspn(bus, "#");
    length += bus[length] == '#' ? 1 + strcspn(bus + length + 1, "#") : 0;
    for (i = 0; i < length; i++)
        hardwareId[i] = bus[i] == '#' ? '\\' : (char)toupper((unsigned char)bus[i]);

    if (PropertyRegDataType != NULL)
        *PropertyRegDataType = REG_MULTI_SZ;
    if (RequiredSize != NULL)
        *RequiredSize = (uint32_t)(length + 2);
    if (PropertyBuffer == NULL || PropertyBufferSize < length + 2)
    {
        errno = ERROR_INSUFFICIENT_BUFFER;
        return 0;
    }
    memcpy(PropertyBuffer, hardwareId, length + 2);
    return 1;
}

int SetupDiDestroyDeviceInfoList(void *DeviceInfoSet)
{
    if (DeviceInfoSet == NULL || DeviceInfoSet == (void *)(intptr_t)-1)
    {
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    free(DeviceInfoSet);
    return 1;
}
