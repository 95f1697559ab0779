/* Shared by the stand-ins in this folder: where the COM ports live.
   The folder is the setting SERIALNET_PORTS, else "serialnet" under the
   system's temp folder; its entry COMn is COM port n. */
#ifndef SERIALNET_PORTS_H
#define SERIALNET_PORTS_H
#include <stdio.h>
#include <stdlib.h>

static const char *ports_dir(char *buf, size_t n)
{
    const char *d = getenv("SERIALNET_PORTS");
    const char *t = getenv("TMPDIR");
    if (d && *d)
        snprintf(buf, n, "%s", d);
    else
        snprintf(buf, n, "%s/serialnet", (t && *t) ? t : "/tmp");
    return buf;
}

static void port_path(char *buf, size_t n, int com)
{
    char d[4096];
    snprintf(buf, n, "%s/COM%d", ports_dir(d, sizeof d), com);
}
#endif
