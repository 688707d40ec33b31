/* Stellvertreter fuer tunnel.dll (der Tunneldienst des WireGuard-Clients), nur ausserhalb von
 * Windows: gcc baut daraus eine ELF-Datei namens tunnel.dll, die neben dem Programm liegt.
 * WireGuardTunnelService(Tunnel-Datei) ist der Tunnel-Wirt des Dienstes WireGuardTunnel$<Name>: er
 * liest die Tunnel-Datei (.conf.dpapi ueber den crypt32.dll-Stellvertreter daneben), loest den
 * Endpunkt des Peers auf und laeuft, bis sein Dienst gestoppt wird (SIGTERM, SIGINT). Ein
 * Netzadapter entsteht hier nicht, WireGuards Noise-Handshake spricht er nicht: er schickt dem
 * Endpunkt per UDP eine Nachricht in der Groesse einer Handshake-Einleitung (148 Bytes, alle 5 s,
 * nach einer Antwort alle 120 s), jede Antwort des Endpunkts gilt als Handshake. Was er aufgebaut
 * hat, schreibt er nach <Zustand>/tunnel/<Name>.adapter (Endpunkt, letzter Handshake in
 * Unix-Sekunden, empfangene und gesendete Bytes); dort liest es der Adapter-Stellvertreter.
 * WireGuardGenerateKeypair bildet ein echtes X25519-Schluesselpaar mit OpenSSLs libcrypto. */
#define _GNU_SOURCE
#include <arpa/inet.h>
#include <dlfcn.h>
#include <netdb.h>
#include <poll.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/socket.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

typedef struct { uint32_t laenge; uint8_t *daten; } Blob;

static volatile sig_atomic_t gestoppt;

static void stoppen(int signal) { gestoppt = 1; }

/* UTF-16 (wie LPWStr aus .NET) nach UTF-8. */
static void utf8(const uint16_t *w, char *ziel, size_t platz)
{
    size_t n = 0;
    for (; *w && n + 4 < platz; w++) {
        uint32_t c = *w;
        if (c >= 0xD800 && c < 0xDC00 && w[1] >= 0xDC00 && w[1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (*++w - 0xDC00);
        if (c < 0x80) ziel[n++] = c;
        else if (c < 0x800) { ziel[n++] = 0xC0 | c >> 6; ziel[n++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { ziel[n++] = 0xE0 | c >> 12; ziel[n++] = 0x80 | (c >> 6 & 0x3F); ziel[n++] = 0x80 | (c & 0x3F); }
        else { ziel[n++] = 0xF0 | c >> 18; ziel[n++] = 0x80 | (c >> 12 & 0x3F); ziel[n++] = 0x80 | (c >> 6 & 0x3F); ziel[n++] = 0x80 | (c & 0x3F); }
    }
    ziel[n] = 0;
}

/* Die Tunnel-Datei als Text; .dpapi-Dateien entschluesselt crypt32.dll aus dem eigenen Ordner. */
static char *konf_lesen(const char *pfad)
{
    FILE *f = fopen(pfad, "rb");
    Blob ein = { 0, NULL }, aus = { 0, NULL };
    char *text;
    long n;
    if (!f) return NULL;
    fseek(f, 0, SEEK_END);
    n = ftell(f);
    rewind(f);
    ein.daten = malloc(n + 1);
    ein.laenge = fread(ein.daten, 1, n, f);
    fclose(f);
    if (strlen(pfad) > 6 && strcmp(pfad + strlen(pfad) - 6, ".dpapi") == 0) {
        Dl_info info;
        char dll[4096], *schnitt;
        void *crypt32;
        int (*entschluesseln)(const Blob *, uint16_t **, void *, void *, void *, uint32_t, Blob *);
        dladdr((void *)konf_lesen, &info);
        snprintf(dll, sizeof dll, "%s", info.dli_fname);
        schnitt = strrchr(dll, '/');
        snprintf(schnitt ? schnitt + 1 : dll, sizeof dll - (schnitt ? schnitt + 1 - dll : 0), "crypt32.dll");
        crypt32 = dlopen(dll, RTLD_NOW);
        entschluesseln = crypt32 ? dlsym(crypt32, "CryptUnprotectData") : NULL;
        if (!entschluesseln || !entschluesseln(&ein, NULL, NULL, NULL, NULL, 1, &aus)) { free(ein.daten); return NULL; }
        free(ein.daten);
        ein = aus;
    }
    text = realloc(ein.daten, ein.laenge + 1);
    text[ein.laenge] = 0;
    return text;
}

/* Host und Port aus "Endpoint = host:port" bzw. "[v6]:port" des Abschnitts [Peer]. */
static int endpunkt(char *text, char *host, size_t platz, char *port)
{
    char *zeile, *rest = NULL, *wert, *doppelpunkt;
    int peer = 0;
    for (zeile = strtok_r(text, "\r\n", &rest); zeile; zeile = strtok_r(NULL, "\r\n", &rest)) {
        while (*zeile == ' ' || *zeile == '\t') zeile++;
        if (*zeile == '[') peer = strncasecmp(zeile, "[Peer]", 6) == 0;
        if (!peer || strncasecmp(zeile, "Endpoint", 8) != 0 || !(wert = strchr(zeile, '='))) continue;
        wert += strspn(wert + 1, " \t") + 1;
        wert[strcspn(wert, " \t#")] = 0;
        if (!(doppelpunkt = strrchr(wert, ':'))) return 0;
        *doppelpunkt = 0;
        snprintf(port, 8, "%s", doppelpunkt + 1);
        if (*wert == '[') { wert++; wert[strcspn(wert, "]")] = 0; }
        snprintf(host, platz, "%s", wert);
        return 1;
    }
    return 0;
}

int WireGuardTunnelService(const uint16_t *konf_datei)
{
    char pfad[4096], *name, host[256], port[8], ip[INET6_ADDRSTRLEN], ep[INET6_ADDRSTRLEN + 10];
    char zustand[4096], datei[8200], neu[8300], *text, *punkt;
    const char *z = getenv("TALLAVIK_WINDOWS");
    struct addrinfo hinweis = { .ai_socktype = SOCK_DGRAM }, *adr;
    struct sigaction sa = { .sa_handler = stoppen };
    unsigned long long rx = 0, tx = 0;
    time_t handshake = 0, gesendet = 0;
    uint8_t paket[148] = { 1 }, antwort[2048];
    int s;
    utf8(konf_datei, pfad, sizeof pfad);
    if (!(text = konf_lesen(pfad))) return 0;
    name = strrchr(pfad, '/') ? strrchr(pfad, '/') + 1 : pfad;
    if ((punkt = strstr(name, ".conf"))) *punkt = 0;
    if (!endpunkt(text, host, sizeof host, port) || getaddrinfo(host, port, &hinweis, &adr) != 0) { free(text); return 0; }
    free(text);
    s = socket(adr->ai_family, SOCK_DGRAM, 0);
    if (s < 0 || connect(s, adr->ai_addr, adr->ai_addrlen) != 0) { freeaddrinfo(adr); return 0; }
    inet_ntop(adr->ai_family, adr->ai_family == AF_INET ? (void *)&((struct sockaddr_in *)adr->ai_addr)->sin_addr
                                                        : (void *)&((struct sockaddr_in6 *)adr->ai_addr)->sin6_addr, ip, sizeof ip);
    snprintf(ep, sizeof ep, adr->ai_family == AF_INET ? "%s:%s" : "[%s]:%s", ip, port);
    freeaddrinfo(adr);
    if (!z || !*z) z = "/var/lib/tallavik-windows";
    snprintf(zustand, sizeof zustand, "%s/tunnel", z);
    mkdir(z, 0755);
    mkdir(zustand, 0755);
    snprintf(datei, sizeof datei, "%s/%s.adapter", zustand, name);
    snprintf(neu, sizeof neu, "%s.%d", datei, (int)getpid());
    sigaction(SIGTERM, &sa, NULL);
    sigaction(SIGINT, &sa, NULL);
    while (!gestoppt) {
        struct pollfd p = { .fd = s, .events = POLLIN };
        time_t jetzt = time(NULL);
        FILE *f;
        ssize_t n;
        if (jetzt - gesendet >= (handshake ? 120 : 5)) {
            uint32_t kennung = (uint32_t)jetzt;
            memcpy(paket + 4, &kennung, 4);   /* Absenderkennung */
            if (send(s, paket, sizeof paket, 0) > 0) tx += sizeof paket;
            gesendet = jetzt;
        }
        if ((f = fopen(neu, "w"))) {
            fprintf(f, "endpunkt=%s\nhandshake=%lld\nrx=%llu\ntx=%llu\n", ep, (long long)handshake, rx, tx);
            fclose(f);
            rename(neu, datei);
        }
        if (poll(&p, 1, 1000) > 0 && (n = recv(s, antwort, sizeof antwort, 0)) > 0) {
            rx += n;
            handshake = time(NULL);
        }
    }
    close(s);
    unlink(datei);
    return 1;
}

/* Ein X25519-Schluesselpaar: privat 32 Zufallsbytes (von X25519 selbst beschnitten), oeffentlich
 * daraus abgeleitet. */
int WireGuardGenerateKeypair(uint8_t *oeffentlich, uint8_t *privat)
{
    void *l = dlopen("libcrypto.so.3", RTLD_NOW), *schl;
    int (*zufall)(uint8_t *, int) = l ? dlsym(l, "RAND_bytes") : NULL;
    void *(*aus_privat)(int, void *, const uint8_t *, size_t) = l ? dlsym(l, "EVP_PKEY_new_raw_private_key") : NULL;
    int (*oeffentlich_holen)(void *, uint8_t *, size_t *) = l ? dlsym(l, "EVP_PKEY_get_raw_public_key") : NULL;
    void (*frei)(void *) = l ? dlsym(l, "EVP_PKEY_free") : NULL;
    size_t n = 32;
    int ok;
    if (!zufall || !aus_privat || !oeffentlich_holen || !frei || zufall(privat, 32) != 1) return 0;
    privat[0] &= 248;
    privat[31] = (privat[31] & 127) | 64;
    if (!(schl = aus_privat(1034 /* EVP_PKEY_X25519 */, NULL, privat, 32))) return 0;
    ok = oeffentlich_holen(schl, oeffentlich, &n) == 1 && n == 32;
    frei(schl);
    return ok;
}
