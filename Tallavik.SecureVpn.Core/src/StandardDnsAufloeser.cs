using System.Net;

namespace Tallavik.SecureVpn.Core;

/// <summary>
/// Standard-Implementierung von <see cref="IDnsAufloeser"/>, die <see cref="DnsAbfrage.AAsync"/> verwendet.
/// </summary>
public sealed class StandardDnsAufloeser : IDnsAufloeser
{
    /// <summary>
    /// Passes the call straight through, so tests can swap in their own resolver behind the
    /// interface.
    /// </summary>
    public Task<IReadOnlyList<IPAddress>> AAsync(string name, IEnumerable<string> server, CancellationToken ct)
        => DnsAbfrage.AAsync(name, server, ct);
}
