/* Stand-in for SendARP of Windows' iphlpapi.dll, for Mono on Linux: makes the kernel resolve the address, then reads its entry from /proc/net/arp. */
#include <arpa/inet.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

/* dest: the address's bytes in network order. 0 and 6 bytes in mac when the entry is complete, non-zero otherwise. */
uint32_t SendARP(uint32_t dest, uint32_t src, uint8_t *mac, uint32_t *length)
{
    struct sockaddr_in to = { .sin_family = AF_INET, .sin_port = htons(9), .sin_addr.s_addr = dest };
    char ip[INET_ADDRSTRLEN], line[256], address[64], hardware[64];
    unsigned flags, b[6];
    int s = socket(AF_INET, SOCK_DGRAM, 0);
    (void)src;
    if (s >= 0) {
        sendto(s, "", 0, 0, (struct sockaddr *)&to, sizeof to);
        close(s);
    }
    inet_ntop(AF_INET, &to.sin_addr, ip, sizeof ip);
    for (int attempt = 0; attempt < 20; attempt++) {
        FILE *arp = fopen("/proc/net/arp", "r");
        while (arp && fgets(line, sizeof line, arp)) {
            if (sscanf(line, "%63s %*s %x %63s", address, &flags, hardware) == 3 && strcmp(address, ip) == 0 && (flags & 2) &&
                sscanf(hardware, "%x:%x:%x:%x:%x:%x", &b[0], &b[1], &b[2], &b[3], &b[4], &b[5]) == 6) {
                fclose(arp);
                for (int i = 0; i < 6; i++) mac[i] = (uint8_t)b[i];
                *length = 6;
                return 0;
            }
        }
        if (arp) fclose(arp);
        usleep(50000);
    }
    return 1;
}
