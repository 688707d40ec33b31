/* Stellvertreter fuer mpr.dll (Windows-Netzlaufwerke, WNet-Funktionen), nur ausserhalb von Windows:
 * gcc baut daraus eine ELF-Datei namens mpr.dll, die neben dem Programm liegt. Gerufen werden
 * WNetOpenEnumW, WNetEnumResourceW, WNetCloseEnum, WNetGetUserW, WNetRestoreSingleConnectionW,
 * WNetAddConnection2W und WNetCancelConnection2W (Netzlaufwerke). Zeichenketten kommen wie unter
 * Windows als UTF-16. Der Zustand liegt unter <Zustand>/netzlaufwerke (Zustand: TALLAVIK_WINDOWS
 * oder /var/lib/tallavik-windows), fuer alle Prozesse derselbe:
 *   freigaben/<server>/<freigabe>/  die Freigaben im Netz; ein Server ohne Ordner ist unbekannt,
 *   sitzungen/<server>              Verweis auf ../freigaben/<server>: die Sitzung mit dem Server,
 *   verbunden/<X>                   Verweis auf ../sitzungen/<server>/<freigabe>: das verbundene
 *                                   Laufwerk X:, seine Wurzel (DriveInfo in Laufwerke.cs),
 *   gemerkt/<X>                     Pfad und Benutzer je eine Zeile: das gespeicherte Laufwerk
 *                                   (unter Windows HKCU\Network\X).
 * Endet eine Sitzung (ihr Verweis fehlt), bleibt der Buchstabe belegt, aber ohne Zugriff.
 * Kennwoerter werden nicht geprueft: hier gibt es keine Konten auf den Servern. */
#include <dirent.h>
#include <iconv.h>
#include <limits.h>
#include <pwd.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define NO_ERROR 0
#define ERROR_BAD_NETPATH 53
#define ERROR_BAD_NET_NAME 67
#define ERROR_ALREADY_ASSIGNED 85
#define ERROR_MORE_DATA 234
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_BAD_DEVICE 1200
#define ERROR_NOT_CONNECTED 2250
#define RESOURCE_REMEMBERED 3
#define RESOURCETYPE_DISK 1
#define RESOURCEDISPLAYTYPE_SHARE 3
#define RESOURCEUSAGE_CONNECTABLE 1
#define CONNECT_UPDATE_PROFILE 1

typedef struct {
    uint32_t dwScope, dwType, dwDisplayType, dwUsage;
    uint16_t *lpLocalName, *lpRemoteName, *lpComment, *lpProvider;
} NETRESOURCEW;

struct aufzaehlung { struct dirent **liste; int anzahl, naechster; };

/* <Zustand>/netzlaufwerke/teil[/name]; legt den Ordner teil an. */
static void pfad(char *p, size_t n, const char *teil, const char *name)
{
    const char *z = getenv("TALLAVIK_WINDOWS");
    snprintf(p, n, "%s", z && *z ? z : "/var/lib/tallavik-windows");
    mkdir(p, 0755);
    strncat(p, "/netzlaufwerke", n - strlen(p) - 1);
    mkdir(p, 0755);
    snprintf(p + strlen(p), n - strlen(p), "/%s", teil);
    mkdir(p, 0755);
    if (name) snprintf(p + strlen(p), n - strlen(p), "/%s", name);
}

/* UTF-16 (mit Ende) nach UTF-8 und zurueck; 0 oder die Zahl der geschriebenen Einheiten mit Ende. */
static size_t wandeln(const char *von, const char *nach, const void *ein, size_t laenge, void *aus, size_t platz)
{
    iconv_t k = iconv_open(nach, von);
    char *e = (char *)ein, *a = aus;
    size_t rest = platz, r;
    if (k == (iconv_t)-1) return 0;
    r = iconv(k, &e, &laenge, &a, &rest);
    iconv_close(k);
    return r == (size_t)-1 ? 0 : platz - rest;
}

static int utf8(const uint16_t *w, char *s, size_t n)
{
    size_t l = 0;
    if (!w) { *s = 0; return 1; }
    while (w[l]) l++;
    return wandeln("UTF-16LE", "UTF-8", w, (l + 1) * 2, s, n) > 0;
}

static size_t utf16(const char *s, uint16_t *w, size_t zeichen)
{
    return wandeln("UTF-8", "UTF-16LE", s, strlen(s) + 1, w, zeichen * 2) / 2;
}

/* "X:" -> "X" */
static int buchstabe(const uint16_t *name, char *b)
{
    if (!name || name[0] > 127 || !((name[0] | 32) >= 'a' && (name[0] | 32) <= 'z') || name[1] != ':' || name[2])
        return 0;
    b[0] = (char)(name[0] & ~32);
    b[1] = 0;
    return 1;
}

static int gemerkt(const char *b, char *fern, char *benutzer, size_t n)
{
    char p[PATH_MAX];
    FILE *f;
    pfad(p, sizeof p, "gemerkt", b);
    if (!(f = fopen(p, "r"))) return 0;
    fern[0] = benutzer[0] = 0;
    if (fgets(fern, (int)n, f)) fern[strcspn(fern, "\n")] = 0;
    if (fgets(benutzer, (int)n, f)) benutzer[strcspn(benutzer, "\n")] = 0;
    fclose(f);
    return 1;
}

/* Verbindet X: mit \\server\freigabe und baut dazu die Sitzung auf, wenn keine besteht. */
static uint32_t verbinden(const char *b, const char *fern, const char *benutzer, int profil)
{
    char server[256], freigabe[256], p[PATH_MAX], ziel[PATH_MAX];
    struct stat st;
    FILE *f;
    if (sscanf(fern, "\\\\%255[^\\/]\\%255[^\\/]", server, freigabe) != 2) return ERROR_BAD_NET_NAME;
    pfad(p, sizeof p, "verbunden", b);
    if (lstat(p, &st) == 0) return ERROR_ALREADY_ASSIGNED;
    pfad(ziel, sizeof ziel, "freigaben", server);
    if (stat(ziel, &st) != 0 || !S_ISDIR(st.st_mode)) return ERROR_BAD_NETPATH;
    snprintf(ziel + strlen(ziel), sizeof ziel - strlen(ziel), "/%s", freigabe);
    if (stat(ziel, &st) != 0 || !S_ISDIR(st.st_mode)) return ERROR_BAD_NET_NAME;
    pfad(p, sizeof p, "sitzungen", server);
    snprintf(ziel, sizeof ziel, "../freigaben/%s", server);
    if (lstat(p, &st) != 0) symlink(ziel, p);
    pfad(p, sizeof p, "verbunden", b);
    snprintf(ziel, sizeof ziel, "../sitzungen/%s/%s", server, freigabe);
    symlink(ziel, p);
    if (profil) {
        pfad(p, sizeof p, "gemerkt", b);
        if ((f = fopen(p, "w"))) { fprintf(f, "%s\n%s\n", fern, benutzer); fclose(f); }
    }
    return NO_ERROR;
}

uint32_t WNetAddConnection2W(const NETRESOURCEW *r, const uint16_t *kennwort, const uint16_t *benutzer, uint32_t flags)
{
    char b[2], fern[512], name[512];
    (void)kennwort;
    if (!buchstabe(r->lpLocalName, b)) return ERROR_BAD_DEVICE;
    if (!utf8(r->lpRemoteName, fern, sizeof fern) || !utf8(benutzer, name, sizeof name)) return ERROR_BAD_NET_NAME;
    return verbinden(b, fern, name, flags & CONNECT_UPDATE_PROFILE);
}

/* Verbindet ein gespeichertes Laufwerk mit seinen gespeicherten Angaben. */
uint32_t WNetRestoreSingleConnectionW(void *fenster, const uint16_t *geraet, int32_t oberflaeche)
{
    char b[2], fern[512], benutzer[512];
    (void)fenster; (void)oberflaeche;
    if (!buchstabe(geraet, b) || !gemerkt(b, fern, benutzer, sizeof fern)) return ERROR_NOT_CONNECTED;
    return verbinden(b, fern, benutzer, 0);
}

/* Ein Buchstabe wird getrennt (und mit CONNECT_UPDATE_PROFILE vergessen); ein Freigabename trennt wie
 * unter Windows nur Verbindungen ohne Buchstaben, und solche legt hier niemand an. */
uint32_t WNetCancelConnection2W(const uint16_t *name, uint32_t flags, int32_t erzwingen)
{
    char b[2], p[PATH_MAX];
    int getrennt;
    (void)erzwingen;
    if (!buchstabe(name, b)) return ERROR_NOT_CONNECTED;
    pfad(p, sizeof p, "verbunden", b);
    getrennt = unlink(p) == 0;
    pfad(p, sizeof p, "gemerkt", b);
    if (flags & CONNECT_UPDATE_PROFILE) getrennt |= unlink(p) == 0;
    return getrennt ? NO_ERROR : ERROR_NOT_CONNECTED;
}

/* Der Benutzer eines gespeicherten Laufwerks; ohne eigenen der angemeldete. */
uint32_t WNetGetUserW(const uint16_t *name, uint16_t *benutzer, uint32_t *laenge)
{
    char b[2], fern[512], wer[512];
    uint16_t w[512];
    size_t n;
    struct passwd *pw;
    if (!buchstabe(name, b) || !gemerkt(b, fern, wer, sizeof wer)) return ERROR_NOT_CONNECTED;
    if (!wer[0] && (pw = getpwuid(geteuid()))) snprintf(wer, sizeof wer, "%s", pw->pw_name);
    if (!(n = utf16(wer, w, 512))) return ERROR_NOT_CONNECTED;
    if (*laenge < n) { *laenge = (uint32_t)n; return ERROR_MORE_DATA; }
    memcpy(benutzer, w, n * 2);
    return NO_ERROR;
}

static int ist_buchstabe(const struct dirent *d) { return d->d_name[0] != '.' && !d->d_name[1]; }

/* Nur die gespeicherten Laufwerke (RESOURCE_REMEMBERED) werden aufgezaehlt, nach Buchstaben. */
uint32_t WNetOpenEnumW(uint32_t bereich, uint32_t typ, uint32_t verwendung, const NETRESOURCEW *r, void **h)
{
    char p[PATH_MAX];
    struct aufzaehlung *a = calloc(1, sizeof *a);
    (void)bereich; (void)typ; (void)verwendung; (void)r;
    pfad(p, sizeof p, "gemerkt", NULL);
    if ((a->anzahl = scandir(p, &a->liste, ist_buchstabe, alphasort)) < 0) a->anzahl = 0;
    *h = a;
    return NO_ERROR;
}

/* Wie unter Windows: die Eintraege vorn im Puffer, ihre Zeichenketten von hinten her. */
uint32_t WNetEnumResourceW(void *h, uint32_t *anzahl, void *puffer, uint32_t *groesse)
{
    struct aufzaehlung *a = h;
    NETRESOURCEW *r = puffer;
    char *frei = (char *)puffer + *groesse, fern[512], benutzer[512];
    uint16_t lokal[3], w[512];
    uint32_t n = 0;
    size_t l;
    if (a->naechster >= a->anzahl) return ERROR_NO_MORE_ITEMS;
    while (n < *anzahl && a->naechster < a->anzahl) {
        const char *b = a->liste[a->naechster]->d_name;
        if (!gemerkt(b, fern, benutzer, sizeof fern) || !(l = utf16(fern, w, 512))) { a->naechster++; continue; }
        if ((char *)&r[n + 1] + (l + 3) * 2 > frei) {
            if (n == 0) { *groesse = (uint32_t)(sizeof *r + (l + 3) * 2); return ERROR_MORE_DATA; }
            break;
        }
        lokal[0] = (uint16_t)b[0]; lokal[1] = ':'; lokal[2] = 0;
        memset(&r[n], 0, sizeof *r);
        r[n].dwScope = RESOURCE_REMEMBERED;
        r[n].dwType = RESOURCETYPE_DISK;
        r[n].dwDisplayType = RESOURCEDISPLAYTYPE_SHARE;
        r[n].dwUsage = RESOURCEUSAGE_CONNECTABLE;
        frei -= l * 2;
        r[n].lpRemoteName = memcpy(frei, w, l * 2);
        frei -= 6;
        r[n].lpLocalName = memcpy(frei, lokal, 6);
        n++;
        a->naechster++;
    }
    *anzahl = n;
    return n ? NO_ERROR : ERROR_NO_MORE_ITEMS;
}

uint32_t WNetCloseEnum(void *h)
{
    struct aufzaehlung *a = h;
    while (a->anzahl > 0) free(a->liste[--a->anzahl]);
    free(a->liste);
    free(a);
    return NO_ERROR;
}
