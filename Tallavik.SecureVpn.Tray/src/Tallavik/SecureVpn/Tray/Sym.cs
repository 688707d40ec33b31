/*
 * Symbol constants for the row bar and the buttons, each one private-use character. Such
 * characters show as the intended symbol only in a control whose font is the symbol font named in
 * the summary below; in other fonts they fall back to placeholder boxes. Being ordinary strings,
 * they can be joined with label text.
 */
namespace Tallavik.SecureVpn.Tray;

/// <summary>Fluent-Symbole für die Zeilenleiste und die Schaltflächen.
/// Private-use-Codepunkte aus der Segoe-MDL2-Assets-Schriftart (Windows-Bordmittel, ab Windows 10).</summary>
internal static class Sym
{
    public const string Schluessel    = "\uE8D7";
    public const string PersonPlus    = "\uE8FA";
    public const string Liste         = "\uE8FD";
    public const string Lupe          = "\uE721";
    public const string Kopieren      = "\uE8C8";
    public const string Drucken       = "\uE749";
    public const string Wuerfel       = "\uE8B1";
    public const string Haken         = "\uE8FB";
    public const string Warnung       = "\uE7BA";
    public const string Hilfe         = "\uE897";
    public const string Offen         = "\uE785";
    public const string Datei         = "\uE8E5";
    public const string Einfuegen     = "\uE77F";
    public const string Einstellungen = "\uE713";
}
