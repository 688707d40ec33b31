// Stellvertreter fuer System.IO.DriveInfo, nur ausserhalb von Windows: die Wurzel des Laufwerks X:
// (unter Windows X:\) ist hier <Zustand>/netzlaufwerke/verbunden/X, der Verweis, den der
// mpr.dll-Stellvertreter (mpr.c) fuer ein verbundenes Netzlaufwerk anlegt. Er fuehrt ueber die
// Sitzung mit dem Server zur Freigabe; fehlt eines davon, gibt es die Wurzel nicht. Der
// Zustandsordner ist /var/lib/tallavik-windows oder der in TALLAVIK_WINDOWS.
namespace System.IO;

internal sealed class DriveInfo(string name)
{
    public DirectoryInfo RootDirectory { get; } = new(Path.Combine(
        Environment.GetEnvironmentVariable("TALLAVIK_WINDOWS") is { Length: > 0 } z ? z : "/var/lib/tallavik-windows",
        "netzlaufwerke", "verbunden", name.Substring(0, 1).ToUpperInvariant()));
}
