/*
 * Stand-in for the printer driver's patcher.dll off Windows: a context for each printer installed
 * on the stand-in machine (printers.txt), its printer-type code and its driver version. Only the
 * entry points the library calls are here.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include "machine.h"

/* The library's return codes, as DriverSettings.EP_RET_CODE numbers them. */
#define EP_OK 0
#define EP_BUFFERTOOSMALL 6
#define EP_NULLPOINTER 8
#define EP_UNSUPPORTEDVALUE 10

#define PATCH_PRINTER_TYPE 24

void *Init(const char *printerName)
{
    printer_t *printer = malloc(sizeof *printer);

    if (printer != NULL && !find_printer(printerName, printer))
    {
        free(printer);
        printer = NULL;
    }
    return printer;
}

int32_t Cleanup(void *data)
{
    if (data == NULL)
        return EP_NULLPOINTER;
    free(data);
    return EP_OK;
}

/* The value is text ending with a NUL; bufferSize comes back as its size with the NUL. */
int32_t GetCurrentValueForSetting(void *data, int32_t setting, char *value, int32_t *bufferSize)
{
    const printer_t *printer = data;
    int32_t size;

    if (printer == NULL || value == NULL || bufferSize == NULL)
        return EP_NULLPOINTER;
    if (setting != PATCH_PRINTER_TYPE)
        return EP_UNSUPPORTEDVALUE;
    size = (int32_t)strlen(printer->type) + 1;
    if (*bufferSize < size)
    {
        *bufferSize = size;
        return EP_BUFFERTOOSMALL;
    }
    memcpy(value, printer->type, size);
    *bufferSize = size;
    return EP_OK;
}

/* The caller's string is replaced by a new one that the caller frees. */
int32_t GetDriverVersion(void *data, char **version)
{
    const printer_t *printer = data;

    if (printer == NULL || version == NULL)
        return EP_NULLPOINTER;
    free(*version);
    *version = strdup(printer->version);
    return EP_OK;
}
