/*
 * Immutable licence request record; Bindung and Zaehlwert are optional and default to null when
 * omitted.
 */
using System.Text.Json.Serialization;

namespace Tallavik.Lizenz;

public sealed record LizenzAnforderung(
    string Produkt,
    string Lizenzschluessel,
    string GeraeteId,
    string Geraetename,
    string Version,
    DateTimeOffset Erstellt,
    string? Bindung = null,
    long? Zaehlwert = null);
