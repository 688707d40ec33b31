/*
 * Shared enums for pipe commands, location and tray states, plus constant product name, contact
 * and version strings.
 */
namespace Tallavik.SecureVpn.Core;

/// <summary>
/// Befehle an den Dienst TALLAVIK Secure VPN.
/// </summary>
public enum PipeBefehl { Status, Ein, Aus, NeuVerbinden, Diagnose }

public enum Ort { Unterwegs, Buero, KeinNetz }

public enum TrayZustand { Verbunden, Aus, Aufbau, Anmeldung, Stoerung, KeinDienst, Buero, VerbundenRelay, Support }

/// <summary>
/// Titel and Programm.Name hold the same text, so a change to one must be mirrored in the other.
/// </summary>
public static class TallavikKontakt
{
    public const string Titel = "TALLAVIK Secure VPN";
    public const string HilfeUrl = "https://hilfe.example/vpn-hilfe";
    public const string Support = "support@hilfe.example";
    public const string Telefon = "00000 000 00 - 00";
}

public static class Programm
{
    public const string Name = "TALLAVIK Secure VPN";
    public const string Version = "0.3.12";
}
