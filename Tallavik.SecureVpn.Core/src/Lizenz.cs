using System.Text.Json;
using System.Text.Json.Nodes;
using Tallavik.Lizenz;

namespace Tallavik.SecureVpn.Core;

/// <summary>
/// Die Lizenzdatei, die man vom Support bekommt — ein kleines JSON, kein eigenes Format.
/// </summary>
public sealed record LizenzDatei(string Schluessel, string? Firma, int? Geraete, DateTimeOffset? GueltigBis)
{
    /// <summary>
    /// Files whose "format" value differs from this exact string are rejected, so a changed format
    /// needs a new constant here.
    /// </summary>
    public const string Format = "tallavik-lizenz/1";

    /// <summary>
    /// Die Endung, die der Kunde doppelklicken kann.
    /// </summary>
    public const string Endung = ".svpn";

    /// <summary>
    /// Throws KonfigurationsFehler for anything that is not a JSON object with the right format,
    /// product and a usable key; device count, end date and company stay null when absent or
    /// unreadable.
    /// </summary>
    public static LizenzDatei Lesen(string text)
    {
        JsonObject? o;
        try
        {
            // Trailing commas and comments are accepted because support may edit the file by hand;
            // a JSON array or plain value ends up null and is rejected like broken JSON.
            o = JsonNode.Parse(text, documentOptions: new JsonDocumentOptions
            {
                AllowTrailingCommas = true,
                CommentHandling = JsonCommentHandling.Skip,
            }) as JsonObject;
            if (o is null) throw new KonfigurationsFehler("Die Datei ist keine Lizenzdatei.");
        }
        catch (JsonException)
        {
            throw new KonfigurationsFehler("Die Datei ist keine Lizenzdatei.");
        }

        if (Wert(o, "format") != Format)
            throw new KonfigurationsFehler("Die Datei ist keine Lizenzdatei von TALLAVIK.");

        // Eine Lizenz für ein anderes Produkt wird nicht angenommen. Sonst stünde hinterher
        // in der Kundenliste eine Lizenz, die der SecureVPN-Server gar nicht prüft.
        if (!string.Equals(Wert(o, "produkt"), Lizenzierung.Produkt, StringComparison.OrdinalIgnoreCase))
            throw new KonfigurationsFehler("Diese Lizenz gilt für ein anderes Programm, nicht für TALLAVIK Secure VPN.");

        var s = Wert(o, "schluessel");
        // The key must be 8 to 100 characters with no whitespace at all, after Wert has trimmed
        // the ends.
        if (s is null || s.Length < 8 || s.Length > 100 || s.Any(char.IsWhiteSpace))
            throw new KonfigurationsFehler("Die Lizenzdatei enthält keinen gültigen Schlüssel.");

        // Only a JSON number that fits an int counts; "5" as a string or 5.5 leaves the device
        // count null.
        int? geraete = Feld(o, "geraete") is JsonValue n && n.TryGetValue<int>(out var g) ? g : null;
        // A date without an offset is read as UTC, so "2026-01-31" means midnight UTC, not local
        // midnight.
        DateTimeOffset? bis = Wert(o, "gueltigBis") is { Length: > 0 } t
            && DateTimeOffset.TryParse(t, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal, out var b) ? b : null;

        var firma = Wert(o, "firma");
        return new LizenzDatei(s, string.IsNullOrEmpty(firma) ? null : firma, geraete, bis);
    }

    /// <summary>
    /// Missing parts are left out rather than shown empty, e.g. only a company and 3 devices gives
    /// "Firma, 3 Geräte".
    /// </summary>
    public string Beschreibung() => string.Join(", ", new[]
    {
        Firma,
        Geraete is int g ? g == 1 ? "1 Gerät" : $"{g} Geräte" : null,
        GueltigBis is DateTimeOffset d ? $"gültig bis {d.ToLocalTime():dd.MM.yyyy}" : null,
    }.Where(x => x is not null));

    /// <summary>
    /// Den Schlüssel in `config.json` setzen, unter dem schon vorhandenen Feldnamen,
    /// und die Konfiguration neu laden. Zurückgegeben wird der Inhalt der Datei.
    /// </summary>
    public static string InKonfigSetzen(string configJson, string schluessel)
    {
        var wurzel = JsonNode.Parse(configJson, documentOptions: new JsonDocumentOptions
        {
            AllowTrailingCommas = true,
            CommentHandling = JsonCommentHandling.Skip,
        }) as JsonObject ?? throw new KonfigurationsFehler("config.json ist leer");

        // Beim vorhandenen `lizenz`-Abschnitt bleiben: war er anders geschrieben, entstünde
        // daneben ein zweiter, und der Schlüssel käme zwar in die Datei, wirkte aber nie.
        var lizenz = wurzel.FirstOrDefault(p => p.Key.Equals("lizenz", StringComparison.OrdinalIgnoreCase)).Key ?? "lizenz";
        // A "lizenz" entry that is not an object, such as null or a string, is replaced by an
        // empty object.
        if (wurzel[lizenz] is not JsonObject lz) wurzel[lizenz] = lz = new JsonObject();
        var feld = lz.FirstOrDefault(p => p.Key.Equals("kundenschluessel", StringComparison.OrdinalIgnoreCase)).Key
                   ?? "kundenschluessel";
        // Only this field changes; every other setting of the file is kept.
        lz[feld] = schluessel;

        var stand = wurzel.ToJsonString(Konfiguration.JsonOptionen);
        // The new text is loaded before it is returned, so a key the configuration cannot accept
        // throws before the caller writes the file.
        Konfiguration.Laden(stand);
        return stand;
    }

    /// <summary>
    /// Field names are matched case-insensitively; with several spellings the first one in the file
    /// wins.
    /// </summary>
    private static JsonNode? Feld(JsonObject o, string name)
        => o.FirstOrDefault(p => p.Key.Equals(name, StringComparison.OrdinalIgnoreCase)).Value;

    private static string? Wert(JsonObject o, string name)
        => Feld(o, name) is JsonValue v && v.TryGetValue<string>(out var s) ? s.Trim() : null;
}

/// <summary>
/// Der übernommene Kundenschlüssel. Wie bei `testlizenz.json` eine eigene Datei und keine
/// geänderte `config.json`.
/// </summary>
public sealed record GespeicherterSchluessel(string Schluessel, string Firma, DateTimeOffset Uebernommen)
{
    public static GespeicherterSchluessel? Laden(string datei)
    {
        try
        {
            // A missing, unreadable or malformed file gives null, the same as no stored key.
            return File.Exists(datei)
                ? JsonSerializer.Deserialize<GespeicherterSchluessel>(File.ReadAllText(datei), Json.Optionen)
                : null;
        }
        catch
        {
            return null;
        }
    }
}
