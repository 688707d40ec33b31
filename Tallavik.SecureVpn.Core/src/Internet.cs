using System.Net;

namespace Tallavik.SecureVpn.Core;

/// <summary>
/// Declares internet check states and the interfaces for name resolution against a given server
/// list and for running the check.
/// </summary>
public enum InternetZustand { Ungeprueft, Frei, Anmeldeseite, KeinInternet }

public interface IDnsAufloeser
{
    Task<IReadOnlyList<IPAddress>> AAsync(string name, IEnumerable<string> server, CancellationToken ct);
}

public interface IInternetPruefer
{
    Task<InternetErgebnis> PruefenAsync(CancellationToken ct);
}
