namespace Tallavik.SecureVpn.Tray;

/// <summary>
/// Progress of a single task: open, running, done or failed.
/// </summary>
public enum AufgabenZustand { Offen, Laeuft, Erledigt, Fehler }

public enum MarkenArt { Neutral, Gut, Achtung, Fehler }

public enum KnopfArt { Normal, Haupt, Still }
