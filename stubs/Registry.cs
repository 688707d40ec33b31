// Stellvertreter fuer die Windows-Registrierung (Microsoft.Win32.Registry, RegistryKey), nur unter
// .NET ausserhalb von Windows; Mono bringt eine eigene mit. Jeder Schluessel ist ein Ordner unter
// <Zustand>/registry/HKEY_LOCAL_MACHINE/..., jeder Wert eine Datei darin: Name.sz (Text) oder
// Name.dword (Zahl), der Standardwert heisst @. Der Zustandsordner ist /var/lib/tallavik-windows
// oder der in TALLAVIK_WINDOWS, fuer alle Prozesse derselbe. Namen gelten wie unter Windows ohne
// Unterschied der Gross- und Kleinschreibung.
namespace Microsoft.Win32;

internal static class Registry
{
    public static RegistryKey LocalMachine
    {
        get
        {
            var zustand = Environment.GetEnvironmentVariable("TALLAVIK_WINDOWS") is { Length: > 0 } z ? z : "/var/lib/tallavik-windows";
            var wurzel = new RegistryKey(Path.Combine(zustand, "registry", "HKEY_LOCAL_MACHINE"));
            // Windows legt die MachineGuid bei der Einrichtung an; hier beim ersten Zugriff, aus der
            // machine-id dieses Rechners, sonst neu.
            if (!Directory.Exists(wurzel.Ordner))
            {
                var id = File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : "";
                using var k = wurzel.CreateSubKey(@"SOFTWARE\Microsoft\Cryptography");
                k.SetValue("MachineGuid", (Guid.TryParse(id, out var g) ? g : Guid.NewGuid()).ToString());
            }
            return wurzel;
        }
    }

    public static object? GetValue(string keyName, string? valueName, object? defaultValue)
    {
        var teile = keyName.Split('\\', 2);
        if (teile[0] != "HKEY_LOCAL_MACHINE") throw new ArgumentException("Unbekannte Wurzel: " + keyName);
        using var k = LocalMachine.OpenSubKey(teile.Length > 1 ? teile[1] : "");
        return k is null ? null : k.GetValue(valueName) ?? defaultValue;
    }
}

internal sealed class RegistryKey(string ordner) : IDisposable
{
    internal string Ordner => ordner;

    public RegistryKey? OpenSubKey(string name) => Directory.Exists(Pfad(name)) ? new(Pfad(name)) : null;

    public RegistryKey CreateSubKey(string name) => new(Directory.CreateDirectory(Pfad(name)).FullName);

    public string[] GetSubKeyNames() => Directory.GetDirectories(ordner).Select(d => Path.GetFileName(d)).ToArray();

    public void DeleteSubKeyTree(string name, bool throwOnMissingSubKey)
    {
        if (Directory.Exists(Pfad(name))) Directory.Delete(Pfad(name), recursive: true);
        else if (throwOnMissingSubKey) throw new ArgumentException("Schluessel fehlt: " + name);
    }

    public object? GetValue(string? name)
    {
        if (Datei(name, ".sz") is { } sz) return File.ReadAllText(sz);
        return Datei(name, ".dword") is { } dword ? int.Parse(File.ReadAllText(dword)) : null;
    }

    public void SetValue(string? name, object value)
    {
        DeleteValue(name, false);
        var (art, text) = value switch
        {
            int zahl => (".dword", zahl.ToString()),
            string s => (".sz", s),
            _ => throw new ArgumentException("Werttyp nicht unterstuetzt: " + value.GetType()),
        };
        // Erst eine Nachbardatei, dann ein Schritt: andere Prozesse lesen alt oder neu.
        var ziel = Path.Combine(ordner, (string.IsNullOrEmpty(name) ? "@" : name) + art);
        File.WriteAllText(ziel + ".tmp", text);
        File.Move(ziel + ".tmp", ziel, overwrite: true);
    }

    public void DeleteValue(string? name, bool throwOnMissingValue)
    {
        var weg = false;
        foreach (var art in new[] { ".sz", ".dword" })
            if (Datei(name, art) is { } datei) { File.Delete(datei); weg = true; }
        if (!weg && throwOnMissingValue) throw new ArgumentException("Wert fehlt: " + name);
    }

    public void Dispose() { }

    /// <summary>Der Ordner eines Unterschluessels; vorhandene Teile in ihrer Schreibweise.</summary>
    private string Pfad(string name)
    {
        var pfad = ordner;
        foreach (var teil in name.Split('\\', StringSplitOptions.RemoveEmptyEntries))
            pfad = Vorhanden(pfad, teil, Directory.EnumerateDirectories) ?? Path.Combine(pfad, teil);
        return pfad;
    }

    private string? Datei(string? name, string art) =>
        Vorhanden(ordner, (string.IsNullOrEmpty(name) ? "@" : name) + art, Directory.EnumerateFiles);

    private static string? Vorhanden(string ordner, string name, Func<string, IEnumerable<string>> eintraege) =>
        Directory.Exists(ordner)
            ? eintraege(ordner).FirstOrDefault(e => string.Equals(Path.GetFileName(e), name, StringComparison.OrdinalIgnoreCase))
            : null;
}
