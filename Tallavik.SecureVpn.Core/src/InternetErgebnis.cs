/*
 * Holds an internet check's state, with an optional sign-in URL and detail text that appear only
 * in its text form.
 */
namespace Tallavik.SecureVpn.Core;

/// <summary>
/// Was die Internet-Prüfung herausgefunden hat.
/// </summary>
public sealed record InternetErgebnis(
    InternetZustand Zustand,
    string? AnmeldeUrl = null,
    string? Detail = null)
{
    /// <summary>
    /// A missing sign-in URL prints as "?"; Detail shows only for KeinInternet, and every other
    /// state prints just its enum name.
    /// </summary>
    public override string ToString() => Zustand switch
    {
        InternetZustand.Anmeldeseite => $"Anmeldeseite ({AnmeldeUrl ?? "?"})",
        InternetZustand.KeinInternet => $"kein Internet ({Detail})",
        _ => Zustand.ToString(),
    };
}
