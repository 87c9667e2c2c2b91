/*
 * Stand-in for the native IPAddressLookup.dll that CEibnetIpConnection.GetDefaultLocalIpAddress
 * calls; not the original library. Load() starts a walk over the machine's IPv4 interface
 * addresses (getifaddrs), FindNext() hands out the next address and its interface name as BSTRs.
 * Both return 0 (S_OK). Each thread walks on its own.
 *
 * Build: gcc -shared -fPIC -o libIPAddressLookup.so IPAddressLookup.c
 */
#include <arpa/inet.h>
#include <ifaddrs.h>
#include <netinet/in.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

static __thread struct ifaddrs *first;
static __thread struct ifaddrs *next;

/* A BSTR: the length in bytes in the 4 bytes before the UTF-16 characters, which end in a 0. */
static uint16_t *to_bstr(const char *text)
{
    uint32_t count = (uint32_t)strlen(text);
    char *block = malloc(4 + 2 * count + 2);
    uint16_t *chars = (uint16_t *)(block + 4);
    uint32_t i;

    *(uint32_t *)block = 2 * count;
    for (i = 0; i < count; i++)
        chars[i] = (unsigned char)text[i];
    chars[count] = 0;
    return chars;
}

int Load(void)
{
    if (first != NULL)
        freeifaddrs(first);
    if (getifaddrs(&first) != 0)
        first = NULL;
    next = first;
    return 0;
}

int FindNext(uint16_t **address, uint16_t **name, int32_t *found)
{
    char text[INET_ADDRSTRLEN];

    while (next != NULL && (next->ifa_addr == NULL || next->ifa_addr->sa_family != AF_INET))
        next = next->ifa_next;
    if (next == NULL) {
        *address = NULL;
        *name = NULL;
        *found = 0;
        return 0;
    }
    inet_ntop(AF_INET, &((struct sockaddr_in *)next->ifa_addr)->sin_addr, text, sizeof text);
    *address = to_bstr(text);
    *name = to_bstr(next->ifa_name);
    *found = 1;
    next = next->ifa_next;
    return 0;
}
