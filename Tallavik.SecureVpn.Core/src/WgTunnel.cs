/*
 * Pairs a tunnel name with a running flag, compared by value as a record.
 */
namespace Tallavik.SecureVpn.Core;

public sealed record WgTunnel(string Name, bool Laeuft);
