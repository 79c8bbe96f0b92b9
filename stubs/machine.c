/* Stand-in machine shared by the native stand-ins: see machine.h. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdio.h>
#include <string.h>
#include <strings.h>
#include "machine.h"

void stub_path(const char *file, char *path, size_t size)
{
    Dl_info info;
    const char *slash = NULL;

    if (dladdr((void *)stub_path, &info) != 0 && info.dli_fname != NULL)
        slash = strrchr(info.dli_fname, '/');
    if (slash != NULL)
        snprintf(path, size, "%.*s/%s", (int)(slash - info.dli_fname), info.dli_fname, file);
    else
        snprintf(path, size, "%s", file);
}

/* Copies the field at *line, up to '|' or the line's end, and moves *line past it. */
static void next_field(char **line, char *field, size_t size)
{
    size_t length = strcspn(*line, "|\r\n");

    snprintf(field, size, "%.*s", (int)length, *line);
    *line += length + ((*line)[length] == '|');
}

int find_printer(const char *name, printer_t *printer)
{
    char path[4096], line[1024];
    FILE *file;
    int found = 0;

    stub_path("printers.txt", path, sizeof path);
    if (name == NULL || (file = fopen(path, "r")) == NULL)
        return 0;
    while (!found && fgets(line, sizeof line, file) != NULL)
    {
        char *next = line;

        if (line[0] == '#')
            continue;
        next_field(&next, printer->name, sizeof printer->name);
        next_field(&next, printer->driver, sizeof printer->driver);
        next_field(&next, printer->port, sizeof printer->port);
        next_field(&next, printer->marker, sizeof printer->marker);
        next_field(&next, printer->type, sizeof printer->type);
        next_field(&next, printer->version, sizeof printer->version);
        found = printer->name[0] != '\0' && strcasecmp(printer->name, name) == 0;
    }
    fclose(file);
    return found;
}
