/*
 * Stand-in for Windows' setupapi.dll: the SetupAPI functions that SetupApiHelper imports, over
 * the file "devices" in the working folder, one present device a line: its instance ID, then,
 * once a driver is bound, its service and published INF. Built as libsetupapi.so, which Mono
 * loads for [DllImport("setupapi.dll")].
 */
#include <errno.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define MAX_DEVICES 64
#define SPDRP_HARDWAREID 1
#define SPDRP_SERVICE 4
#define REG_SZ 1
#define REG_MULTI_SZ 7
#define ERROR_INVALID_DATA 13
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NO_MORE_ITEMS 259

typedef struct {
    unsigned int cbSize;
    unsigned char classGuid[16];
    unsigned int devInst;
    void *reserved;
} SP_DEVINFO_DATA;

typedef struct {
    int count;
    char ids[MAX_DEVICES][256];
    char services[MAX_DEVICES][64];
} DEVICE_INFO_SET;

/* The present devices whose instance ID starts with "<enumerator>\". */
void *SetupDiGetClassDevsA(const void *classGuid, const char *enumerator, void *parent, unsigned int flags)
{
    DEVICE_INFO_SET *set = calloc(1, sizeof *set);
    size_t length = enumerator ? strlen(enumerator) : 0;
    char line[512];
    FILE *file = fopen("devices", "r");

    while (file && set->count < MAX_DEVICES && fgets(line, sizeof line, file)) {
        char id[256], service[64] = "";
        if (sscanf(line, "%255s %63s", id, service) < 1)
            continue;
        if (length && (strncasecmp(id, enumerator, length) != 0 || id[length] != '\\'))
            continue;
        strcpy(set->ids[set->count], id);
        strcpy(set->services[set->count++], service);
    }
    if (file)
        fclose(file);
    return set;
}

int SetupDiEnumDeviceInfo(DEVICE_INFO_SET *set, unsigned int index, SP_DEVINFO_DATA *data)
{
    if (data->cbSize != sizeof *data) {
        errno = ERROR_INVALID_PARAMETER;
        return 0;
    }
    if (index >= (unsigned int)set->count) {
        errno = ERROR_NO_MORE_ITEMS;
        return 0;
    }
    data->devInst = index;
    return 1;
}

/* SPDRP_HARDWAREID: the instance ID less its last part; SPDRP_SERVICE: the bound service. */
int SetupDiGetDeviceRegistryPropertyA(DEVICE_INFO_SET *set, SP_DEVINFO_DATA *data, unsigned int property,
                                      unsigned int *regType, char *buffer, unsigned int size, unsigned int *required)
{
    char value[258] = "";
    unsigned int length;

    if (property == SPDRP_HARDWAREID) {
        strcpy(value, set->ids[data->devInst]);
        char *last = strrchr(value, '\\');
        if (last && last != strchr(value, '\\'))
            *last = '\0';
        length = strlen(value) + 2;
    } else if (property == SPDRP_SERVICE && set->services[data->devInst][0]) {
        strcpy(value, set->services[data->devInst]);
        length = strlen(value) + 1;
    } else {
        errno = ERROR_INVALID_DATA;
        return 0;
    }

    if (regType)
        *regType = property == SPDRP_HARDWAREID ? REG_MULTI_SZ : REG_SZ;
    if (required)
        *required = length;
    if (!buffer || size < length) {
        errno = ERROR_INSUFFICIENT_BUFFER;
        return 0;
    }
    memcpy(buffer, value, length);
    return 1;
}

int SetupDiDestroyDeviceInfoList(DEVICE_INFO_SET *set)
{
    free(set);
    return 1;
}
