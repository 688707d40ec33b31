/*
 * Runs the notification-area icon of the VPN client. Every 3 seconds it asks the service for its
 * status over a pipe, and Uebernehmen turns each answer into the icon, the tooltip, which menu
 * items are visible, the status window content and balloon hints. Menu and window actions send
 * pipe commands through BefehlAsync, which passes the reply to Uebernehmen and polls again four
 * seconds later. Status changes, network address changes and session logon or unlock start the
 * network-drive check in LaufwerkePruefen, which lets only one check run at a time and stands back
 * while the watcher script exists. Dispose releases the icon, the timers, the window and the
 * static event subscriptions.
 */
using System.ComponentModel;
using System.Diagnostics;
using Tallavik.SecureVpn.Core;

namespace Tallavik.SecureVpn.Tray;

/// <summary>
/// Das Symbol im Infobereich – und sonst nichts. Kein Hauptfenster, beim Start wird kein
/// Fenster angezeigt.
/// </summary>
internal sealed class TrayKontext : ApplicationContext
{
    private readonly NotifyIcon _symbol;
    private readonly StatusFenster _fenster;
    private readonly System.Windows.Forms.Timer _takt, _animation;
    /// <summary>
    /// Frame counter of the icon animation; it is reset to 0 each time an animation starts.
    /// </summary>
    private int _bild;
    /// <summary>
    /// State from the latest answer; the network-change timer also reads it, from a thread-pool
    /// thread.
    /// </summary>
    private TrayZustand _zustand;

    private readonly ToolStripMenuItem _menuSchalter, _menuNeu;

    /// <summary>
    /// Latest status from the service, or null while the service does not answer. It decides the
    /// toggle direction, the login page and whether drives are restored.
    /// </summary>
    private TrayStatus? _status;
    /// <summary>
    /// Null until the first answer, so the first status always counts as a change.
    /// </summary>
    private TrayZustand? _letzterZustand;
    /// <summary>
    /// Count consecutive answers in the fault state (and below, in the no-service or support
    /// states); any other state resets them to 0.
    /// </summary>
    private int _stoerungSeit;
    private int _supportSeit;
    /// <summary>
    /// Skips a tick while an earlier pipe request is still waiting, so answers do not overlap.
    /// </summary>
    private bool _abfrageLaeuft;
    /// <summary>
    /// Target opened by a balloon click. Only the login hint sets it, and every other hint clears
    /// it in Hinweis.
    /// </summary>
    private string? _balloonUrl;

    private readonly LaufwerkPruefung _laufwerke;

    /// <summary>Ist dieses Wächter-Skript eingerichtet, kümmert es sich um die Laufwerke – der Client prüft dann nicht.</summary>
    private const string WaechterSkript = "C:\\TALLAVIK\\Laufwerk\\kc-laufwerk-s-waechter.ps1";
    /// <summary>
    /// Keeps the watcher notice to one log line until the script disappears again.
    /// </summary>
    private bool _waechterGemeldet;
    /// <summary>
    /// Is 1 while a drive check runs and 0 otherwise. It is swapped with Interlocked because checks
    /// are started from several event sources.
    /// </summary>
    private int _laufwerkeLaeuftZahl;
    /// <summary>
    /// Start time of the last drive check. MinValue lets the 15-minute interval count as already
    /// elapsed.
    /// </summary>
    private DateTime _laufwerkeZuletzt;
    private readonly System.Threading.Timer _netzwechsel;
    /// <summary>Die Anmeldungen an den statischen Ereignissen, damit Dispose sie wieder löst.</summary>
    private readonly System.Net.NetworkInformation.NetworkAddressChangedEventHandler _adresseGeaendert;
    private readonly Microsoft.Win32.SessionSwitchEventHandler _sitzungGewechselt;

    private const string SupportMail = "support@vpn-hilfe.example";

    /// <summary>
    /// Static, so the log exists before the constructor builds the drive check; LaufwerkProtokoll
    /// also creates its folder.
    /// </summary>
    private static readonly Protokoll _laufwerkeLog = new(LaufwerkProtokoll(), 524288L);
    private static readonly TimeSpan LaufwerkeTakt = TimeSpan.FromMinutes(15);

    public TrayKontext()
    {
        _symbol = new NotifyIcon();
        _fenster = new StatusFenster();
        // Intervals are in milliseconds: a status poll every 3 s and an animation frame every 200
        // ms.
        _takt = new System.Windows.Forms.Timer { Interval = 3000 };
        _animation = new System.Windows.Forms.Timer { Interval = 200 };
        _zustand = TrayZustand.Aufbau;

        _menuSchalter = new ToolStripMenuItem("Ausschalten");
        _menuNeu = new ToolStripMenuItem("Neu verbinden");

        // The drive backup file lives in the same folder as the drive log.
        _laufwerke = new LaufwerkPruefung(new Netzlaufwerke(
            Path.Combine(Path.GetDirectoryName(LaufwerkProtokoll())!, "laufwerke-sicherung.json")),
            _laufwerkeLog.Schreiben, null, null);
        _laufwerkeZuletzt = DateTime.MinValue;

        var menu = new ContextMenuStrip { Font = new Font("Segoe UI", 9.5f) };
        menu.Items.Add("Status anzeigen", null, (_, _) => _fenster.Zeigen());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(_menuSchalter);
        menu.Items.Add(_menuNeu);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Hilfe", null, (_, _) => Hilfe());
        menu.Items.Add("Support kontaktieren", null, (_, _) => Support());
        menu.Items.Add("Diagnose kopieren", null, async (_, _) => await DiagnoseKopierenAsync());
        menu.Items.Add("Über TALLAVIK Secure VPN", null, (_, _) => Ueber());
        var einstellungen = new ToolStripMenuItem("Einstellungen (Administrator) …", null, (_, _) => EinstellungenOeffnen());
        // Count - 1 places the settings item just before the last item, the About entry.
        menu.Items.Insert(menu.Items.Count - 1, einstellungen);
        // Der Einstellungspunkt taucht nur auf, wenn mit Zusatzrechten tatsächlich etwas geändert werden kann –
        // Umschalt+Rechtsklick zeigt ihn immer.
        menu.Opening += (_, _) => einstellungen.Visible = Pfade.KannAdminWerden() || (Control.ModifierKeys & Keys.Shift) != 0;

        // With no status, or with the tunnel off, the item sends Ein; it sends Aus only when the
        // tunnel is reported as on.
        _menuSchalter.Click += async (_, _) =>
            await BefehlAsync(_status?.TunnelAn == true ? PipeBefehl.Aus : PipeBefehl.Ein);
        _menuNeu.Click += async (_, _) => await BefehlAsync(PipeBefehl.NeuVerbinden);

        _symbol.ContextMenuStrip = menu;
        _symbol.Icon = Symbole.Fuer(TrayZustand.Aufbau, SystemInformation.SmallIconSize.Width);
        _symbol.Text = "TALLAVIK Secure VPN";
        _symbol.Visible = true;
        _symbol.MouseClick += (_, e) =>
        {
            if (e.Button != MouseButtons.Left) return;
            if (_fenster.Visible) _fenster.Hide(); else _fenster.Zeigen();
        };
        _symbol.BalloonTipClicked += (_, _) =>
        {
            if (_balloonUrl is not null) Oeffnen(_balloonUrl); else _fenster.Zeigen();
        };

        _fenster.Befehl += async b => await BefehlAsync(b);
        _fenster.HilfeGewaehlt += Hilfe;
        _fenster.SupportGewaehlt += Support;
        _fenster.DiagnoseGewaehlt += async () => await DiagnoseKopierenAsync();
        _fenster.AnmeldenGewaehlt += () =>
            Oeffnen(_status?.AnmeldeUrl ?? "http://www.msftconnecttest.com/redirect");
        // Noch vor dem ersten Dienst-Kontakt gibt es schon eins – sonst wirkt der Symbol-Klick
        // am Anfang wirkungslos, bis die erste Antwort kommt.
        _fenster.Anzeigen(null, null);

        _animation.Tick += (_, _) =>
        {
            _bild++;
            // Building cycles through 3 frames, each held for two ticks (400 ms); other states use
            // 16 frames. Example: _bild = 5 gives frame 2 while building and frame 5 otherwise.
            int f = _zustand == TrayZustand.Aufbau ? (_bild / 2) % 3 : _bild % 16;
            _symbol.Icon = Symbole.Fuer(_zustand, SystemInformation.SmallIconSize.Width, f);
        };
        _takt.Tick += async (_, _) => await AbfragenAsync();
        _takt.Start();

        // Created with no due time, so it stays idle until an address change schedules it. Its
        // callback runs on a thread-pool thread, and any error is ignored.
        _netzwechsel = new System.Threading.Timer(_ =>
        {
            try
            {
                if (NetzDa(_zustand) && _status?.LaufwerkeWiederherstellen == true)
                    LaufwerkePruefen("Netzwechsel", TimeSpan.Zero);
            }
            catch { }
        });
        // NetworkChange meldet jeden Wechsel der Netz-Eigenschaften – erst nach einer Weile prüfen,
        // damit das neue Netz seine Anschrift hat.
        System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged += _adresseGeaendert = (_, _) =>
        {
            // Each change restarts the 15-second wait, and the infinite period keeps it one-shot.
            // A burst of changes therefore leads to a single check, 15 seconds after the last
            // change.
            try { _netzwechsel.Change(TimeSpan.FromSeconds(15), System.Threading.Timeout.InfiniteTimeSpan); }
            catch { }
        };
        Microsoft.Win32.SystemEvents.SessionSwitch += _sitzungGewechselt = (_, e) =>
        {
            // Only logon and unlock count, and only with a usable network and drive restoring
            // switched on.
            if (e.Reason is Microsoft.Win32.SessionSwitchReason.SessionLogon or Microsoft.Win32.SessionSwitchReason.SessionUnlock
                && NetzDa(_zustand) && _status?.LaufwerkeWiederherstellen == true)
                LaufwerkePruefen("Entsperren", TimeSpan.FromSeconds(5));
        };
        // Polls once right away instead of waiting 3 s for the first tick.
        _ = AbfragenAsync();
    }

    private async Task AbfragenAsync()
    {
        if (_abfrageLaeuft) return;
        _abfrageLaeuft = true;
        try
        {
            Uebernehmen(await PipeClient.SendenAsync(PipeBefehl.Status));
        }
        finally
        {
            // The flag is cleared even when the pipe call throws; without this, every later tick
            // would return at once.
            _abfrageLaeuft = false;
        }
    }

    private async Task BefehlAsync(PipeBefehl b)
    {
        PipeAntwort a = await PipeClient.SendenAsync(b);
        Uebernehmen(a);
        if (a.Fehler is not null)
            Hinweis("TALLAVIK Secure VPN", a.Fehler, ToolTipIcon.Warning);
        else if (b == PipeBefehl.NeuVerbinden)
            Hinweis("TALLAVIK Secure VPN", "Die Verbindung wird neu aufgebaut.", ToolTipIcon.Info);

        // Der neue Zustand braucht einen Moment; danach nachfragen, damit der Anwender sein Einschalten sieht
        _ = Task.Delay(4000).ContinueWith(_ => _fenster.BeginInvoke(async () => await AbfragenAsync()));
    }

    private void Uebernehmen(PipeAntwort a)
    {
        _status = a.Status;
        // No status means the service did not answer, which is shown as the KeinDienst state.
        TrayZustand z = a.Status?.Zustand ?? TrayZustand.KeinDienst;
        string anzeige = a.Status?.Anzeige ?? "Dienst nicht erreichbar";
        _zustand = z;
        AnimationAnpassen();
        string tipp = "TALLAVIK Secure VPN – " + anzeige;
        // Example: a 140-character text keeps its first 127 characters.
        _symbol.Text = tipp.Length <= 127 ? tipp : tipp[..127];   // NotifyIcon lehnt längere ab
        // Switching is shown only when the status allows it, and reconnect only while the tunnel
        // is on. Both are hidden while the service does not answer.
        _menuSchalter.Visible = a.Status?.DarfSchalten == true;
        _menuSchalter.Text = a.Status?.TunnelAn == true ? "Ausschalten" : "Einschalten";
        _menuNeu.Visible = a.Status?.TunnelAn == true;

        // Aktualisieren wenn es da ist, aber nie aufspringen: es läuft vom Start weg unsichtbar
        // (ein Symbol, kein Hauptfenster – und kein Fenster, das von alleine aufgeht).
        // Aktualisiert wird immer: bekommt der Anwender das Fenster zu sehen, soll die Sicht stimmen.
        _fenster.Anzeigen(a.Status, a.Status is null ? a.Fehler : null);

        _stoerungSeit = z == TrayZustand.Stoerung ? _stoerungSeit + 1 : 0;
        _supportSeit = z is TrayZustand.KeinDienst or TrayZustand.Support ? _supportSeit + 1 : 0;

        // Hints only appear on a state change, not on every poll.
        if (z != _letzterZustand)
        {
            if (z == TrayZustand.Anmeldung)
            {
                // Das Klicken auf die Meldung öffnet die Anmeldeseite statt nur das Fenster.
                _balloonUrl = a.Status?.AnmeldeUrl;
                Hinweis("Bitte im WLAN anmelden",
                    "Dieses WLAN verlangt eine Anmeldung. Klicken Sie hier, um die Anmeldeseite zu öffnen. " +
                    "Danach verbindet sich das VPN von selbst.", ToolTipIcon.Info);
            }
            else if (z is TrayZustand.Verbunden or TrayZustand.VerbundenRelay
                     && _letzterZustand is TrayZustand.Anmeldung or TrayZustand.Stoerung or TrayZustand.KeinDienst or TrayZustand.Support)
            {
                Hinweis("TALLAVIK Secure VPN", "Verbunden.", ToolTipIcon.Info);
            }
        }

        if (a.Status?.LaufwerkeWiederherstellen == true && NetzDa(z))
        {
            // Any state change in a connected state checks after 5 s, including a move from
            // Verbunden to Buero. A steady state checks again once 15 minutes have passed since
            // the last check started.
            if (z != _letzterZustand)
                LaufwerkePruefen("Verbindung", TimeSpan.FromSeconds(5));
            else if (DateTime.Now - _laufwerkeZuletzt >= LaufwerkeTakt)
                LaufwerkePruefen("regelmaessig", TimeSpan.Zero);
        }

        // Equality fires once per episode, because the counter keeps rising past 10. Example: ten
        // answers at the 3-second poll means about 30 seconds of fault.
        if (_stoerungSeit == 10)    // erst nach einer Weile, nicht bei jeder Zwischenphase
            Hinweis("VPN gestört", anzeige + ". Wir versuchen es automatisch weiter. Hilfe: " + SupportMail,
                    ToolTipIcon.Warning);
        if (_supportSeit == 10)
            Hinweis("VPN braucht Hilfe", anzeige + ". Bitte wenden Sie sich an " + SupportMail + ".",
                    ToolTipIcon.Warning);

        // Stored last, so all comparisons above see the previous state.
        _letzterZustand = z;
    }

    /// <summary>
    /// States in which the network drives are expected to be reachable.
    /// </summary>
    private static bool NetzDa(TrayZustand z) => z is TrayZustand.Verbunden or TrayZustand.Buero or TrayZustand.VerbundenRelay;

    /// <summary>Höchstens eine Prüfung zur selben Zeit; sie läuft nebenher, auf Wunsch mit Verzögerung.</summary>
    private void LaufwerkePruefen(string anlass, TimeSpan verzoegerung)
    {
        if (File.Exists(WaechterSkript))
        {
            if (!_waechterGemeldet)
            {
                _waechterGemeldet = true;
                _laufwerkeLog.Schreiben($"Laufwerke ({anlass}): Laufwerk-Waechter ist eingerichtet ({WaechterSkript}) - Client prueft nicht");
            }
            return;
        }
        // Reset here so the notice is logged again if the script comes back.
        _waechterGemeldet = false;
        // Exchange returns the old value; 1 means a check is already running, so this call does
        // nothing.
        if (Interlocked.Exchange(ref _laufwerkeLaeuftZahl, 1) == 1) return;
        // Stamped before any delay, so the 15-minute interval counts from the start of the check.
        _laufwerkeZuletzt = DateTime.Now;
        _ = Task.Run(async () =>
        {
            try
            {
                if (verzoegerung > TimeSpan.Zero) await Task.Delay(verzoegerung);
                // The last argument is true for every trigger except the periodic one.
                await _laufwerke.PruefenAsync(anlass, CancellationToken.None, anlass != "regelmaessig");
            }
            catch { }
            finally { Interlocked.Exchange(ref _laufwerkeLaeuftZahl, 0); }
        });
    }

    internal static string LaufwerkProtokoll()
    {
        string ordner = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                     "TALLAVIK", "SecureVPN");
        // Errors are ignored and the path is returned anyway.
        try { Directory.CreateDirectory(ordner); } catch { }
        return Path.Combine(ordner, "laufwerke.log");
    }

    private void AnimationAnpassen()
    {
        // A running animation is left alone, so repeated answers in the same state do not restart
        // it at frame 0. A single-frame state stops the animation and sets the static icon.
        if (Symbole.Bilder(_zustand) > 1)
        { if (!_animation.Enabled) { _bild = 0; _animation.Start(); } }
        else { _animation.Stop(); _symbol.Icon = Symbole.Fuer(_zustand, SystemInformation.SmallIconSize.Width); }
    }

    private void Hinweis(string titel, string text, ToolTipIcon art)
    {
        // The login hint keeps the URL that Uebernehmen set just before; every other hint drops
        // it, so a click opens the window instead.
        if (art != ToolTipIcon.Info || titel != "Bitte im WLAN anmelden") _balloonUrl = null;
        _symbol.ShowBalloonTip(8000, titel, text, art);
    }

    private void Hilfe() => Oeffnen(TallavikKontakt.HilfeUrl);

    private async void Support()
    {
        PipeAntwort a = await PipeClient.SendenAsync(PipeBefehl.Diagnose);
        // The body falls back to the error text, then to nothing.
        string text = "Bitte beschreiben Sie kurz, was nicht funktioniert:\n\n\n---\n" + (a.Text ?? a.Fehler ?? "");
        // Example: a 2000-character text keeps its first 1500 characters plus an ellipsis line;
        // escaping can lengthen it further.
        if (text.Length > 1500) text = text[..1500] + "\n…";   // einige Mailprogramme kappen lange Adressen wortlos
        // The subject carries the machine name; both parts are escaped so that spaces, line breaks
        // and & survive in the link.
        string mail = "mailto:" + SupportMail + "?subject=" + Uri.EscapeDataString("TALLAVIK Secure VPN – " + Environment.MachineName)
                    + "&body=" + Uri.EscapeDataString(text);
        Oeffnen(mail);
    }

    private async Task DiagnoseKopierenAsync()
    {
        PipeAntwort a = await PipeClient.SendenAsync(PipeBefehl.Diagnose);
        try { Clipboard.SetText(a.Text ?? a.Fehler ?? "keine Daten"); }
        catch (System.Runtime.InteropServices.ExternalException ex)
        {
            // Ein anderes Programm hält die Zwischenablage offen.
            Hinweis("TALLAVIK Secure VPN", "Zwischenablage nicht verfügbar: " + ex.Message, ToolTipIcon.Warning);
            return;
        }
        Hinweis("TALLAVIK Secure VPN", "Diagnose in die Zwischenablage kopiert. Sie können sie in eine E-Mail an den Support einfügen.", ToolTipIcon.Info);
    }

    private static void Ueber()
    {
        MessageBox.Show("TALLAVIK Secure VPN 0.3.12\n\nTALLAVIK GmbH\nSupport: " + SupportMail +
            "\n\nNutzt WireGuard®. „WireGuard“ ist eine eingetragene Marke von Jason A. Donenfeld.\n" +
            "Enthält wireguard-windows (MIT-Lizenz) und WireGuardNT (WireGuard LLC).", "Über TALLAVIK Secure VPN",
            MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private static void EinstellungenOeffnen()
    {
        try
        {
            // runas: die Einstellungen brauchen Administratorrechte. Abgebrochene UAC-Abfrage: schweigt.
            Process.Start(new ProcessStartInfo(Environment.ProcessPath!, "--einstellungen")
                { UseShellExecute = true, Verb = "runas" });
        }
        catch (Win32Exception) { }
    }

    private static void Oeffnen(string ziel)
    {
        // Used for both web links and mailto links; any error, such as no handler for the link, is
        // swallowed.
        try { Process.Start(new ProcessStartInfo(ziel) { UseShellExecute = true }); } catch { }
    }

    protected override void Dispose(bool disposing)
    {
        // The icon is hidden before it is disposed, so it leaves the notification area.
        if (disposing) { _symbol.Visible = false; _symbol.Dispose(); _takt.Dispose(); _animation.Dispose(); _fenster.Dispose(); }
        if (disposing)
        {
            // Removes the same delegate instances that were stored when subscribing. The timer is
            // disposed afterwards; a late address change that hits the disposed timer is caught in
            // the handler.
            System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged -= _adresseGeaendert;
            Microsoft.Win32.SystemEvents.SessionSwitch -= _sitzungGewechselt;
            _netzwechsel.Dispose();
        }
        base.Dispose(disposing);
    }
}
