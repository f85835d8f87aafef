/*
 * Stand-in for the Windows iphlpapi GetAdaptersInfo that the licence runtime imports, for running
 * it under Mono on Linux. It fills one IP_ADAPTER_INFO, laid out as the runtime's struct of that
 * name is marshaled, for the first interface under /sys/class/net with a 6-byte hardware address.
 */
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_SUCCESS 0
#define ERROR_BUFFER_OVERFLOW 111
#define ERROR_NO_DATA 232

typedef struct ip_addr_string {
    struct ip_addr_string *next;
    char address[16];
    char mask[16];
    int32_t context;
} ip_addr_string;

typedef struct ip_adapter_info {
    struct ip_adapter_info *next;
    int32_t combo_index;
    char adapter_name[260];
    char description[132];
    uint32_t address_length;
    uint8_t address[8];
    int32_t index;
    uint32_t type;
    uint32_t dhcp_enabled;
    void *current_ip_address;
    ip_addr_string ip_address_list;
    ip_addr_string gateway_list;
    ip_addr_string dhcp_server;
    int32_t have_wins;
    ip_addr_string primary_wins_server;
    ip_addr_string secondary_wins_server;
    int32_t lease_obtained;
    int32_t lease_expires;
} ip_adapter_info;

static int read_line(const char *name, const char *file, char *out, size_t size)
{
    char path[512];
    FILE *f;
    snprintf(path, sizeof path, "/sys/class/net/%s/%s", name, file);
    f = fopen(path, "r");
    if (!f)
        return 0;
    if (!fgets(out, (int)size, f)) {
        fclose(f);
        return 0;
    }
    fclose(f);
    return 1;
}

/* The interface's hardware address, when it has six bytes that are not all zero. */
static int hardware_address(const char *name, uint8_t mac[6])
{
    char line[64];
    unsigned b[6];
    int i, any = 0;
    if (!read_line(name, "address", line, sizeof line))
        return 0;
    if (sscanf(line, "%2x:%2x:%2x:%2x:%2x:%2x", &b[0], &b[1], &b[2], &b[3], &b[4], &b[5]) != 6)
        return 0;
    for (i = 0; i < 6; i++) {
        mac[i] = (uint8_t)b[i];
        any |= b[i];
    }
    return any != 0;
}

int32_t GetAdaptersInfo(ip_adapter_info *info, int64_t *size)
{
    struct dirent **names;
    int count, i, found = -1;
    uint8_t mac[6];
    char line[32];

    count = scandir("/sys/class/net", &names, NULL, alphasort);
    for (i = 0; i < count; i++) {
        if (found < 0 && names[i]->d_name[0] != '.' && strcmp(names[i]->d_name, "lo") != 0
            && hardware_address(names[i]->d_name, mac))
            found = i;
    }
    if (found < 0) {
        for (i = 0; i < count; i++)
            free(names[i]);
        free(names);
        return ERROR_NO_DATA;
    }
    if (info == NULL || *size < (int64_t)sizeof(ip_adapter_info)) {
        for (i = 0; i < count; i++)
            free(names[i]);
        free(names);
        *size = sizeof(ip_adapter_info);
        return ERROR_BUFFER_OVERFLOW;
    }
    memset(info, 0, sizeof *info);
    strncpy(info->adapter_name, names[found]->d_name, sizeof info->adapter_name - 1);
    info->address_length = 6;
    memcpy(info->address, mac, 6);
    if (read_line(names[found]->d_name, "ifindex", line, sizeof line))
        info->index = info->combo_index = atoi(line);
    for (i = 0; i < count; i++)
        free(names[i]);
    free(names);
    return ERROR_SUCCESS;
}
