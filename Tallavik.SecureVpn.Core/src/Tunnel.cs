namespace Tallavik.SecureVpn.Core;

/// <summary>
/// Tunnel service control by tunnel name; Einrichten creates from a configuration and reports the
/// resulting state.
/// </summary>
public interface ITunnelSystem
{
    TunnelIst Einrichten(TunnelKonfig t);
    TunnelIst Zustand(string name);
    Task StartenAsync(string name, CancellationToken ct);
    Task StoppenAsync(string name, CancellationToken ct);
    /// <summary>Endpunkt-Host des Tunnels, null wenn keiner bekannt ist.</summary>
    string? EndpunktHost(string name);
    /// <summary>Vollständiger Tunnel (0.0.0.0/0 in AllowedIPs).</summary>
    bool Volltunnel(string name);
}

/// <summary>
/// Name-resolution policy rules are kept per tunnel name, so Entfernen clears only that tunnel's
/// rules.
/// </summary>
public interface INrpt
{
    void Setzen(string tunnel, NrptKonfig konf);
    void Entfernen(string tunnel);
}
