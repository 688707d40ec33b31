using Microsoft.Win32;

namespace Tallavik.SecureVpn;

/// <summary>Lizenzdateien (.svpn) oeffnen mit der Tray-App: <c>--lizenz "datei"</c>.</summary>
public static class Dateizuordnung
{
    private const string Klassen = @"SOFTWARE\Classes\";
    private const string Endung = ".svpn";
    private const string Typ = "TALLAVIK.SecureVPN.Lizenz";

    public static void Einrichten(string exe, string symbol)
    {
        foreach (var (schluessel, wert) in new[]
        {
            (Endung, Typ),
            (Typ, "TALLAVIK Secure VPN Lizenz"),
            (Typ + @"\DefaultIcon", symbol),
            (Typ + @"\shell\open\command", $"\"{exe}\" --lizenz \"%1\""),
        })
        {
            using var k = Registry.LocalMachine.CreateSubKey(Klassen + schluessel);
            k.SetValue("", wert);
        }
    }

    public static void Entfernen()
    {
        // false: a missing key is no error, so removing twice or before setup passes.
        Registry.LocalMachine.DeleteSubKeyTree(Klassen + Endung, false);
        Registry.LocalMachine.DeleteSubKeyTree(Klassen + Typ, false);
    }
}
