namespace Tallavik.SecureVpn.Core;

/// <summary>Ein gespeichertes Netzlaufwerk des Benutzers.</summary>
public sealed class Laufwerk
{
}
