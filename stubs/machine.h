/*
 * Stand-in machine shared by the native stand-ins (winspool.drv, patcher.dll, kernel32.dll,
 * setupapi.dll): paths of files in the folder the stand-in was loaded from, and the printers
 * installed on the stand-in machine, one a line in printers.txt there:
 * name|driver|port|marker|printer type|driver version
 */
#ifndef STUB_MACHINE_H
#define STUB_MACHINE_H

#include <stddef.h>

typedef struct
{
    char name[256];
    char driver[256];
    char port[64];
    char marker[16];
    char type[16];
    char version[64];
} printer_t;

/* Writes to path the path of file in the folder this stand-in was loaded from. */
void stub_path(const char *file, char *path, size_t size);

/* Fills printer with the installed printer called name (case-insensitive); 0 when there is none. */
int find_printer(const char *name, printer_t *printer);

#endif
