/* Stand-in for the Windows IP helper library (iphlpapi.dll) on Linux: SendARP, the MAC address of
   an IPv4 address, from its local interface or the kernel's neighbour table (/proc/net/arp). Mono
   loads it for DllImport("iphlpapi.dll") as libiphlpapi.so from the program's folder. */
#include <arpa/inet.h>
#include <ifaddrs.h>
#include <net/if.h>
#include <stdio.h>
#include <string.h>
#include <sys/ioctl.h>
#include <sys/socket.h>
#include <unistd.h>

#define NO_ERROR 0
#define ERROR_BAD_NET_NAME 67
#define ERROR_INVALID_PARAMETER 87
#define ATF_COM 0x02 /* neighbour entry complete */

/* the hardware address of the local interface that holds ip */
static int from_interface(struct in_addr ip, unsigned char *mac)
{
    struct ifaddrs *all, *a;
    int found = 0;
    if (getifaddrs(&all) != 0)
        return 0;
    for (a = all; a != NULL && !found; a = a->ifa_next)
    {
        if (a->ifa_addr == NULL || a->ifa_addr->sa_family != AF_INET || ((struct sockaddr_in *)a->ifa_addr)->sin_addr.s_addr != ip.s_addr)
            continue;
        struct ifreq request;
        int s = socket(AF_INET, SOCK_DGRAM, 0);
        memset(&request, 0, sizeof request);
        strncpy(request.ifr_name, a->ifa_name, IFNAMSIZ - 1);
        if (s >= 0 && ioctl(s, SIOCGIFHWADDR, &request) == 0)
        {
            memcpy(mac, request.ifr_hwaddr.sa_data, 6);
            found = 1;
        }
        if (s >= 0)
            close(s);
    }
    freeifaddrs(all);
    return found;
}

/* the hardware address the kernel resolved for ip */
static int from_neighbours(const char *ip, unsigned char *mac)
{
    char line[256], address[64], hardware[64];
    unsigned int flags;
    int found = 0;
    FILE *table = fopen("/proc/net/arp", "r");
    if (table == NULL)
        return 0;
    while (!found && fgets(line, sizeof line, table) != NULL)
        if (sscanf(line, "%63s %*s %x %63s", address, &flags, hardware) == 3 && strcmp(address, ip) == 0 && (flags & ATF_COM))
            found = sscanf(hardware, "%hhx:%hhx:%hhx:%hhx:%hhx:%hhx", &mac[0], &mac[1], &mac[2], &mac[3], &mac[4], &mac[5]) == 6;
    fclose(table);
    return found;
}

/* destIp in network byte order; srcIp is not used; writes 6 bytes to mac and sets *macLength */
int SendARP(unsigned int destIp, unsigned int srcIp, unsigned char *mac, int *macLength)
{
    struct in_addr ip = { destIp };
    struct sockaddr_in discard = { .sin_family = AF_INET, .sin_port = htons(9), .sin_addr = ip };
    char text[INET_ADDRSTRLEN];
    int s, tries;
    if (mac == NULL || macLength == NULL || *macLength < 6)
        return ERROR_INVALID_PARAMETER;
    inet_ntop(AF_INET, &ip, text, sizeof text);
    if (!from_interface(ip, mac))
    {
        /* a datagram to the discard port makes the kernel ask for the address */
        s = socket(AF_INET, SOCK_DGRAM, 0);
        if (s >= 0)
        {
            sendto(s, "", 0, 0, (struct sockaddr *)&discard, sizeof discard);
            close(s);
        }
        for (tries = 0; !from_neighbours(text, mac); tries++)
        {
            if (tries == 20)
                return ERROR_BAD_NET_NAME;
            usleep(50000);
        }
    }
    *macLength = 6;
    return NO_ERROR;
}
