/* Stand-in for Windows' setupapi.dll: Mono resolves DllImport("setupapi.dll") to libsetupapi.so.
 * The devices it reports are read afresh on each SetupDiGetClassDevsW from the plain text file
 * that the environment variable WIN32_STUB_DEVICES names, one device a line:
 *     tree hardware-id port
 * for example "USB USB\VID_2341&PID_8036&MI_00 COM7"; the port is "-" for a device without one.
 * A registry key it opens is the device's port name as a NUL-terminated UTF-16 string ("" for
 * none), read by RegQueryValueExW and freed by RegCloseKey in libadvapi32.so (advapi32.c). */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define SPDRP_HARDWAREID 1
#define REG_MULTI_SZ 7
#define MAX_DEVICES 64
#define FIELD 128

typedef struct {
    uint32_t cbSize;
    uint8_t ClassGuid[16];
    uint32_t DevInst;
    void *Reserved;
} SP_DEVINFO_DATA;

typedef struct {
    int count;
    char hwid[MAX_DEVICES][FIELD];
    char port[MAX_DEVICES][FIELD];
} device_set;

static void from_utf16(const uint16_t *in, char *out, size_t size)
{
    size_t i = 0;
    for (; in && in[i] && i + 1 < size; i++)
        out[i] = (char)in[i];
    out[i] = 0;
}

/* Writes text as UTF-16 and returns the number of bytes it takes with its terminator. */
static uint32_t to_utf16(const char *text, uint8_t *out, uint32_t size)
{
    uint32_t len = (uint32_t)strlen(text), need = (len + 1) * 2;
    for (uint32_t i = 0; i <= len && out && (i + 1) * 2 <= size; i++) {
        out[i * 2] = (uint8_t)text[i];
        out[i * 2 + 1] = 0;
    }
    return need;
}

void *SetupDiGetClassDevsW(const void *classGuid, const uint16_t *enumerator, void *hwndParent, uint32_t flags)
{
    char tree[FIELD], line[512], t[FIELD], h[FIELD], p[FIELD];
    device_set *set = calloc(1, sizeof(device_set));
    const char *path = getenv("WIN32_STUB_DEVICES");
    FILE *f = path ? fopen(path, "r") : NULL;
    (void)classGuid; (void)hwndParent; (void)flags;
    from_utf16(enumerator, tree, sizeof tree);
    while (f && set->count < MAX_DEVICES && fgets(line, sizeof line, f)) {
        if (sscanf(line, "%127s %127s %127s", t, h, p) == 3 && strcasecmp(t, tree) == 0) {
            strcpy(set->hwid[set->count], h);
            strcpy(set->port[set->count], strcmp(p, "-") == 0 ? "" : p);
            set->count++;
        }
    }
    if (f)
        fclose(f);
    return set;
}

int SetupDiEnumDeviceInfo(device_set *set, uint32_t memberIndex, SP_DEVINFO_DATA *data)
{
    if ((int)memberIndex >= set->count)
        return 0;
    data->DevInst = memberIndex;
    return 1;
}

int SetupDiGetDeviceRegistryPropertyW(device_set *set, SP_DEVINFO_DATA *data, uint32_t property,
                                      uint32_t *regType, uint8_t *buffer, uint32_t size, uint32_t *required)
{
    if (property != SPDRP_HARDWAREID || (int)data->DevInst >= set->count)
        return 0;
    /* REG_MULTI_SZ: the one id, then an empty string that ends the list. */
    uint32_t need = to_utf16(set->hwid[data->DevInst], NULL, 0) + 2;
    *regType = REG_MULTI_SZ;
    *required = need;
    if (size < need)
        return 0;
    to_utf16(set->hwid[data->DevInst], buffer, size);
    buffer[need - 2] = buffer[need - 1] = 0;
    return 1;
}

void *SetupDiOpenDevRegKey(device_set *set, SP_DEVINFO_DATA *data, uint32_t scope, uint32_t hwProfile,
                           uint32_t keyType, uint32_t samDesired)
{
    (void)scope; (void)hwProfile; (void)keyType; (void)samDesired;
    if ((int)data->DevInst >= set->count)
        return (void *)-1;
    const char *port = set->port[data->DevInst];
    uint32_t need = to_utf16(port, NULL, 0);
    uint8_t *key = malloc(need);
    to_utf16(port, key, need);
    return key;
}

int SetupDiDestroyDeviceInfoList(device_set *set)
{
    free(set);
    return 1;
}
