using System;
using System.Text.Json.Serialization;

namespace Tallavik.Lizenz;

/// <summary>Die Anfrage an den Lizenzserver.</summary>
public sealed record PruefAnfrage(
    string Produkt, string Kundenschluessel, string GeraeteId, string Geraetename,
    string Version, string Nonce, string? Bindung = null, long? Zaehlwert = null);

/// <summary>Die Bindungsarten einer Lizenz.</summary>
public static class Bindungen
{
    /// <summary>
    /// Stored as lowercase wire strings; comparisons elsewhere are exact and case-sensitive, so
    /// "Geraet" would not match.
    /// </summary>
    public const string Geraet = "geraet";
    public const string Domaene = "domaene";

    /// <summary>
    /// A null binding counts as valid, meaning the licence is not bound; any other string outside
    /// the two constants is rejected.
    /// </summary>
    public static bool Gueltig(string? b) => b is null or Geraet or Domaene;
}

/// <summary>
/// Die geprüften Lizenzdaten, das ist die Antwort des Lizenzservers auf die
/// Prüfung.
/// </summary>
public sealed record LizenzDaten(
    int V,
    string Produkt,
    string Kunde,
    string GeraeteId,
    string Status,
    string Grund,
    DateTimeOffset? GueltigBis,
    DateTimeOffset ServerZeit,
    int OfflineTage,
    int PruefMinuten,
    string Nonce,
    string? Tarif = null,
    string? Art = null,
    string[]? Module = null,
    long? Grenze = null,
    long? Zaehlwert = null,
    DateTimeOffset? UpdatesBis = null,
    string? NachKulanz = null,
    bool Offline = false,
    string? Bindung = null)
{
    /// <summary>Der einzige Status, der "läuft" bedeutet: "gueltig".</summary>
    public const string Gueltig = "gueltig";
    public const string Ungueltig = "ungueltig";
    /// <summary>
    /// Marks an answer created without server contact, used in place of a real nonce.
    /// </summary>
    public const string OfflineNonce = "offline";
    /// <summary>
    /// Derived from Status, so it is left out of JSON; serialising it would duplicate state a
    /// client could change independently.
    /// </summary>
    [JsonIgnore]
    public bool IstGueltig => Status == Gueltig;
}

/// <summary>
/// Eine unterschriebene Antwort: die Nutzlast als Text, dazu die Unterschrift
/// und der Schlüssel.
/// </summary>
public sealed record SignierteAntwort(string Daten, string Signatur, string Schluessel);
