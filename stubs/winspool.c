/*
 * Stand-in for winspool.drv off Windows, and for the printer's own driver behind it: the spooler
 * calls the driver layer makes, over the printers installed on the stand-in machine (printers.txt),
 * and the NLM... commands the driver answers through GetPrinterData. What a printer receives is
 * appended to <printer>.out beside this stand-in; what it replies is taken from the front of
 * <printer>.in there. Only the entry points the library calls are here.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "machine.h"

#define ERROR_SUCCESS 0
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_MORE_DATA 234

#define REG_BINARY 3

/* The driver's private DEVMODE bytes; its marker ends them. */
#define DRIVER_EXTRA 64

/* Laid out as NativeMethods.PRINTER_INFO_2 and NativeMethods.DEVMODE marshal. */
typedef struct
{
    char *pServerName, *pPrinterName, *pShareName, *pPortName, *pDriverName, *pComment, *pLocation;
    void *pDevMode;
    char *pSepFile, *pPrintProcessor, *pDatatype, *pParameters;
    void *pSecurityDescriptor;
    uint32_t Attributes, Priority, DefaultPriority, StartTime, UntilTime, Status, cJobs, AveragePPM;
} PRINTER_INFO_2A;

typedef struct
{
    char dmDeviceName[32];
    uint16_t dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
    uint32_t dmFields;
    int16_t dmOrientation, dmPaperSize, dmPaperLength, dmPaperWidth, dmScale, dmCopies, dmDefaultSource, dmPrintQuality;
    int16_t dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
    char dmFormName[32];
    uint16_t dmLogPixels;
    uint32_t dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency;
    uint32_t dmICMMethod, dmICMIntent, dmMediaType, dmDitherType, dmReserved1, dmReserved2, dmPanningWidth, dmPanningHeight;
} DEVMODEA;

/* The handle is a copy of the printer's entry. */
int OpenPrinterA(const char *pPrinterName, void **phPrinter, void *pDefault)
{
    printer_t printer;

    *phPrinter = NULL;
    if (!find_printer(pPrinterName, &printer) || (*phPrinter = malloc(sizeof printer)) == NULL)
        return 0;
    memcpy(*phPrinter, &printer, sizeof printer);
    return 1;
}

int ClosePrinter(void *hPrinter)
{
    if (hPrinter == NULL)
        return 0;
    free(hPrinter);
    return 1;
}

/* Level 2 only: PRINTER_INFO_2A, then its DEVMODEA and the driver's private bytes, then the strings. */
int GetPrinterA(void *hPrinter, uint32_t Level, uint8_t *pPrinter, uint32_t cbBuf, uint32_t *pcbNeeded)
{
    const printer_t *printer = hPrinter;
    PRINTER_INFO_2A *info = (PRINTER_INFO_2A *)pPrinter;
    DEVMODEA *devMode;
    char *strings;
    size_t name, port, driver;

    if (printer == NULL || Level != 2)
        return 0;
    name = strlen(printer->name) + 1;
    port = strlen(printer->port) + 1;
    driver = strlen(printer->driver) + 1;
    *pcbNeeded = (uint32_t)(sizeof(PRINTER_INFO_2A) + sizeof(DEVMODEA) + DRIVER_EXTRA + name + port + driver);
    if (pPrinter == NULL || cbBuf < *pcbNeeded)
        return 0;

    memset(pPrinter, 0, *pcbNeeded);
    devMode = (DEVMODEA *)(info + 1);
    strings = (char *)(devMode + 1) + DRIVER_EXTRA;
    snprintf(devMode->dmDeviceName, sizeof devMode->dmDeviceName, "%s", printer->name);
    devMode->dmSpecVersion = 0x0401;
    devMode->dmSize = sizeof(DEVMODEA);
    devMode->dmDriverExtra = DRIVER_EXTRA;
    memcpy(strings - strlen(printer->marker), printer->marker, strlen(printer->marker));

    info->pDevMode = devMode;
    info->pPrinterName = memcpy(strings, printer->name, name);
    info->pPortName = memcpy(strings + name, printer->port, port);
    info->pDriverName = memcpy(strings + name + port, printer->driver, driver);
    return 1;
}

/* Reads a whole file into a new buffer; -1 when it can't be read. */
static long read_file(const char *path, char **bytes)
{
    FILE *file = fopen(path, "rb");
    long size = -1;

    *bytes = NULL;
    if (file == NULL)
        return -1;
    if (fseek(file, 0, SEEK_END) == 0 && (size = ftell(file)) >= 0 && fseek(file, 0, SEEK_SET) == 0
        && ((*bytes = malloc(size + 1)) == NULL || fread(*bytes, 1, size, file) != (size_t)size))
        size = -1;
    fclose(file);
    return size;
}

static void printer_file(const printer_t *printer, const char *extension, char *path, size_t size)
{
    char file[300];

    snprintf(file, sizeof file, "%s%s", printer->name, extension);
    stub_path(file, path, size);
}

/* Sends bytes to the printer: they are appended to <printer>.out. */
static int send_to_printer(const printer_t *printer, const char *bytes, size_t count)
{
    char path[4096];
    FILE *file;
    int sent;

    printer_file(printer, ".out", path, sizeof path);
    if ((file = fopen(path, "ab")) == NULL)
        return 0;
    sent = fwrite(bytes, 1, count, file) == count;
    return fclose(file) == 0 && sent;
}

static uint32_t reply(const char *bytes, size_t count, uint8_t *pData, uint32_t nSize, uint32_t *pcbNeeded)
{
    *pcbNeeded = (uint32_t)count;
    if (count > nSize)
        return ERROR_MORE_DATA;
    memcpy(pData, bytes, count);
    return ERROR_SUCCESS;
}

/* Takes up to nSize bytes from the front of <printer>.in; nothing when there are none. */
static uint32_t read_from_printer(const printer_t *printer, uint8_t *pData, uint32_t nSize, uint32_t *pcbNeeded)
{
    char path[4096], *bytes;
    long count = 0;
    size_t taken = 0;
    uint32_t result;
    FILE *file;

    printer_file(printer, ".in", path, sizeof path);
    if ((count = read_file(path, &bytes)) > 0)
    {
        taken = (size_t)count < nSize ? (size_t)count : nSize;
        if ((file = fopen(path, "wb")) != NULL)
        {
            fwrite(bytes + taken, 1, count - taken, file);
            fclose(file);
        }
    }
    result = reply(bytes, taken, pData, nSize, pcbNeeded);
    free(bytes);
    return result;
}

uint32_t GetPrinterDataA(void *hPrinter, const char *pValueName, uint32_t *pType, uint8_t *pData, uint32_t nSize, uint32_t *pcbNeeded)
{
    static const char PASS_THROUGH[] = "NLMPassThrough", PASS_FILE_THROUGH[] = "NLMPassFileThrough";
    static const char OK[] = "OK", FILE_NOT_READ[] = "NLMFailed: the file can't be read", NOT_SENT[] = "NLMFailed: the printer took nothing";
    const printer_t *printer = hPrinter;

    if (printer == NULL)
        return ERROR_INVALID_HANDLE;
    *pType = REG_BINARY;

    if (strcmp(pValueName, "NLMOpenDoc") == 0 || strcmp(pValueName, "NLMCloseDoc") == 0)
        return reply(OK, strlen(OK), pData, nSize, pcbNeeded);

    if (strcmp(pValueName, "NLMReadData") == 0)
        return read_from_printer(printer, pData, nSize, pcbNeeded);

    if (strncmp(pValueName, PASS_THROUGH, strlen(PASS_THROUGH)) == 0)
    {
        /* The reply is the bytes the printer took, checked for room before they are sent. */
        const char *data = pValueName + strlen(PASS_THROUGH);
        size_t count = strlen(data);

        if (count <= nSize && !send_to_printer(printer, data, count))
            return reply(NOT_SENT, strlen(NOT_SENT), pData, nSize, pcbNeeded);
        return reply(data, count, pData, nSize, pcbNeeded);
    }

    if (strncmp(pValueName, PASS_FILE_THROUGH, strlen(PASS_FILE_THROUGH)) == 0)
    {
        char *bytes;
        long count = read_file(pValueName + strlen(PASS_FILE_THROUGH), &bytes);
        int sent = count >= 0 && send_to_printer(printer, bytes, (size_t)count);

        free(bytes);
        if (count < 0)
            return reply(FILE_NOT_READ, strlen(FILE_NOT_READ), pData, nSize, pcbNeeded);
        return sent ? reply(OK, strlen(OK), pData, nSize, pcbNeeded) : reply(NOT_SENT, strlen(NOT_SENT), pData, nSize, pcbNeeded);
    }

    return ERROR_FILE_NOT_FOUND;
}
