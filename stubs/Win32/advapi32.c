/* Stand-in for Windows' advapi32.dll: Mono resolves DllImport("advapi32.dll") to libadvapi32.so.
 * A key is what SetupDiOpenDevRegKey in setupapi.c hands out: the device's port name as a
 * NUL-terminated UTF-16 string, empty when the device has no port. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_SUCCESS 0
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_MORE_DATA 234
#define REG_SZ 1

int32_t RegQueryValueExW(const uint16_t *key, const uint16_t *valueName, void *reserved,
                         uint32_t *type, uint8_t *data, uint32_t *dataSize)
{
    static const char wanted[] = "PortName";
    uint32_t i = 0, len = 0;
    (void)reserved;
    for (; valueName[i] && i < sizeof wanted - 1 && valueName[i] == (uint16_t)wanted[i]; i++)
        ;
    if (i != sizeof wanted - 1 || valueName[i] || !key[0])
        return ERROR_FILE_NOT_FOUND;
    while (key[len])
        len++;
    uint32_t need = (len + 1) * 2, size = *dataSize;
    *type = REG_SZ;
    *dataSize = need;
    if (!data || size < need)
        return ERROR_MORE_DATA;
    memcpy(data, key, need);
    return ERROR_SUCCESS;
}

int32_t RegCloseKey(void *key)
{
    if (key != NULL && key != (void *)-1)
        free(key);
    return ERROR_SUCCESS;
}
