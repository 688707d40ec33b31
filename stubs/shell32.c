/* Stellvertreter fuer shell32.dll, nur ausserhalb von Windows: gcc baut daraus eine ELF-Datei
 * namens shell32.dll, die neben dem Programm liegt. Gerufen wird
 * SetCurrentProcessExplicitAppUserModelID (AppKennung): wie unter Windows haelt der Prozess die
 * Kennung (hoechstens 128 Zeichen, UTF-16); hier gibt es keine Taskleiste, die sie liest. */
#include <stdint.h>

#define S_OK 0
#define E_INVALIDARG ((int32_t)0x80070057)

static uint16_t kennung[129];

int32_t SetCurrentProcessExplicitAppUserModelID(const uint16_t *id)
{
    int i;
    if (!id) return E_INVALIDARG;
    for (i = 0; id[i]; i++)
        if (i == 128) return E_INVALIDARG;
    for (i = 0; (kennung[i] = id[i]) != 0; i++) { }
    return S_OK;
}
