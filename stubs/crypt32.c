/* Stellvertreter fuer crypt32.dll (DPAPI: CryptProtectData, CryptUnprotectData), nur ausserhalb von
 * Windows: gcc baut daraus eine ELF-Datei namens crypt32.dll, die neben dem Programm liegt.
 * Verschluesselt wird echt, mit AES-256-GCM aus OpenSSLs libcrypto (zur Laufzeit geladen). Der
 * Schluessel ist SHA-256 ueber /etc/machine-id und ein Zufallsgeheimnis in <Zustand>/dpapi/geheimnis
 * (Zustand: /var/lib/tallavik-windows oder TALLAVIK_WINDOWS), also an diesen Rechner gebunden.
 * Die Beschreibung (UTF-16) steht wie unter Windows bei den Daten und ist mitgeschuetzt. Aufbau:
 * "TDPA", Laenge der Beschreibung in Bytes (4, little-endian), Beschreibung, Nonce (12),
 * Geheimtext, Tag (16). Die Ergebnisse gibt LocalFree (kernel32.dll) frei. Fehler stehen in errno,
 * das .NET als GetLastWin32Error liest. */
#include <dlfcn.h>
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

typedef struct { uint32_t laenge; uint8_t *daten; } Blob;

static void *(*ctx_neu)(void);
static void (*ctx_frei)(void *);
static const void *(*aes_gcm)(void);
static int (*init)(void *, const void *, void *, const uint8_t *, const uint8_t *, int);
static int (*weiter)(void *, uint8_t *, int *, const uint8_t *, int);
static int (*ende)(void *, uint8_t *, int *);
static int (*steuern)(void *, int, int, void *);
static int (*zufall)(uint8_t *, int);
static uint8_t *(*sha256)(const uint8_t *, size_t, uint8_t *);

static int laden(void)
{
    void *l = dlopen("libcrypto.so.3", RTLD_NOW);
    if (!l) return 0;
    ctx_neu = dlsym(l, "EVP_CIPHER_CTX_new");
    ctx_frei = dlsym(l, "EVP_CIPHER_CTX_free");
    aes_gcm = dlsym(l, "EVP_aes_256_gcm");
    init = dlsym(l, "EVP_CipherInit_ex");
    weiter = dlsym(l, "EVP_CipherUpdate");
    ende = dlsym(l, "EVP_CipherFinal_ex");
    steuern = dlsym(l, "EVP_CIPHER_CTX_ctrl");
    zufall = dlsym(l, "RAND_bytes");
    sha256 = dlsym(l, "SHA256");
    return ctx_neu && ctx_frei && aes_gcm && init && weiter && ende && steuern && zufall && sha256;
}

static int lesen(const char *pfad, uint8_t *ziel, size_t n)
{
    FILE *f = fopen(pfad, "rb");
    size_t gelesen = f ? fread(ziel, 1, n, f) : 0;
    if (f) fclose(f);
    return gelesen;
}

/* Das Geheimnis legt der erste Aufruf an; link() macht das Anlegen unteilbar, auch wenn zwei
 * Prozesse zugleich beginnen. */
static int schluessel(uint8_t schl[32])
{
    const char *z = getenv("TALLAVIK_WINDOWS");
    char pfad[4096], neu[4200];
    uint8_t stoff[64 + 32];
    size_t n;
    int fd;
    if (!z || !*z) z = "/var/lib/tallavik-windows";
    n = lesen("/etc/machine-id", stoff, 64);
    mkdir(z, 0755);
    snprintf(pfad, sizeof pfad, "%s/dpapi", z);
    mkdir(pfad, 0700);
    snprintf(pfad, sizeof pfad, "%s/dpapi/geheimnis", z);
    if (lesen(pfad, stoff + n, 32) != 32) {
        uint8_t geheim[32];
        snprintf(neu, sizeof neu, "%s.%d", pfad, (int)getpid());
        if (zufall(geheim, 32) != 1 || (fd = open(neu, O_WRONLY | O_CREAT | O_TRUNC, 0600)) < 0) return 0;
        if (write(fd, geheim, 32) == 32) link(neu, pfad);
        close(fd);
        unlink(neu);
        if (lesen(pfad, stoff + n, 32) != 32) return 0;
    }
    sha256(stoff, n + 32, schl);
    return 1;
}

int CryptProtectData(const Blob *ein, const uint16_t *beschreibung, void *entropie, void *reserviert,
                     void *hinweis, uint32_t flags, Blob *aus)
{
    uint8_t schl[32], *p, *nonce;
    uint32_t bl = 0;
    int n, ok;
    void *c;
    while (beschreibung && beschreibung[bl]) bl++;
    bl *= 2;
    if (!laden() || !schluessel(schl)) { errno = ENOKEY; return 0; }
    p = malloc(8 + bl + 12 + ein->laenge + 16);
    memcpy(p, "TDPA", 4);
    memcpy(p + 4, &bl, 4);
    if (bl) memcpy(p + 8, beschreibung, bl);
    nonce = p + 8 + bl;
    c = ctx_neu();
    ok = zufall(nonce, 12) == 1 && init(c, aes_gcm(), NULL, schl, nonce, 1)
        && weiter(c, NULL, &n, p, 8 + bl)
        && weiter(c, nonce + 12, &n, ein->daten, ein->laenge)
        && ende(c, nonce + 12 + n, &n)
        && steuern(c, 0x10 /* GCM_GET_TAG */, 16, nonce + 12 + ein->laenge);
    ctx_frei(c);
    if (!ok) { free(p); errno = EIO; return 0; }
    aus->laenge = 8 + bl + 12 + ein->laenge + 16;
    aus->daten = p;
    return 1;
}

int CryptUnprotectData(const Blob *ein, uint16_t **beschreibung, void *entropie, void *reserviert,
                       void *hinweis, uint32_t flags, Blob *aus)
{
    const uint8_t *p = ein->daten, *nonce, *geheim;
    uint8_t schl[32], *klar;
    uint32_t bl, m;
    int n, ok;
    void *c;
    if (ein->laenge < 36 || memcmp(p, "TDPA", 4) != 0) { errno = EBADMSG; return 0; }
    memcpy(&bl, p + 4, 4);
    if (bl > ein->laenge - 36 || bl % 2) { errno = EBADMSG; return 0; }
    if (!laden() || !schluessel(schl)) { errno = ENOKEY; return 0; }
    m = ein->laenge - 36 - bl;
    nonce = p + 8 + bl;
    geheim = nonce + 12;
    klar = malloc(m + 1);
    c = ctx_neu();
    ok = init(c, aes_gcm(), NULL, schl, nonce, 0)
        && weiter(c, NULL, &n, p, 8 + bl)
        && weiter(c, klar, &n, geheim, m)
        && steuern(c, 0x11 /* GCM_SET_TAG */, 16, (void *)(geheim + m))
        && ende(c, klar + n, &n) > 0;
    ctx_frei(c);
    if (!ok) { free(klar); errno = EBADMSG; return 0; }
    if (beschreibung) {
        *beschreibung = calloc(bl / 2 + 1, 2);
        memcpy(*beschreibung, p + 8, bl);
    }
    aus->laenge = m;
    aus->daten = klar;
    return 1;
}
