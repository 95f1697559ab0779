/* Stand-in for Windows' advapi32 registry calls (libadvapi32.so), as far as
   SerialNET's Port.List reads them: the key
   HKEY_LOCAL_MACHINE\Hardware\DeviceMap\SerialComm is the ports folder
   (ports.h), with a value "COMn" for each of its entries COMn. */
#include <ctype.h>
#include <dirent.h>
#include <stdint.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include "ports.h"

#define HKEY_LOCAL_MACHINE 0x80000002u
#define PORTS_KEY 1u
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_MORE_DATA 234
#define ERROR_NO_MORE_ITEMS 259

static int is_port(const char *name)
{
    size_t i = 3;
    if (strncmp(name, "COM", 3) != 0 || !name[3])
        return 0;
    while (isdigit((unsigned char)name[i]))
        i++;
    return name[i] == 0;
}

static int by_name(const void *a, const void *b)
{
    return strcmp(*(char *const *)a, *(char *const *)b);
}

/* The index-th port entry of the folder, in name order; 0 when none. */
static int port_entry(int index, char *out, size_t n)
{
    char dir[4096], *names[1024];
    int count = 0, found = 0, i;
    struct dirent *e;
    DIR *d = opendir(ports_dir(dir, sizeof dir));
    if (!d)
        return 0;
    while ((e = readdir(d)) && count < 1024)
        if (is_port(e->d_name))
            names[count++] = strdup(e->d_name);
    closedir(d);
    qsort(names, count, sizeof *names, by_name);
    if (index >= 0 && index < count) {
        snprintf(out, n, "%s", names[index]);
        found = 1;
    }
    for (i = 0; i < count; i++)
        free(names[i]);
    return found;
}

int RegOpenKeyEx(uint32_t key, const char *sub, int options, int access, uint32_t *result)
{
    char dir[4096];
    DIR *d;
    if (key != HKEY_LOCAL_MACHINE || strcasecmp(sub, "Hardware\\DeviceMap\\SerialComm") != 0)
        return ERROR_FILE_NOT_FOUND;
    d = opendir(ports_dir(dir, sizeof dir));
    if (!d)
        return ERROR_FILE_NOT_FOUND;
    closedir(d);
    *result = PORTS_KEY;
    return 0;
}

int RegEnumValue(uint32_t key, int index, char *name, int *len, int reserved, int type, void *data, int datalen)
{
    char entry[256];
    size_t n;
    if (key != PORTS_KEY)
        return ERROR_INVALID_HANDLE;
    if (!port_entry(index, entry, sizeof entry))
        return ERROR_NO_MORE_ITEMS;
    n = strlen(entry);
    if ((int)n >= *len)
        return ERROR_MORE_DATA;
    memcpy(name, entry, n + 1);
    *len = (int)n;
    return 0;
}

/* REG_SZ "COMn" as UTF-16LE; the size alone when there is no buffer. */
int RegQueryValueEx(uint32_t key, const char *name, int reserved, int *type, uint8_t *data, int *len)
{
    char path[4200];
    struct stat st;
    int size = (int)(2 * strlen(name) + 2), i;
    if (key != PORTS_KEY || !is_port(name))
        return ERROR_FILE_NOT_FOUND;
    port_path(path, sizeof path, atoi(name + 3));
    if (lstat(path, &st) != 0)
        return ERROR_FILE_NOT_FOUND;
    *type = 1; /* REG_SZ */
    if (data && *len < size)
        return ERROR_MORE_DATA;
    if (data)
        for (i = 0; i < size; i += 2) {
            data[i] = name[i / 2];
            data[i + 1] = 0;
        }
    *len = size;
    return 0;
}

int RegCloseKey(uint32_t key)
{
    return 0;
}
