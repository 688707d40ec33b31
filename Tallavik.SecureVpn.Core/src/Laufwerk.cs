namespace Tallavik.SecureVpn.Core;

/// <summary>Ein gespeichertes Netzlaufwerk des Benutzers.</summary>
public sealed class Laufwerk
{
    /// <summary>Laufwerksbuchstabe mit Doppelpunkt, z. B. „Z:".</summary>
    public string Buchstabe { get; set; } = "";
    /// <summary>Freigabe, z. B. \\server\daten.</summary>
    public string Pfad { get; set; } = "";
    /// <summary>Angemeldet als; leer = der angemeldete Benutzer.</summary>
    public string? Benutzer { get; set; }
}
