using System.Net;
using System.Text.Json;

namespace Tallavik.SecureVpn.Core;

/// <summary>
/// Der aktuelle Stand, den die Oberfläche anzeigen soll.
/// </summary>
public sealed class StatusDatei
{
    public string Version { get; set; } = Programm.Version;
    public DateTimeOffset Zeit { get; set; }
    public string Kunde { get; set; } = "";
    public string Modus { get; set; } = "";
    public string Ort { get; set; } = "";
    public string OrtGrund { get; set; } = "";
    public string Netz { get; set; } = "";
    /// <summary>
    /// Shows this text until a check has run.
    /// </summary>
    public string Internet { get; set; } = "ungeprueft";
    public List<TunnelStatus> Tunnel { get; set; } = new();
    public string? AnmeldeUrl { get; set; }

    public string? BenutzerWunsch { get; set; }

    public string? KonfigFehler { get; set; }
    public string Anzeige { get; set; } = "";
    public bool Eilig { get; set; }

    public string? Lizenz { get; set; }

    public bool LizenzGesperrt { get; set; }

    public bool LizenzWarnung { get; set; }

    public DateTimeOffset? TestBis { get; set; }

    /// <summary>
    /// Seconds until the next check.
    /// </summary>
    public int NaechstePruefungSek { get; set; }
}

/// <summary>Zustand eines einzelnen Tunnels.</summary>
public sealed class TunnelStatus
{
    public string Name { get; set; } = "";
    public string Soll { get; set; } = "";
    public string Ist { get; set; } = "";
    public int? HandshakeAlterSek { get; set; }
    public string? Endpunkt { get; set; }
    public ulong RxBytes { get; set; }
    public ulong TxBytes { get; set; }

    /// <summary>Zeitpunkt des letzten Dienst-Neustarts.</summary>
    public DateTime? LetzterNeustart { get; set; }

    public string? Hinweis { get; set; }
}

/// <summary>
/// Zustand eines Tunnels, soweit ihn der Dienst am Adapter ablesen kann.
/// </summary>
public sealed record TunnelIst(
    bool Eingerichtet,
    bool Laeuft,
    int? HandshakeAlterSek,
    IPAddress? EndpunktIp,
    string? Endpunkt,
    ulong RxBytes,
    ulong TxBytes,
    string? Fehler = null)
{
    /// <summary>Ein Tunnel, der nicht eingerichtet ist, mit dem Grund.</summary>
    public static TunnelIst Fehlt(string fehler)
        => new(false, false, null, null, null, 0, 0, fehler);
}
