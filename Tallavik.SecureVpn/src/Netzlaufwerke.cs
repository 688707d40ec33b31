using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Tallavik.SecureVpn.Core;

namespace Tallavik.SecureVpn;

/// <summary>Die gespeicherten Netzlaufwerke des Benutzers ueber die WNet-Funktionen (mpr.dll); die
/// Sicherungen liegen als JSON in der Datei, die der Aufrufer nennt.</summary>
public sealed class Netzlaufwerke : ILaufwerkSystem
{
    private const int GemerkteVerbindungen = 3;   // RESOURCE_REMEMBERED
    private const int Datentraeger = 1;           // RESOURCETYPE_DISK
    private const int ProfilAendern = 1;          // CONNECT_UPDATE_PROFILE
    private const int SmbPort = 445;

    private readonly string _sicherung;

    public Netzlaufwerke(string sicherung) => _sicherung = sicherung;

    /// <summary>Die gemerkten Laufwerke (<c>WNetOpenEnum</c>), jedes mit dem Benutzer, als der es verbunden wird.</summary>
    public IReadOnlyList<Laufwerk> Gespeicherte()
    {
        var liste = new List<Laufwerk>();
        if (WNetOpenEnum(GemerkteVerbindungen, Datentraeger, 0, IntPtr.Zero, out var h) != 0) return liste;
        const int groesse = 16384;
        var puffer = Marshal.AllocHGlobal(groesse);
        try
        {
            // -1: so viele Eintraege, wie in den Puffer passen; weiter bis ERROR_NO_MORE_ITEMS.
            for (int anzahl = -1, platz = groesse; WNetEnumResource(h, ref anzahl, puffer, ref platz) == 0; anzahl = -1, platz = groesse)
                for (var i = 0; i < anzahl; i++)
                {
                    var r = Marshal.PtrToStructure<NetzRessource>(puffer + i * Marshal.SizeOf<NetzRessource>())!;
                    var lokal = r.Lokal ?? "";
                    var benutzer = new StringBuilder(256);
                    var laenge = benutzer.Capacity;
                    liste.Add(new Laufwerk
                    {
                        Buchstabe = lokal, Pfad = r.Fern ?? "",
                        Benutzer = WNetGetUser(lokal, benutzer, ref laenge) == 0 ? benutzer.ToString() : null,
                    });
                }
        }
        finally
        {
            Marshal.FreeHGlobal(puffer);
            WNetCloseEnum(h);
        }
        return liste;
    }

    /// <summary>Ein toter Server haelt den Zugriff auf die Laufwerkswurzel lange auf: die Pruefung
    /// laeuft nebenher und zaehlt nur, wenn sie vor Ablauf der Zeit fertig ist.</summary>
    public async Task<bool> ZugriffAsync(Laufwerk l, TimeSpan zeit, CancellationToken ct)
    {
        var pruefung = Task.Run(() => Directory.Exists(new DriveInfo(l.Buchstabe).RootDirectory.FullName));
        return await Task.WhenAny(pruefung, Task.Delay(zeit, ct)) == pruefung && pruefung.Result;
    }

    /// <summary>TCP-Verbindung zum SMB-Port des Servers, hoechstens fuer die Zeitspanne.</summary>
    public Task<bool> ServerErreichbarAsync(string server, TimeSpan zeit, CancellationToken ct)
        => NetzSystem.VerbindenAsync(server, SmbPort, zeit, ct);

    /// <summary>Die Adressen des Servers; leer, wenn der Name unbekannt ist.</summary>
    public async Task<IReadOnlyList<IPAddress>> AufloesenAsync(string server, CancellationToken ct)
    {
        try { return await Dns.GetHostAddressesAsync(server); }
        catch (SocketException) { return []; }
    }

    /// <summary>Verbindet das gemerkte Laufwerk mit seinen gemerkten Angaben.</summary>
    public int Wiederherstellen(Laufwerk l) => WNetRestoreSingleConnection(IntPtr.Zero, l.Buchstabe, false);

    /// <summary>Trennt die Verbindung zur Freigabe selbst (<c>net use \\server\freigabe /delete</c>).</summary>
    public int SitzungTrennen(Laufwerk l) => WNetCancelConnection2(l.Pfad, 0, true);

    /// <summary>Trennt den Buchstaben und vergisst ihn im Profil.</summary>
    public int Entfernen(Laufwerk l) => WNetCancelConnection2(l.Buchstabe, ProfilAendern, true);

    /// <summary>Verbindet den Buchstaben neu und merkt ihn im Profil.</summary>
    public int Anlegen(Laufwerk l) => WNetAddConnection2(
        new NetzRessource { Typ = Datentraeger, Lokal = l.Buchstabe, Fern = l.Pfad }, null, l.Benutzer, ProfilAendern);

    public void SicherungSchreiben(Laufwerk l) => Speichern(Sicherungen().Where(s => !GleicherBuchstabe(s, l)).Append(l));

    public void SicherungLoeschen(Laufwerk l) => Speichern(Sicherungen().Where(s => !GleicherBuchstabe(s, l)));

    public IReadOnlyList<Laufwerk> Sicherungen() => File.Exists(_sicherung)
        ? JsonSerializer.Deserialize<List<Laufwerk>>(File.ReadAllText(_sicherung), Konfiguration.JsonOptionen) ?? []
        : [];

    private void Speichern(IEnumerable<Laufwerk> liste) =>
        File.WriteAllText(_sicherung, JsonSerializer.Serialize(liste.ToList(), Konfiguration.JsonOptionen));

    private static bool GleicherBuchstabe(Laufwerk a, Laufwerk b) =>
        string.Equals(a.Buchstabe, b.Buchstabe, StringComparison.OrdinalIgnoreCase);

    /// <summary>NETRESOURCE.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private sealed class NetzRessource
    {
        public int Bereich, Typ, Anzeige, Verwendung;
        public string? Lokal, Fern, Kommentar, Anbieter;
    }

    [DllImport("mpr.dll", EntryPoint = "WNetOpenEnumW")]
    private static extern int WNetOpenEnum(int bereich, int typ, int verwendung, IntPtr ressource, out IntPtr h);

    [DllImport("mpr.dll", EntryPoint = "WNetEnumResourceW")]
    private static extern int WNetEnumResource(IntPtr h, ref int anzahl, IntPtr puffer, ref int groesse);

    [DllImport("mpr.dll")]
    private static extern int WNetCloseEnum(IntPtr h);

    [DllImport("mpr.dll", EntryPoint = "WNetGetUserW", CharSet = CharSet.Unicode)]
    private static extern int WNetGetUser(string lokal, StringBuilder benutzer, ref int laenge);

    [DllImport("mpr.dll", EntryPoint = "WNetRestoreSingleConnectionW", CharSet = CharSet.Unicode)]
    private static extern int WNetRestoreSingleConnection(IntPtr fenster, string lokal, bool oberflaeche);

    [DllImport("mpr.dll", EntryPoint = "WNetAddConnection2W", CharSet = CharSet.Unicode)]
    private static extern int WNetAddConnection2(NetzRessource r, string? kennwort, string? benutzer, int flags);

    [DllImport("mpr.dll", EntryPoint = "WNetCancelConnection2W", CharSet = CharSet.Unicode)]
    private static extern int WNetCancelConnection2(string name, int flags, bool erzwingen);
}
