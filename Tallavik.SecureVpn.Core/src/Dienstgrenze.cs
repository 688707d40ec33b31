/*
 * Declares the outcome enums for Laufwerk safeguarding and Leuchtturm checks, plus the interfaces
 * through which core logic reaches drives, servers, name resolution, notifications and network
 * probes.
 */
using System.Net;

namespace Tallavik.SecureVpn.Core;

/// <summary>Ergebnis der Laufwerkssicherung.</summary>
public enum LaufwerkErgebnis
{
    Ok,
    Wiederhergestellt,
    Repariert,
    NichtWiederhergestellt,
    NichtRepariert,
    ServerNichtErreichbar,
    Ungueltig,
    Pausiert,
    KeineBerechtigung,
    Entfallen,
}

public interface ILaufwerkSystem
{
    IReadOnlyList<Laufwerk> Gespeicherte();
    /// <summary>
    /// ZugriffAsync and ServerErreichbarAsync take their own time limit per call, in addition to
    /// the cancellation token.
    /// </summary>
    Task<bool> ZugriffAsync(Laufwerk l, TimeSpan zeit, CancellationToken ct);
    Task<bool> ServerErreichbarAsync(string server, TimeSpan zeit, CancellationToken ct);
    Task<IReadOnlyList<IPAddress>> AufloesenAsync(string server, CancellationToken ct);
    /// <summary>
    /// The drive operations return an int result code instead of throwing, so callers must check
    /// it.
    /// </summary>
    int Wiederherstellen(Laufwerk l);
    int SitzungTrennen(Laufwerk l);
    int Entfernen(Laufwerk l);
    int Anlegen(Laufwerk l);
    void SicherungSchreiben(Laufwerk l);
    void SicherungLoeschen(Laufwerk l);
    IReadOnlyList<Laufwerk> Sicherungen();
}

public enum LeuchtturmStand
{
    Erreicht,
    Passt,
    FremdesZertifikat,
    AdresseUngueltig,
    NameUnbekannt,
    OeffentlicheAdresse,
    UeberTunnel,
    KeinGeraet,
    PortZu,
    KeinHttps,
}

public interface ILeuchtturmPruefer
{
    Task<LeuchtturmAntwort> PruefenAsync(Leuchtturm l, CancellationToken ct);
}

public interface IMelder
{
    Task MeldenAsync(string ereignis, string text);
}

public interface INetzSystem
{
    NetzBild Erfassen();
    /// <summary>Verbindungsaufbau zu einem Ziel; true bei Erfolg.</summary>
    Task<bool> PruefzielAsync(string host, int port, CancellationToken ct);
}
