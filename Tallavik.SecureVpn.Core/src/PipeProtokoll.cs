using System.IO.Pipes;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Tallavik.SecureVpn.Core;

/// <summary>Schickt einen Befehl über die Named Pipe an den Dienst und liest die Antwort.</summary>
public static class PipeClient
{
    public static async Task<PipeAntwort> SendenAsync(PipeBefehl befehl, TimeSpan? zeit = null)
    {
        // The timeout covers connecting, writing and reading together, not each step separately.
        using var cts = new CancellationTokenSource(zeit ?? TimeSpan.FromSeconds(5));
        try
        {
            using var pipe = new NamedPipeClientStream(
                ".", PipeProtokoll.Name, PipeDirection.InOut,
                PipeOptions.Asynchronous, TokenImpersonationLevel.Identification);
            await pipe.ConnectAsync(cts.Token).ConfigureAwait(false);
            var daten = Encoding.UTF8.GetBytes(PipeProtokoll.Zeile(new PipeAnfrage { Befehl = befehl }));
            await pipe.WriteAsync(daten.AsMemory(), cts.Token).ConfigureAwait(false);
            // Flushing before reading keeps the request from sitting in a buffer while both ends
            // wait.
            await pipe.FlushAsync(cts.Token).ConfigureAwait(false);

            // The reader is disposed before the pipe, which also closes the pipe; disposing the
            // pipe a second time afterwards is harmless.
            using var leser = new StreamReader(pipe, Encoding.UTF8);
            var zeile = await leser.ReadLineAsync(cts.Token).ConfigureAwait(false);
            // A closed pipe with no line, or a line that deserialises to null, becomes an error
            // reply instead of null.
            return (zeile is null ? null : PipeProtokoll.Lesen<PipeAntwort>(zeile))
                   ?? new PipeAntwort { Fehler = "keine Antwort vom Dienst" };
        }
        catch (OperationCanceledException)
        {
            return new PipeAntwort { Fehler = "Dienst TALLAVIK Secure VPN antwortet nicht." };
        }
        catch (Exception x)
        {
            return new PipeAntwort { Fehler = $"Dienst TALLAVIK Secure VPN nicht erreichbar ({x.Message})." };
        }
    }
}

/// <summary>
/// Die Named Pipe, über die Tray und Konsole mit dem Dienst reden.
/// Zeilenbasiertes JSON.
/// </summary>
public static class PipeProtokoll
{
    /// <summary>Pipe-Name ohne Pfad.</summary>
    public const string Name = "TALLAVIK-SecureVPN";

    /// <summary>Höchstlänge einer Zeile in Zeichen.</summary>
    public const int MaxZeichen = 4096;

    /// <summary>
    /// The trailing "\n" frames the message, so it must be the only line break; any raw CR or LF is
    /// stripped.
    /// </summary>
    public static string Zeile<T>(T obj) =>
        JsonSerializer.Serialize(obj, Konfiguration.JsonOptionen)
                      .Replace("\r", "")
                      .Replace("\n", "") + "\n";

    public static T? Lesen<T>(string zeile) =>
        JsonSerializer.Deserialize<T>(zeile, Konfiguration.JsonOptionen);
}

/// <summary>Ein Befehl an den Dienst.</summary>
public sealed class PipeAnfrage
{
    public PipeBefehl Befehl { get; set; }
}

/// <summary>Antwort des Dienstes.</summary>
public sealed class PipeAntwort
{
    public bool Ok { get; set; }
    public string? Fehler { get; set; }

    /// <summary>Bei Status, Ein, Aus und NeuVerbinden: der Stand danach.</summary>
    public TrayStatus? Status { get; set; }

    /// <summary>Bei Diagnose: der fertige Bericht als Text.</summary>
    public string? Text { get; set; }
}

/// <summary>
/// Was das Tray-Symbol und die Konsole vom Dienst sehen.
/// </summary>
public sealed class TrayStatus
{
    public string Version { get; set; } = Programm.Version;

    public DateTimeOffset Zeit { get; set; }
    public string Kunde { get; set; } = "";
    public string Modus { get; set; } = "";

    public string Anzeige { get; set; } = "";

    public TrayZustand Zustand { get; set; }

    public string Ort { get; set; } = "";

    public string Netz { get; set; } = "";

    public string? AnmeldeUrl { get; set; }

    /// <summary>Darf über die Pipe ein- und ausgeschaltet werden?</summary>
    public bool DarfSchalten { get; set; }

    /// <summary>Soll der erste Tunnel an sein?</summary>
    public bool TunnelAn { get; set; }

    /// <summary>Alter des letzten Handschlags in Sekunden.</summary>
    public int? HandshakeAlterSek { get; set; }

    /// <summary>Endpunkt des ersten Tunnels.</summary>
    public string? Endpunkt { get; set; }

    public ulong RxBytes { get; set; }
    public ulong TxBytes { get; set; }

    /// <summary>Lizenz gesperrt.</summary>
    public bool LizenzGesperrt { get; set; }

    /// <summary>Lizenzwarnung oder Hinweis auf den offenen Test.</summary>
    public string? LizenzHinweis { get; set; }

    /// <summary>Aus der Konfiguration, für die Oberfläche durchgereicht.</summary>
    public bool LaufwerkeWiederherstellen { get; set; }
}

/// <summary>
/// Was über die Pipe erlaubt ist und was die Oberfläche daraus sieht.
/// </summary>
public static class Berechtigung
{
    public static (bool Ok, string? Grund) Pruefen(PipeBefehl befehl, Konfiguration? k)
    {
        switch (befehl)
        {
            case PipeBefehl.Status:
            case PipeBefehl.Diagnose:
                return (true, null);
            case PipeBefehl.NeuVerbinden:
                // Reconnecting needs a configuration but ignores mode and switching permission.
                return k is null ? (false, "nicht eingerichtet") : (true, null);
            case PipeBefehl.Ein:
            case PipeBefehl.Aus:
                if (k is null)
                {
                    return (false, "nicht eingerichtet");
                }
                // Mode is checked before the device permission, so Auto reports its own reason
                // even when switching is also blocked.
                if (k.Modus == Modus.Auto)
                {
                    return (false, "Im automatischen Modus schaltet TALLAVIK Secure VPN selbst.");
                }
                if (!k.Benutzer.DarfSchalten)
                {
                    return (false, "Ein- und Ausschalten ist für dieses Gerät gesperrt.");
                }
                return (true, null);
            default:
                return (false, "unbekannter Befehl");
        }
    }

    /// <summary>Der Stand für Tray und Konsole, aus der Statusdatei abgeleitet.</summary>
    public static TrayStatus TrayStatusAus(StatusDatei s, Konfiguration? k)
    {
        // Only the first tunnel feeds the per-tunnel fields; with none they become false, null or
        // 0.
        var t = s.Tunnel.FirstOrDefault();
        return new TrayStatus
        {
            Zeit = s.Zeit,
            Kunde = s.Kunde,
            Modus = s.Modus,
            Anzeige = s.Anzeige,
            Zustand = ZustandAus(s),
            Ort = s.Ort,
            Netz = s.Netz,
            AnmeldeUrl = s.AnmeldeUrl,
            DarfSchalten = k is not null && Pruefen(PipeBefehl.Ein, k).Ok,
            TunnelAn = t?.Soll == "an",
            HandshakeAlterSek = t?.HandshakeAlterSek,
            Endpunkt = t?.Endpunkt,
            RxBytes = t?.RxBytes ?? 0,
            TxBytes = t?.TxBytes ?? 0,
            LizenzGesperrt = s.LizenzGesperrt,
            LizenzHinweis = s.LizenzWarnung
                ? s.Lizenz
                : TestHinweis(s.TestBis, DateTimeOffset.Now),
            LaufwerkeWiederherstellen = k?.LaufwerkeWiederherstellen ?? false,
        };
    }

    /// <summary>Sichtbarer Hinweis auf den offenen Test, in Tagen aufgerundet.</summary>
    public static string? TestHinweis(DateTimeOffset? bis, DateTimeOffset jetzt)
    {
        // No end date, or one already reached, gives no notice.
        if (bis is not { } ende || ende <= jetzt)
        {
            return null;
        }
        // Rounds up, so 1.2 days left shows as 2 and any remaining part of a day shows as 1.
        var tage = (int)Math.Ceiling((ende - jetzt).TotalDays);
        return $"Testversion: noch {tage} {(tage == 1 ? "Tag" : "Tage")} (bis {ende.UtcDateTime:dd.MM.yyyy})";
    }

    /// <summary>Was das Symbol zeigt.</summary>
    public static TrayZustand ZustandAus(StatusDatei s)
    {
        // The order of checks is the priority: licence lock beats every tunnel state.
        if (s.LizenzGesperrt)
        {
            return TrayZustand.Support;
        }
        // Ohne Ziel ist das eine Störung.
        if (s.Tunnel.Count == 0)
        {
            return TrayZustand.Support;
        }
        // Anmeldeseite nur, wenn ein Tunnel an sein soll.
        if (s.Internet == "anmeldeseite" && s.Tunnel.Any(t => t.Soll == "an"))
        {
            return TrayZustand.Anmeldung;
        }
        // Alle Ziele aus ist ein bewusster Zustand.
        if (s.Tunnel.All(t => t.Soll == "aus"))
        {
            // All tunnels being off in auto mode at the "buero" location is the intended office
            // state, not a plain off.
            return s.Modus == "auto" && s.Ort == "buero"
                ? TrayZustand.Buero
                : TrayZustand.Aus;
        }
        // Fehlt ein Tunnel, ist das eine Störung.
        if (s.Tunnel.Any(t => t.Ist == "fehlt"))
        {
            return TrayZustand.Support;
        }
        // This is reached only if at least one tunnel should be on and none is missing.
        if (s.Anzeige == "Verbunden")
        {
            return TrayZustand.Verbunden;
        }
        // A running tunnel or an urgent flag means the connection is still being set up.
        if (s.Tunnel.Any(t => t.Ist == "laeuft") || s.Eilig)
        {
            return TrayZustand.Aufbau;
        }
        return TrayZustand.Stoerung;
    }
}
