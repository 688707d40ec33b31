/* Stellvertreter fuer kernel32.dll, nur ausserhalb von Windows: gcc baut daraus eine ELF-Datei
 * namens kernel32.dll, die neben dem Programm liegt. Gerufen wird LocalFree (Dpapi) fuer die
 * Puffer, die der crypt32.dll-Stellvertreter mit malloc anlegt. GetSystemFirmwareTable fehlt wie
 * vorgesehen: Pfade faengt das fehlende Einsprungziel ab. */
#include <stdlib.h>

void *LocalFree(void *speicher)
{
    free(speicher);
    return NULL;
}
