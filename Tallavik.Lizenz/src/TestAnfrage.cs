/*
 * Records for a test request that carries a nonce, and for its reply: a key string plus a signed
 * answer.
 */
using System.Text.Json.Serialization;

namespace Tallavik.Lizenz;

public sealed record TestAnfrage(
    string Produkt,
    string GeraeteId,
    string Geraetename,
    string Version,
    string Nonce,
    string? Bindung = null);

public sealed record TestAntwort(string Schluessel, SignierteAntwort Antwort);
