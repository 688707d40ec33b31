using System.Runtime.InteropServices;
using System.Text;

namespace Tallavik.SecureVpn;

/// <summary>Die Kennung der App in Windows (AppUserModelID): der Prozess traegt sie, die
/// Startmenue-Verknuepfung nennt sie, so ordnen Taskleiste und Meldungen beide derselben App zu.</summary>
public static class AppKennung
{
    public const string Kennung = "TALLAVIK.SecureVPN";

    /// <summary>Die Verknuepfung im Startmenue aller Benutzer (ProgramData).</summary>
    public static readonly string Verknuepfung = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "Microsoft", "Windows", "Start Menu", "Programs", "TALLAVIK Secure VPN.lnk");

    /// <summary>Vor dem ersten Fenster: alle Fenster des Prozesses gehoeren zu dieser Kennung.</summary>
    public static void FuerProzessSetzen() => SetCurrentProcessExplicitAppUserModelID(Kennung);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
    private static extern void SetCurrentProcessExplicitAppUserModelID(string kennung);

    public static void Einrichten(string exe, string symbol)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Verknuepfung)!);
        File.WriteAllBytes(Verknuepfung, Verknuepfungsdatei(exe, symbol));
    }

    public static void Entfernen() => File.Delete(Verknuepfung);

    /// <summary>
    /// Eine Verknuepfung im Shell-Link-Format (MS-SHLLINK): Ziel als Umgebungspfad
    /// (EnvironmentVariableDataBlock), Arbeitsordner, Symbol und die Kennung im Eigenschaftenspeicher
    /// (System.AppUserModel.ID).
    /// </summary>
    private static byte[] Verknuepfungsdatei(string exe, string symbol)
    {
        using var m = new MemoryStream();
        using var w = new BinaryWriter(m);
        // Header: size, shell link CLSID, flags HasWorkingDir | HasIconLocation | IsUnicode |
        // HasExpString, attributes, three times, file size, icon index, SW_SHOWNORMAL, hotkey, reserved.
        w.Write(0x4C);
        w.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray());
        w.Write(0x10 | 0x40 | 0x80 | 0x200);
        w.Write(new byte[4 + 3 * 8 + 4 + 4]);
        w.Write(1);
        w.Write(new byte[2 + 2 + 4 + 4]);
        foreach (var text in new[] { Path.GetDirectoryName(exe)!, symbol })
        {
            w.Write((ushort)text.Length);
            w.Write(Encoding.Unicode.GetBytes(text));
        }
        // EnvironmentVariableDataBlock: the target as ANSI (260 bytes) and Unicode (520 bytes).
        w.Write(0x314);
        w.Write(unchecked((int)0xA0000001));
        w.Write(Feld(Encoding.ASCII.GetBytes(exe), 260));
        w.Write(Feld(Encoding.Unicode.GetBytes(exe), 520));
        // PropertyStoreDataBlock with one storage of format {9F4C2855-...} holding PID 5 as
        // VT_LPWSTR: value size, id, reserved byte, type, padding, character count, characters.
        var kennung = Encoding.Unicode.GetBytes(Kennung + "\0");
        var wert = Feld(kennung, (kennung.Length + 3) & ~3);
        var wertGroesse = 4 + 4 + 1 + 2 + 2 + 4 + wert.Length;
        var speicherGroesse = 4 + 4 + 16 + wertGroesse + 4;
        w.Write(4 + 4 + speicherGroesse + 4);
        w.Write(unchecked((int)0xA0000009));
        w.Write(speicherGroesse);
        w.Write(0x53505331);
        w.Write(new Guid("9F4C2855-9F79-4B39-A8D0-E1D42DE1D5F3").ToByteArray());
        w.Write(wertGroesse);
        w.Write(5);
        w.Write((byte)0);
        w.Write((ushort)0x1F);
        w.Write((ushort)0);
        w.Write(Kennung.Length + 1);
        w.Write(wert);
        w.Write(0);   // Ende der Werte
        w.Write(0);   // Ende der Speicher
        w.Write(0);   // Ende der Zusatzbloecke
        return m.ToArray();
    }

    /// <summary>Bytes in ein Feld fester Laenge, der Rest mit Nullen.</summary>
    private static byte[] Feld(byte[] daten, int laenge)
    {
        var feld = new byte[laenge];
        Array.Copy(daten, feld, Math.Min(daten.Length, laenge - 2));
        return feld;
    }
}
