# Der gemeinsame Zustand der Windows-Stellvertreter fuer die Skripte unter ihnen (sc.exe, msiexec.exe,
# schtasks.exe, powershell.exe), nur ausserhalb von Windows; liegt neben ihnen. Zustand ist
# /var/lib/tallavik-windows oder TALLAVIK_WINDOWS. Die Registrierung im Format von Registry.cs
# (<Zustand>/registry/HKEY_LOCAL_MACHINE/..., ein Wert je Datei Name.sz oder Name.dword), die
# geplanten Aufgaben wie unter Windows als Aufgaben-XML je Aufgabe (<Zustand>/aufgaben/<Name>.xml).
# Namen gelten wie unter Windows ohne Unterschied der Gross- und Kleinschreibung.
import os

ZUSTAND = os.environ.get("TALLAVIK_WINDOWS") or "/var/lib/tallavik-windows"


def _pfad(ordner, teile):
    for teil in teile:
        gleich = [e for e in os.listdir(ordner) if e.lower() == teil.lower()] if os.path.isdir(ordner) else []
        ordner = os.path.join(ordner, gleich[0] if gleich else teil)
    return ordner


def schluessel(pfad):
    """Der Ordner eines Schluessels unter HKEY_LOCAL_MACHINE."""
    return _pfad(os.path.join(ZUSTAND, "registry", "HKEY_LOCAL_MACHINE"), pfad.split("\\"))


def wert_setzen(ordner, name, wert):
    """Wie RegistryKey.SetValue: Zahl oder Text, erst eine Nachbardatei, dann ein Schritt."""
    ziel = os.path.join(ordner, name + (".dword" if isinstance(wert, int) else ".sz"))
    with open(ziel + ".tmp", "w") as f:
        f.write(str(wert))
    os.replace(ziel + ".tmp", ziel)


def aufgabe(name):
    """Die Datei einer geplanten Aufgabe."""
    os.makedirs(os.path.join(ZUSTAND, "aufgaben"), exist_ok=True)
    return _pfad(os.path.join(ZUSTAND, "aufgaben"), [name + ".xml"])
