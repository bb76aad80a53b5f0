/*
 * Stand-in for Windows iphlpapi.dll on Linux (loaded by Mono through the dllmap in src/App.config).
 * Exports GetExtendedTcpTable as ProcessSocketMapper P/Invokes it: AF_INET, TCP_TABLE_OWNER_PID_ALL.
 * Rows come from /proc/net/tcp (the caller's network namespace); the owning PID of each socket is
 * found by matching its inode against the socket links in /proc/<pid>/fd.
 */
#include <ctype.h>
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <arpa/inet.h>

#define NO_ERROR 0u
#define ERROR_NOT_SUPPORTED 50u
#define ERROR_INVALID_PARAMETER 87u
#define ERROR_INSUFFICIENT_BUFFER 122u
#define WIN_AF_INET 2u
#define TCP_TABLE_OWNER_PID_ALL 5

typedef struct {
    uint32_t dwState, dwLocalAddr, dwLocalPort, dwRemoteAddr, dwRemotePort, dwOwningPid;
} MIB_TCPROW_OWNER_PID;

typedef struct { unsigned long inode; uint32_t pid; } owner_t;

/* Linux TCP states (include/net/tcp_states.h) to MIB_TCP_STATE. */
static uint32_t mib_state(unsigned st)
{
    static const uint32_t map[] = {
        0, 5 /*ESTABLISHED*/, 3 /*SYN_SENT*/, 4 /*SYN_RCVD*/, 6 /*FIN_WAIT1*/, 7 /*FIN_WAIT2*/,
        11 /*TIME_WAIT*/, 1 /*CLOSED*/, 8 /*CLOSE_WAIT*/, 10 /*LAST_ACK*/, 2 /*LISTEN*/, 9 /*CLOSING*/
    };
    return st < sizeof map / sizeof map[0] ? map[st] : 1;
}

static int cmp_owner(const void *a, const void *b)
{
    unsigned long x = ((const owner_t *)a)->inode, y = ((const owner_t *)b)->inode;
    return x < y ? -1 : x > y;
}

/* Every socket inode held open by a process in /proc, with its PID. */
static owner_t *read_owners(size_t *count)
{
    size_t n = 0, cap = 256;
    owner_t *list = malloc(cap * sizeof *list);
    DIR *proc = opendir("/proc");
    struct dirent *pe;
    while (list && proc && (pe = readdir(proc))) {
        if (!isdigit((unsigned char)pe->d_name[0])) continue;
        char path[600], link[64];
        snprintf(path, sizeof path, "/proc/%s/fd", pe->d_name);
        DIR *fds = opendir(path);
        struct dirent *fe;
        while (fds && (fe = readdir(fds))) {
            snprintf(path, sizeof path, "/proc/%s/fd/%s", pe->d_name, fe->d_name);
            ssize_t len = readlink(path, link, sizeof link - 1);
            unsigned long inode;
            if (len <= 0) continue;
            link[len] = '\0';
            if (sscanf(link, "socket:[%lu]", &inode) != 1) continue;
            if (n == cap) {
                owner_t *grown = realloc(list, (cap *= 2) * sizeof *list);
                if (!grown) break;
                list = grown;
            }
            list[n].inode = inode;
            list[n++].pid = (uint32_t)strtoul(pe->d_name, NULL, 10);
        }
        if (fds) closedir(fds);
    }
    if (proc) closedir(proc);
    if (list) qsort(list, n, sizeof *list, cmp_owner);
    *count = n;
    return list;
}

static int cmp_row(const void *a, const void *b)
{
    const MIB_TCPROW_OWNER_PID *x = a, *y = b;
    uint32_t kx[4] = { ntohl(x->dwLocalAddr), ntohs((uint16_t)x->dwLocalPort), ntohl(x->dwRemoteAddr), ntohs((uint16_t)x->dwRemotePort) };
    uint32_t ky[4] = { ntohl(y->dwLocalAddr), ntohs((uint16_t)y->dwLocalPort), ntohl(y->dwRemoteAddr), ntohs((uint16_t)y->dwRemotePort) };
    for (int i = 0; i < 4; i++)
        if (kx[i] != ky[i]) return kx[i] < ky[i] ? -1 : 1;
    return 0;
}

uint32_t GetExtendedTcpTable(void *pTcpTable, uint32_t *pdwSize, int bOrder, uint32_t ulAf, int TableClass, uint32_t Reserved)
{
    (void)Reserved;
    if (!pdwSize || (ulAf != WIN_AF_INET && ulAf != 23u)) return ERROR_INVALID_PARAMETER;
    if (ulAf != WIN_AF_INET || TableClass != TCP_TABLE_OWNER_PID_ALL) return ERROR_NOT_SUPPORTED;

    FILE *f = fopen("/proc/net/tcp", "r");
    if (!f) return ERROR_NOT_SUPPORTED;
    size_t n = 0, cap = 64, owners_n = 0;
    MIB_TCPROW_OWNER_PID *rows = malloc(cap * sizeof *rows);
    unsigned long *inodes = malloc(cap * sizeof *inodes);
    char line[512];
    if (!fgets(line, sizeof line, f)) line[0] = '\0'; /* header */
    while (rows && inodes && fgets(line, sizeof line, f)) {
        unsigned laddr, lport, raddr, rport, st;
        unsigned long inode;
        if (sscanf(line, " %*d: %8X:%4X %8X:%4X %2X %*s %*s %*s %*u %*u %lu",
                   &laddr, &lport, &raddr, &rport, &st, &inode) != 6) continue;
        if (n == cap) {
            MIB_TCPROW_OWNER_PID *grown = realloc(rows, cap * 2 * sizeof *rows);
            unsigned long *grown_inodes = grown ? realloc(inodes, cap * 2 * sizeof *inodes) : NULL;
            if (grown) rows = grown;
            if (!grown_inodes) break;
            inodes = grown_inodes;
            cap *= 2;
        }
        /* The kernel prints the address words as stored (network order), the ports as numbers. */
        rows[n].dwState = mib_state(st);
        rows[n].dwLocalAddr = laddr;
        rows[n].dwLocalPort = htons((uint16_t)lport);
        rows[n].dwRemoteAddr = raddr;
        rows[n].dwRemotePort = htons((uint16_t)rport);
        rows[n].dwOwningPid = 0;
        inodes[n++] = inode;
    }
    fclose(f);
    if (!rows || !inodes) {
        free(rows);
        free(inodes);
        return ERROR_NOT_SUPPORTED;
    }

    uint32_t needed = (uint32_t)(sizeof(uint32_t) + n * sizeof *rows);
    if (!pTcpTable || *pdwSize < needed) {
        *pdwSize = needed;
        free(rows);
        free(inodes);
        return ERROR_INSUFFICIENT_BUFFER;
    }

    owner_t *owners = read_owners(&owners_n);
    for (size_t i = 0; i < n; i++) {
        owner_t key = { inodes[i], 0 }, *hit = NULL;
        /* Sockets with no inode (TIME_WAIT) belong to no process: Windows reports PID 0. */
        if (key.inode && owners) hit = bsearch(&key, owners, owners_n, sizeof *owners, cmp_owner);
        rows[i].dwOwningPid = hit ? hit->pid : 0;
    }
    free(owners);
    free(inodes);
    if (bOrder) qsort(rows, n, sizeof *rows, cmp_row);

    uint32_t count = (uint32_t)n;
    memcpy(pTcpTable, &count, sizeof count);
    memcpy((char *)pTcpTable + sizeof count, rows, n * sizeof *rows);
    *pdwSize = needed;
    free(rows);
    return NO_ERROR;
}
