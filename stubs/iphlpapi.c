/* Stellvertreter fuer iphlpapi.dll (Windows IP-Hilfsfunktionen), nur ausserhalb von Windows:
 * gcc baut daraus eine ELF-Datei namens iphlpapi.dll, die neben dem Programm liegt.
 * Gerufen werden GetBestInterface (LeuchtturmPruefer) und SendARP (NetzSystem).
 * Adressen kommen wie unter Windows als IPv4 in Netzwerk-Bytefolge. */
#include <stdio.h>
#include <string.h>
#include <stdint.h>
#include <ifaddrs.h>
#include <net/if.h>
#include <netinet/in.h>
#include <arpa/inet.h>

#define NO_ERROR 0
#define ERROR_BAD_NET_NAME 67
#define ERROR_INVALID_PARAMETER 87
#define ERROR_NETWORK_UNREACHABLE 1231

/* Die Schnittstelle, ueber die ziel erreicht wird: eine eigene Adresse (127/8 ueber lo) gehoert
 * ihrer Schnittstelle, sonst gilt die Route mit dem laengsten Praefix, bei Gleichstand die mit
 * der kleinsten Metrik (/proc/net/route). */
uint32_t GetBestInterface(uint32_t ziel, uint32_t *index)
{
    struct ifaddrs *liste, *a;
    char beste[IF_NAMESIZE + 1] = "";
    if ((ntohl(ziel) >> 24) == 127) strcpy(beste, "lo");
    else if (getifaddrs(&liste) == 0) {
        for (a = liste; a; a = a->ifa_next)
            if (a->ifa_addr && a->ifa_addr->sa_family == AF_INET
                && ((struct sockaddr_in *)a->ifa_addr)->sin_addr.s_addr == ziel) {
                snprintf(beste, sizeof beste, "%s", a->ifa_name);
                break;
            }
        freeifaddrs(liste);
    }
    if (!beste[0]) {
        FILE *f = fopen("/proc/net/route", "r");
        char zeile[256], name[IF_NAMESIZE + 1];
        unsigned ziel_netz, gw, flags, refs, nutzung, metrik, maske;
        int bester_praefix = -1;
        unsigned beste_metrik = 0;
        if (!f) return ERROR_NETWORK_UNREACHABLE;
        while (fgets(zeile, sizeof zeile, f))
            if (sscanf(zeile, "%16s %x %x %x %u %u %u %x", name, &ziel_netz, &gw, &flags,
                       &refs, &nutzung, &metrik, &maske) == 8
                && (flags & 1) && (ziel & maske) == ziel_netz
                && (__builtin_popcount(maske) > bester_praefix
                    || (__builtin_popcount(maske) == bester_praefix && metrik < beste_metrik))) {
                bester_praefix = __builtin_popcount(maske);
                beste_metrik = metrik;
                snprintf(beste, sizeof beste, "%s", name);
            }
        fclose(f);
    }
    if (!beste[0] || !(*index = if_nametoindex(beste))) return ERROR_NETWORK_UNREACHABLE;
    return NO_ERROR;
}

/* Hardwareadresse zu ziel aus dem ARP-Zwischenspeicher (/proc/net/arp); nur vollstaendige
 * Eintraege (ATF_COM) zaehlen. quelle wird wie unter Windows nicht gebraucht. */
uint32_t SendARP(uint32_t ziel, uint32_t quelle, unsigned char *mac, uint32_t *laenge)
{
    FILE *f = fopen("/proc/net/arp", "r");
    char zeile[256], ip[64], hw[64];
    unsigned typ, flags, b[6];
    struct in_addr adresse = { .s_addr = ziel };
    int i;
    (void)quelle;
    if (!mac || !laenge || *laenge < 6) { if (f) fclose(f); return ERROR_INVALID_PARAMETER; }
    if (!f) return ERROR_BAD_NET_NAME;
    while (fgets(zeile, sizeof zeile, f))
        if (sscanf(zeile, "%63s %x %x %63s", ip, &typ, &flags, hw) == 4
            && strcmp(ip, inet_ntoa(adresse)) == 0 && (flags & 2)
            && sscanf(hw, "%x:%x:%x:%x:%x:%x", &b[0], &b[1], &b[2], &b[3], &b[4], &b[5]) == 6) {
            for (i = 0; i < 6; i++) mac[i] = (unsigned char)b[i];
            *laenge = 6;
            fclose(f);
            return NO_ERROR;
        }
    fclose(f);
    return ERROR_BAD_NET_NAME;
}
