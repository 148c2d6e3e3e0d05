/*
 * Stand-in for the Windows IP helper routing API (Iphlpapi.dll) and for Winsock's
 * routing-interface query, for running the agent off Windows.
 *
 * CreateIpForwardEntry / DeleteIpForwardEntry keep the forwarding table in a text file:
 * ROUTE_TABLE_FILE, else routes.txt under the temp folder; one route a line,
 * "dest mask nexthop ifindex metric", addresses dotted.
 *
 * ioctl: loaded with LD_PRELOAD, it answers the routing-interface query (SIO_ROUTING_INTERFACE_QUERY)
 * with the local address the kernel would use towards the IPv4 destination in the buffer, and
 * hands every other request to the real ioctl.
 */
#define _GNU_SOURCE
#include <arpa/inet.h>
#include <dlfcn.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/file.h>
#include <sys/socket.h>
#include <unistd.h>

#define NO_ERROR 0
#define ERROR_NOT_FOUND 1168
#define ERROR_OBJECT_ALREADY_EXISTS 5010
#define SIO_ROUTING_INTERFACE_QUERY 0xC8000014u

/* Layout of RouteManager.MIB_IPFORWARDROW; addresses in network byte order. */
typedef struct {
    uint32_t dwForwardDest;
    uint32_t dwForwardMask;
    int32_t dwForwardPolicy;
    uint32_t dwForwardNextHop;
    int32_t dwForwardIfIndex;
    int32_t dwForwardType;
    int32_t dwForwardProto;
    int32_t dwForwardAge;
    int32_t dwForwardNextHopAS;
    int32_t dwForwardMetric1;
    int32_t dwForwardMetric2;
    int32_t dwForwardMetric3;
    int32_t dwForwardMetric4;
    int32_t dwForwardMetric5;
} MIB_IPFORWARDROW;

static void table_path(char *path, size_t size)
{
    const char *file = getenv("ROUTE_TABLE_FILE");
    const char *tmp = getenv("TMPDIR");
    if (file && *file)
        snprintf(path, size, "%s", file);
    else
        snprintf(path, size, "%s/routes.txt", (tmp && *tmp) ? tmp : "/tmp");
}

static void format_route(const MIB_IPFORWARDROW *row, char *line, size_t size)
{
    char dest[INET_ADDRSTRLEN], mask[INET_ADDRSTRLEN], hop[INET_ADDRSTRLEN];
    inet_ntop(AF_INET, &row->dwForwardDest, dest, sizeof dest);
    inet_ntop(AF_INET, &row->dwForwardMask, mask, sizeof mask);
    inet_ntop(AF_INET, &row->dwForwardNextHop, hop, sizeof hop);
    snprintf(line, size, "%s %s %s %d", dest, mask, hop, row->dwForwardIfIndex);
}

/* Adds (add != 0) or deletes the row, matched by destination, mask, next hop and interface. */
static int update_table(const MIB_IPFORWARDROW *row, int add)
{
    char path[4096], key[128], line[256], *rest = NULL;
    size_t restlen = 0;
    int found = 0, result;
    FILE *out, *table;

    table_path(path, sizeof path);
    format_route(row, key, sizeof key);
    table = fopen(path, "a+");
    if (!table)
        return 5; /* ERROR_ACCESS_DENIED */
    flock(fileno(table), LOCK_EX);
    rewind(table);
    out = open_memstream(&rest, &restlen);
    while (fgets(line, sizeof line, table)) {
        size_t keylen = strlen(key);
        if (strncmp(line, key, keylen) == 0 && line[keylen] == ' ') {
            found = 1;
            if (!add)
                continue;
        }
        fputs(line, out);
    }
    if (add && !found)
        fprintf(out, "%s %d\n", key, row->dwForwardMetric1);
    fclose(out);
    result = add ? (found ? ERROR_OBJECT_ALREADY_EXISTS : NO_ERROR) : (found ? NO_ERROR : ERROR_NOT_FOUND);
    if (result == NO_ERROR) {
        if (ftruncate(fileno(table), 0) == 0)
            pwrite(fileno(table), rest, restlen, 0);
    }
    free(rest);
    flock(fileno(table), LOCK_UN);
    fclose(table);
    return result;
}

int CreateIpForwardEntry(MIB_IPFORWARDROW *row)
{
    return update_table(row, 1);
}

int DeleteIpForwardEntry(MIB_IPFORWARDROW *row)
{
    return update_table(row, 0);
}

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list args;
    void *argp;

    va_start(args, request);
    argp = va_arg(args, void *);
    va_end(args);

    if ((uint32_t)request == SIO_ROUTING_INTERFACE_QUERY && argp
        && ((struct sockaddr_in *)argp)->sin_family == AF_INET) {
        struct sockaddr_in *addr = argp, local;
        socklen_t len = sizeof local;
        /* Connecting a UDP socket only picks the route; nothing is sent. */
        int probe = socket(AF_INET, SOCK_DGRAM, 0);
        struct sockaddr_in dest = *addr;
        int ok;
        dest.sin_port = htons(9);
        ok = probe >= 0 && connect(probe, (struct sockaddr *)&dest, sizeof dest) == 0
            && getsockname(probe, (struct sockaddr *)&local, &len) == 0;
        if (probe >= 0)
            close(probe);
        if (!ok)
            return -1;
        local.sin_port = 0;
        *addr = local;
        return 0;
    }

    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    return real_ioctl(fd, request, argp);
}
