/*
 * Edits the client's configuration file in a window with six pages, of which exactly one at a time
 * sits in the scrolling content panel. The constructor builds every page once, then Laden reads
 * the file into _k and fills the shared fields, and only then is page 0 shown. AusFormular turns
 * the fields back into a Konfiguration by cloning _k through JSON and overwriting what the form
 * edits, so values the form does not show and tunnels after the first are carried along. Speichern
 * validates that result, asks before overwriting a file changed since loading, and writes it
 * atomically. Office-detection rules live in _regeln and are edited one at a time through one set
 * of shared fields; RegelZeigen copies a rule into them, RegelSichern copies them back, and the
 * flags _ladeRegel and _zeigeRegel silence change handlers while this copying runs. The JSON page
 * mirrors the form in both directions.
 */
using System.Text.Json;
using Tallavik.SecureVpn.Core;

namespace Tallavik.SecureVpn.Tray;

/// <summary>
/// Das Verwaltungsfenster der Client-Konfiguration. Bewusst ohne Designer:
/// links die Liste der Bereiche, rechts der Inhalt, unten „Speichern“.
/// </summary>
internal sealed partial class EinstellungenFenster : Form
{
    /// <summary>
    /// Common content width: groups, page subtitles, hint labels and the JSON card all use it, so
    /// every page lines up on the same column.
    /// </summary>
    private const int InhaltBreite = 680;

    /// <summary>
    /// Left page list; its Aktuell index is a position in _seiten, so the entries must stay in the
    /// same order as the pages.
    /// </summary>
    private readonly Navigation _nav;
    /// <summary>
    /// Holds only the page being shown; SeiteZeigen clears it and inserts the next page.
    /// </summary>
    private readonly Panel _inhalt;
    /// <summary>
    /// Pages in navigation order, built once and kept, so field values stay put while the user
    /// switches pages.
    /// </summary>
    private readonly List<Control> _seiten = new();
    /// <summary>
    /// Footer status line, written only through Meldung.
    /// </summary>
    private readonly Label _meldung;

    /// <summary>
    /// Last loaded, imported or saved configuration. AusFormular uses it as the base copy, so
    /// values the form does not edit and any tunnels after the first come from here.
    /// </summary>
    private Konfiguration _k = new();
    /// <summary>
    /// UTC last-write time of the config file when it was last read or written here, or
    /// DateTime.MinValue when there was no file. Speichern compares it with the file's current time
    /// to notice outside changes.
    /// </summary>
    private DateTime _geladenStand;

    // ── Bereich „Büro-Erkennung“ ────────────────────────────────────
    private readonly List<RegelFelder> _regeln = new();
    /// <summary>
    /// True while the rule selector is refilled from code; the selector's change handler then
    /// returns at once, so setting Teile or Gewaehlt neither saves nor redisplays a rule halfway
    /// through.
    /// </summary>
    private bool _ladeRegel;

    /// <summary>
    /// The fields below each map to one configuration value; AusFormular reads them back and
    /// validates the numeric ones there.
    /// </summary>
    private readonly Feld _kunde = new(300);
    /// <summary>
    /// Index 0 is standard mode, index 1 automatic; AusFormular maps 1 to Modus.Auto and anything
    /// else to Modus.Standard.
    /// </summary>
    private readonly Umschalter _modus = new(new[] { "Standard", "Automatisch" });
    private readonly Schalter _darfSchalten = new("");
    private readonly Schalter _laufwerke = new("");
    /// <summary>
    /// Index 1 is written as the string "an", any other index as "aus".
    /// </summary>
    private readonly Umschalter _startZustand = new(new[] { "Aus", "An" });
    private readonly Feld _intervall = new(90);
    private readonly Feld _tunnelName = new(220, false, true);
    private readonly Label _tunnelDatei = Hinweis("");
    private readonly Schalter _portAktiv = new("");
    private readonly Feld _port = new(90);
    private readonly Feld _pruefHost = new(200, false, true);
    private readonly Feld _pruefPort = new(80);
    private readonly Feld _handshake = new(90);
    private readonly Feld _sperre = new(90);
    private readonly Schalter _neuAufloesen = new("");
    private readonly Feld _nrptNs = new(300, false, true);
    private readonly Feld _nrptSrv = new(300, false, true);
    /// <summary>
    /// Rule selector; it starts empty and gets its entries from _regeln in RegelListeAktualisieren
    /// and RegelSichern.
    /// </summary>
    private readonly Umschalter _regelWahl = new(Array.Empty<string>());

    private readonly Feld _pruefUrl = new(320, false, true);
    private readonly Feld _pruefErwartet = new(320, false, true);
    private readonly Feld _webhook = new(320, false, true);
    private readonly Feld _lizenzSchluessel = new(320, false, true);
    private readonly Feld _lizenzServer = new(320, false, true);
    private readonly Label _testSchluessel = Hinweis("");
    private readonly TextBox _json = new()
    {
        Multiline = true,
        ScrollBars = ScrollBars.Both,
        WordWrap = false,
        BorderStyle = BorderStyle.None,
        Font = Schrift.MonoKlein,
        BackColor = Color.White,
        ForeColor = Farbe.Text,
    };
    /// <summary>
    /// Index of the rule whose values currently sit in the rule fields, or -1 for none. When the
    /// selector changes, Gewaehlt already points at the new rule, so this is the only record of
    /// where the edited values belong.
    /// </summary>
    private int _letzteAuswahl = -1;

    public EinstellungenFenster()
    {
        // The six entries match the six pages added to _seiten below, position for position.
        _nav = new Navigation(new[]
        {
            (Sym.Einstellungen, "Allgemein"),
            ("\uE774", "Tunnel"),
            ("\uE80F", "Büro-Erkennung"),
            ("\uE9D9", "Prüfung und Meldung"),
            (Sym.Schluessel, "Lizenz"),
            ("\uE943", "JSON (Experten)"),
        });

        _inhalt = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Farbe.InhaltFlaeche };
        _meldung = new Label
        {
            AutoSize = false,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            Font = Schrift.Klein,
            ForeColor = Farbe.Text2,
            UseMnemonic = false,
        };

        Fenster.Modern(this, "TALLAVIK Secure VPN – Einstellungen", 980, 760, false);
        // When the window first appears, keyboard focus goes to the page list rather than to the
        // first text field.
        Shown += (_, _) => ActiveControl = _nav;
        MinimumSize = new Size(900, 560);
        // Falls back to the tray symbol for the off state; if that fails, the exception is
        // swallowed and the window keeps no icon of its own.
        if (Icon == null)
            try { Icon = Symbole.Fuer(TrayZustand.Aus); } catch { }

        // Pages are built before the event handlers are attached and before Laden, so filling the
        // fields in Laden already runs through the handlers below.
        _seiten.Add(AllgemeinSeite());
        _seiten.Add(TunnelSeite());
        _seiten.Add(BueroSeite());
        _seiten.Add(Seite("Prüfung und Meldung",
            "Wie der Client freies Internet erkennt und wohin er Störungen meldet.",
            Gruppe(g =>
            {
                g.Zeile("\uE774", "Internet-Prüfseite",
                    "Muss ohne Anmeldeseite genau die erwartete Antwort liefern.", _pruefUrl);
                g.Zeile("\uE73E", "Erwartete Antwort", null, _pruefErwartet);
                g.Zeile("\uE715", "Webhook für Meldungen",
                    "Neustarts, Störungen, Lizenz-Hinweise. Leer = keine Meldungen.", _webhook);
            })));
        _seiten.Add(Seite("Lizenz",
            "Ohne gültige Lizenz baut der Client keinen Tunnel auf. Ohne Kundenschlüssel "
            + "läuft er 30 Tage zum Testen.",
            Gruppe(g =>
            {
                g.Zeile(Sym.Schluessel, "Kundenschlüssel",
                    "Für alle Geräte eines Kunden gleich. Leer = Testzeitraum, der Schlüssel wird automatisch vergeben.",
                    _lizenzSchluessel);
                g.Zeile("\uE7B7", "Testschlüssel",
                    "Bei der Bestellung angeben. Er gilt nach dem Kauf weiter, "
                    + "Sie geben nichts neu ein.", _testSchluessel);
                g.Zeile("\uE774", "Lizenzserver", "Standard: https://lizenz.example/", _lizenzServer);
            })));
        _seiten.Add(JsonSeite());

        // The content panel fills whatever the footer, docked at the bottom, leaves free; the
        // navigation sits beside this combined panel.
        var oben = new Panel { Dock = DockStyle.Fill, BackColor = Farbe.InhaltFlaeche };
        oben.Controls.Add(_inhalt);
        oben.Controls.Add(Fuss());
        Controls.Add(oben);
        Controls.Add(_nav);

        // A selection in the list only shows the page; SeiteZeigen also moves the list when pages
        // are switched from code.
        _nav.Gewechselt += (_, _) => SeiteZeigen(_nav.Aktuell);
        _modus.Gewechselt += (_, _) =>
        {
            // The two standard-only options are enabled only while index 0 is chosen; in automatic
            // mode they are greyed out, but AusFormular still writes their values.
            _darfSchalten.Enabled = _startZustand.Enabled = _modus.Gewaehlt == 0;
        };
        // The port field is editable only while the override is on; with it off AusFormular writes
        // a null port.
        _portAktiv.CheckedChanged += (_, _) => _port.Enabled = _portAktiv.Checked;
        // Every change to the tunnel name refreshes the file status line under the connection
        // group.
        _tunnelName.Box.TextChanged += (_, _) => TunnelDateiAnzeigen();
        _regelWahl.Gewechselt += (_, _) =>
        {
            // Ignores changes made from code while _ladeRegel is set.
            if (_ladeRegel) return;
            // Saves into the rule that was shown, not the one just chosen. Example: switching from
            // rule 0 to rule 2 calls RegelSichern(0), then RegelZeigen loads rule 2 and sets
            // _letzteAuswahl to 2.
            RegelSichern(_letzteAuswahl);
            RegelZeigen();
        };

        // Laden fills _k and all fields before the first page becomes visible.
        Laden();
        SeiteZeigen(0);
    }

    private Control Fuss()
    {
        // Footer: the message label fills the left side and the two buttons are docked on the
        // right.
        var fuss = new FussLeiste
        {
            Dock = DockStyle.Bottom,
            Height = 84,
            Padding = new Padding(32, 20, 24, 20),
            BackColor = Farbe.InhaltFlaeche,
        };

        var knoepfe = new FlowLayoutPanel
        {
            Dock = DockStyle.Right,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            BackColor = Farbe.InhaltFlaeche,
        };
        var zu = new Knopf("Schließen", KnopfArt.Normal) { Margin = new Padding(8, 0, 0, 0) };
        zu.Click += (_, _) => Close();
        var sichern = new Knopf("Speichern", KnopfArt.Haupt) { Margin = new Padding(8, 0, 0, 0) };
        sichern.Click += (_, _) => Speichern();
        knoepfe.Controls.Add(zu);
        knoepfe.Controls.Add(sichern);

        fuss.Controls.Add(_meldung);
        fuss.Controls.Add(knoepfe);
        // Makes the Enter key in the window trigger Speichern.
        AcceptButton = sichern;
        return fuss;
    }

    private void SeiteZeigen(int i)
    {
        // Requesting the page that is already shown does nothing, so its scroll position and
        // content stay as they are.
        if (_seiten[i] == _inhalt.Controls.Cast<Control>().FirstOrDefault()) return;
        // Keeps the list highlight in step when pages are switched from code, as the constructor
        // and SeitenAlsBild do.
        if (_nav.Aktuell != i) _nav.Aktuell = i;
        // Die JSON-Seite spiegelt das Formular; dort landet alter Text = Müll.
        if (_seiten[i] is { Tag: "json" }) JsonAusFormular();
        // Layout is suspended during the swap; the scroll position is reset and the page placed at
        // the origin, so every page opens at its top.
        _inhalt.SuspendLayout();
        _inhalt.Controls.Clear();
        _inhalt.AutoScrollPosition = Point.Empty;
        _seiten[i].Location = Point.Empty;
        _inhalt.Controls.Add(_seiten[i]);
        _inhalt.ResumeLayout();
    }

    // ── JSON-Seite ──────────────────────────────────────────────────

    private Control JsonSeite()
    {
        // The card is 420 high; the text box below starts at 10 and is 400 high, leaving 10 pixels
        // under it.
        var karte = new Karte { Width = InhaltBreite, Height = 420, Padding = new Padding(0), Margin = new Padding(0, 0, 0, 12) };
        // The text box is 656 wide inside the card of width InhaltBreite (680), with a 14-pixel left
        // inset.
        _json.SetBounds(14, 10, 656, 400);
        karte.Controls.Add(_json);

        var knoepfe = new FlowLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = false,
            Margin = Padding.Empty,
            BackColor = Farbe.InhaltFlaeche,
        };
        // Overwrites the text with the current form content and drops any text edits that were not
        // applied.
        knoepfe.Controls.Add(KnopfMit("Aus Formular erzeugen", "\uE72C", (_, _) => JsonAusFormular()));
        // Parses the text and replaces both _k and the form with it; nothing goes to disk until
        // Speichern.
        knoepfe.Controls.Add(KnopfMit("Ins Formular übernehmen", "\uE8AD", (_, _) => JsonInsFormular()));

        var s = Seite("JSON (Experten)",
            "Dieselbe config.json, die NetLock verteilt. "
            + "Felder, die das Formular nicht kennt, bleiben erhalten.", karte, knoepfe);
        // The "json" tag makes SeiteZeigen regenerate the text from the form on every visit, so
        // edits that were not applied are lost when the user leaves the page and comes back.
        s.Tag = "json";
        return s;
    }

    /// <summary>
    /// The 15–3600 range named in the hint is the same range that Zahl enforces in AusFormular.
    /// </summary>
    private Control AllgemeinSeite() => Seite("Allgemein",
        "Wie sich der Client verhält und was Benutzer selbst schalten dürfen.",
        Gruppe(g =>
        {
            g.Zeile("\uE77B", "Kunde", "Erscheint in Status und Meldungen.", _kunde);
            g.Zeile("\uE8AB", "Betriebsart", "Standard: Benutzer schalten selbst. Automatisch: "
                + "im Büro aus, unterwegs an.", _modus);
            g.Zeile("\uE7EF", "Benutzer dürfen schalten",
                "Auch ohne Adminrechte ein- und ausschalten (nur Standard).", _darfSchalten);
            g.Zeile("\uE7E8", "Startzustand", "Nach dem Hochfahren (nur Standard).", _startZustand);
            g.Zeile("\uE916", "Prüfung alle", "Sekunden zwischen zwei Durchläufen (15–3600).", MitEinheit(_intervall, "Sekunden"));
            g.Zeile(Sym.Datei, "Netzlaufwerke wiederherstellen",
                "Nach dem Verbinden die gespeicherten Laufwerke des Benutzers neu verbinden "
                + "und gestörte reparieren (Fehler 85).", _laufwerke);
        }));

    private Control TunnelSeite()
    {
        // Import writes the chosen file into the input folder and fills the tunnel name and, where
        // possible, the port.
        var import = new Knopf("Datei importieren …", KnopfArt.Normal, Sym.Datei, false);
        // Eine unlesbare Datei oder ein nicht beschreibbarer Eingang wird unten gemeldet.
        import.Click += (_, _) => { try { Importieren(); } catch (Exception ex) { Meldung("Import gescheitert: " + ex.Message, fehler: true); } };

        // Row with the tunnel name field and the import button side by side.
        var name = new FlowLayoutPanel
        {
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false,
            Margin = Padding.Empty, BackColor = Color.White,
        };
        _tunnelName.Margin = new Padding(0, 0, 8, 0);
        name.Controls.Add(_tunnelName);
        name.Controls.Add(import);

        // Row with the override checkbox followed by the port field it enables.
        var port = new FlowLayoutPanel
        {
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false,
            Margin = Padding.Empty, BackColor = Color.White,
        };
        _portAktiv.Margin = new Padding(0, 4, 8, 0);
        port.Controls.Add(_portAktiv);
        port.Controls.Add(_port);

        // Row with the check host, a small "Port" label and the check port.
        var ziel = new FlowLayoutPanel
        {
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false,
            Margin = Padding.Empty, BackColor = Color.White,
        };
        _pruefHost.Margin = new Padding(0, 0, 8, 0);
        ziel.Controls.Add(_pruefHost);
        ziel.Controls.Add(Klein("Port", 8));
        ziel.Controls.Add(_pruefPort);

        return Seite("Tunnel", "WireGuard-Verbindung, Wächter und Namensauflösung über den Tunnel.",
            Abschnitt("Verbindung"),
            Gruppe(g =>
            {
                g.Zeile("\uE774", "Tunnelname", "Datei wird verschlüsselt gespeichert, der Klartext gelöscht.", name);
                g.Zeile("\uE968", "Endpunkt-Port", "Aus: Port aus der Datei. Standard für neue Tunnel: 443.", port);
            }),
            _tunnelDatei,
            Abschnitt("Wächter"),
            Gruppe(g =>
            {
                g.Zeile("\uE9D9", "Prüfziel", "Server im Büro, der über den Tunnel antwortet (z. B. DC, Port 445).", ziel);
                // The lower bound of 150 in the hint matches the minimum that Zahl checks for this
                // field.
                g.Zeile("\uE916", "Handshake höchstens", "Älter: Verbindung prüfen, notfalls neu starten (ab 150).", MitEinheit(_handshake, "Sekunden"));
                g.Zeile("\uE72C", "Neustart höchstens alle", "Schutz vor Neustart-Schleifen.", MitEinheit(_sperre, "Minuten"));
                g.Zeile("\uE895", "Endpunkt neu auflösen", "Für Gegenstellen mit wechselnder IP (DynDNS).", _neuAufloesen);
            }),
            Abschnitt("Namensauflösung (NRPT)"),
            Gruppe(g =>
            {
                // Domains and servers are split by Liste, so commas, semicolons and line breaks
                // all separate entries.
                g.Zeile("\uE774", "Domänen", "Mit Komma trennen, z. B. .firma.de, firma.de", _nrptNs);
                g.Zeile("\uE968", "DNS-Server", "Gilt nur, solange der Tunnel steht.", _nrptSrv);
            }));
    }

    private Control BueroSeite()
    {
        // Regeln verwalten.
        var leiste = new FlowLayoutPanel
        {
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = false, Margin = new Padding(0, 12, 0, 16), BackColor = Farbe.InhaltFlaeche,
        };
        // Saves the shown rule first, then appends a rule named after the new count and selects
        // it. Example: with two rules the new one is "Regel 3" at index 2.
        leiste.Controls.Add(KnopfMit("Neue Regel", "\uE710", (_, _) =>
        {
            RegelSichern();
            _regeln.Add(new RegelFelder { Name = $"Regel {_regeln.Count + 1}" });
            RegelListeAktualisieren(_regeln.Count - 1);
        }));
        // Takes a snapshot of the current network and adds a complete rule built from it.
        leiste.Controls.Add(KnopfMit("Aus aktuellem Netz", "\uE701", (_, _) => NetzUebernehmen()));
        var regelLoeschen = KnopfMit("Regel löschen", "\uE74D", (_, _) => RegelLoeschen());
        // Buttons in _regelKnoepfe are disabled by RegelZeigen whenever no rule is shown; "Neue
        // Regel", "Aus aktuellem Netz" and "Jetzt prüfen" stay enabled.
        _regelKnoepfe.Add(regelLoeschen);
        leiste.Controls.Add(regelLoeschen);
        // Errors inside the check are caught within JetztPruefenAsync, so this async handler does
        // not throw.
        leiste.Controls.Add(KnopfMit("Jetzt prüfen", "\uE73E", async (_, _) => await JetztPruefenAsync()));
        var holen = new Knopf("Fingerabdruck holen", KnopfArt.Normal, "\uE928", false);
        // The button itself is passed in so it can stay disabled while the fetch runs.
        holen.Click += async (_, _) => await FingerabdruckHolenAsync(holen);
        _tipp.SetToolTip(holen, "Zertifikat des Geräts ansehen und merken. "
            + "Leeres Feld: das Gateway (meist die Firewall) wird eingetragen.");
        _regelKnoepfe.Add(holen);
        var leuchtZeile = new FlowLayoutPanel
        {
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false,
            Margin = Padding.Empty, BackColor = Color.White,
        };
        // Row with the beacon address and the fingerprint button.
        _rLtAdresse.Margin = new Padding(0, 0, 8, 0);
        leuchtZeile.Controls.Add(_rLtAdresse);
        leuchtZeile.Controls.Add(holen);
        // Typing in the address updates only the status text; nothing is stored in the rule until
        // RegelSichern.
        _rLtAdresse.Box.TextChanged += (_, _) => LeuchtturmAdresseGeaendert();

        return Seite("Büro-Erkennung",
            "Büro = mindestens eine Regel trifft zu. In einer Regel müssen alle ausgefüllten "
            + "Felder passen, in einem Feld genügt ein Eintrag (einer je Zeile). "
            + "Alles andere gilt als unterwegs. „Übernehmen“ trägt den Wert des Netzes ein, "
            + "in dem das Gerät gerade ist.",
            Abschnitt("Regeln"), _regelWahl, _keineRegel, leiste,
            Gruppe(g =>
            {
                g.Zeile("\uE8AC", "Name", null, _rName);
                g.Zeile("\uE968", "IP-Netze", "z. B. 192.168.203.0/24", MitUebernehmen(
                    _rNetze, RegelVorschlag.Netze, "IP-Netz", "Keine Netzwerkkarte mit Gateway gefunden."));
                g.Zeile("\uE774", "DNS-Suffixe", "vom DHCP des Büros, z. B. firma.de", MitUebernehmen(
                    _rSuffixe, RegelVorschlag.Suffixe, "DNS-Suffix", "Das aktuelle Netz liefert kein DNS-Suffix."));
                g.Zeile("\uE839", "Gateway-MACs", "Firewall im Büro", MitUebernehmen(
                    _rMacs, RegelVorschlag.Macs, "Gateway-MAC", "Die MAC des Gateways ist nicht ermittelbar."));
                g.Zeile("\uE701", "WLAN-Namen", "SSID des Büro-WLANs", MitUebernehmen(
                    _rSsids, RegelVorschlag.Ssids, "WLAN-Name", "Kein WLAN-Name: Das Gerät ist nicht per WLAN verbunden."));
                g.Zeile("\uE928", "Leuchtturm", "Gerät im Büro mit Weboberfläche, sehr zuverlässig.", leuchtZeile);
            }),
            _rLtStatus, _rHinweis);
    }

    /// <summary>
    /// Shown in place of the selector while _regeln is empty.
    /// </summary>
    private readonly Label _keineRegel = Hinweis("Noch keine Regel. Im Modus „Automatisch“ wird mindestens eine gebraucht.");

    /// <summary>
    /// -1 whenever there are no rules, whatever the selector reports; otherwise the selector's
    /// index.
    /// </summary>
    private int GewaehlteRegel => _regeln.Count == 0 ? -1 : _regelWahl.Gewaehlt;

    /// <summary>
    /// One set of fields shared by all rules; the multi-line fields hold one entry per line.
    /// </summary>
    private readonly Feld _rName = new(260);
    private readonly FeldMehrzeilig _rNetze = new(220, 58);
    private readonly FeldMehrzeilig _rSuffixe = new(220, 58);
    private readonly FeldMehrzeilig _rMacs = new(220, 58);
    private readonly FeldMehrzeilig _rSsids = new(220, 58, false);
    private readonly Feld _rLtAdresse = new(200, false, true);
    private readonly Label _rLtStatus = Hinweis();
    private readonly Label _rHinweis = Hinweis();
    /// <summary>
    /// Per-rule buttons that are enabled only while a rule is shown.
    /// </summary>
    private readonly List<Control> _regelKnoepfe = new();
    /// <summary>
    /// One tooltip component serves several buttons.
    /// </summary>
    private readonly ToolTip _tipp = new();

    /// <summary>
    /// A blank or whitespace-only name is shown as "(ohne Namen)" in the selector only; the stored
    /// name is left unchanged.
    /// </summary>
    private static string RegelName(RegelFelder r) => string.IsNullOrWhiteSpace(r.Name) ? "(ohne Namen)" : r.Name;

    /// <summary>
    /// Does not save the fields. Callers save first (new rule, rule from network) or discard on
    /// purpose (delete sets _letzteAuswahl to -1) before the fields are overwritten.
    /// </summary>
    private void RegelListeAktualisieren(int auswahl)
    {
        _ladeRegel = true;
        _regelWahl.Teile = _regeln.Select(RegelName).ToArray();
        // An index out of range, such as -1 after deleting the last rule, leaves the selection as
        // Teile left it.
        if (auswahl >= 0 && auswahl < _regeln.Count) _regelWahl.Gewaehlt = auswahl;
        _regelWahl.Visible = _regeln.Count > 0;
        _keineRegel.Visible = _regeln.Count == 0;
        _ladeRegel = false;
        RegelZeigen();
    }

    private void RegelZeigen()
    {
        // Records which rule now occupies the fields, for the next save.
        _letzteAuswahl = GewaehlteRegel;
        var r = _letzteAuswahl >= 0 ? _regeln[_letzteAuswahl] : null;
        // With no rule shown, every rule field and per-rule button is disabled.
        foreach (var k in new Control[] { _rName, _rNetze, _rSuffixe, _rMacs, _rSsids, _rLtAdresse }.Concat(_regelKnoepfe))
            k.Enabled = r != null;

        // Suppresses LeuchtturmAdresseGeaendert while the address field is filled from the stored
        // rule.
        _zeigeRegel = true;
        _rName.Text = r?.Name ?? "";
        // Each list is shown one entry per line; a null list shows as an empty field.
        _rNetze.Text = string.Join(Environment.NewLine, r?.Ipv4Netze ?? new List<string>());
        _rSuffixe.Text = string.Join(Environment.NewLine, r?.DnsSuffixe ?? new List<string>());
        _rMacs.Text = string.Join(Environment.NewLine, r?.GatewayMacs ?? new List<string>());
        _rSsids.Text = string.Join(Environment.NewLine, r?.Ssids ?? new List<string>());
        _rLtAdresse.Text = r?.LeuchtturmAdresse ?? "";
        _zeigeRegel = false;
        // Status and hints come from the stored rule, not from the field text.
        LeuchtturmStatusZeigen(r);
        HinweiseZeigen(r);
    }

    private bool _zeigeRegel;

    /// <summary>
    /// Follows _letzteAuswahl, the rule whose values are displayed, rather than the selector; null
    /// after a deletion has set it to -1 or when it is out of range.
    /// </summary>
    private RegelFelder? AktuelleRegel()
        => _letzteAuswahl < 0 || _letzteAuswahl >= _regeln.Count ? null : _regeln[_letzteAuswahl];

    private void HinweiseZeigen(RegelFelder? r)
    {
        // The rule's warnings appear one per line, in the warning colour; the label is hidden when
        // there are none.
        _rHinweis.Text = r == null ? ""
            : string.Join(Environment.NewLine, r.Hinweise());
        _rHinweis.ForeColor = Farbe.Achtung;
        _rHinweis.Visible = _rHinweis.Text.Length > 0;
    }

    private void LeuchtturmStatusZeigen(RegelFelder? r)
    {
        // Without a stored beacon the instruction text is shown. With one, its stored description
        // is shown, in the error colour only when HatMerkmal is false; Stil.Ok is never chosen
        // here.
        var l = r?.Leuchtturm;
        LtStatus(
            l != null
                ? LeuchtturmBewertung.Gespeichert(l)
                : "Leuchtturm (optional, sehr zuverlässig): IP oder Name eines Geräts im Büro "
                  + "mit Weboberfläche (meist die Firewall) eintragen und "
                  + "„Fingerabdruck holen“ klicken.",
            l is not { HatMerkmal: false } ? Stil.Normal : Stil.Fehler);
    }

    private void LtStatus(string text, Stil stil)
    {
        _rLtStatus.Text = text;
        // Ok, Fehler and Normal each map to their own colour; Normal uses the secondary text
        // colour.
        _rLtStatus.ForeColor = stil == Stil.Ok ? Farbe.Gut : stil == Stil.Fehler ? Farbe.Fehler : Farbe.Text2;
    }

    /// <summary>Die Adresse meint ein anderes Gerät als die zuletzt geholte – neu holen.</summary>
    private void LeuchtturmAdresseGeaendert()
    {
        // Does nothing while RegelZeigen fills the field or when no rule is displayed.
        if (_zeigeRegel || AktuelleRegel() is not { } r) return;
        var adresse = _rLtAdresse.Text.Trim();
        if (adresse == r.LeuchtturmAdresse) { LeuchtturmStatusZeigen(r); return; }

        // An empty field is reported as removal in the normal colour; any other new address asks
        // for a new fetch in the error colour.
        LtStatus(adresse.Length == 0
                ? "Leuchtturm wird entfernt."
                : "Adresse geändert: bitte „Fingerabdruck holen“ klicken.",
            adresse.Length == 0 ? Stil.Normal : Stil.Fehler);
    }

    /// <summary>
    /// Ruft das Zertifikat des Leuchtturms ab und merkt Merkmal und Fingerabdruck.
    /// Leeres Feld: das Gateway aus der eigenen Netzliste wird eingetragen – im
    /// Büro ist das meist die Firewall.
    /// </summary>
    private async Task FingerabdruckHolenAsync(Button knopf)
    {
        // The rule is captured here, because the user may switch to another rule while the fetch
        // is running.
        if (AktuelleRegel() is not { } r) return;
        var adresse = _rLtAdresse.Text.Trim();
        if (adresse.Length == 0)
        {
            // With an empty field, a network snapshot supplies the gateway; without one the user
            // is asked for an address and nothing is fetched.
            if (RegelVorschlag.Gateway(new NetzSystem().Erfassen()) is not { } gateway)
            {
                LtStatus("Bitte die Adresse eintragen: IP oder Name eines Geräts im Büro, meist die Firewall.",
                    Stil.Fehler);
                return;
            }
            // Writing the field also raises its TextChanged handler before the fetch starts.
            _rLtAdresse.Text = adresse = gateway;
        }

        // Disabled so a second fetch cannot start while this one runs.
        knopf.Enabled = false;
        LtStatus("Verbinde mit " + adresse + " …", Stil.Normal);
        try
        {
            // The fetch starts on the thread pool with a five-second TimeSpan; the await resumes
            // on the window's thread, so the controls below can be touched directly.
            var antwort = await Task.Run(() => new LeuchtturmPruefer(TimeSpan.FromSeconds(5)).HolenAsync(adresse));
            // Without a certificate the explanation from the answer is shown and the rule stays
            // unchanged.
            if (antwort.Zert == null)
            {
                LtStatus(antwort.Text, Stil.Fehler);
                return;
            }

            // Stored into the captured rule even when another rule is shown by now.
            r.Leuchtturm = LeuchtturmBewertung.Vorschlag(adresse, antwort.Zert);
            // Status and hints are refreshed only if that rule is still the one displayed.
            if (ReferenceEquals(AktuelleRegel(), r))
            {
                // The trust flag of the certificate chooses between the two explanations.
                var hinweis = antwort.Zert.Vertrauenswuerdig
                    ? "Erneuerungen werden automatisch erkannt."
                    : "Erkannt wird der Schlüssel. Wird das Zertifikat mit neuem Schlüssel "
                      + "ersetzt, meldet der Client das an TALLAVIK; dann hier neu holen.";
                LtStatus("✓ " + antwort.Zert.Beschreibung(DateTime.Now) + " " + hinweis, Stil.Ok);
                HinweiseZeigen(r);
            }
            Meldung("Fingerabdruck von " + adresse + " übernommen. Bitte speichern.", fehler: false);
        }
        catch (Exception ex)
        {
            LtStatus("Abfrage gescheitert: " + ex.Message, Stil.Fehler);
        }
        finally
        {
            // Re-enabled only when a rule is displayed at this moment.
            knopf.Enabled = AktuelleRegel() != null;
        }
    }

    /// <summary>
    /// Builds a row of a multi-line field and a button that reads the current network through werte
    /// and merges the values into the field.
    /// </summary>
    private Control MitUebernehmen(FeldMehrzeilig feld, Func<NetzBild, List<string>> werte, string was, string leer)
    {
        var knopf = new Knopf("Übernehmen", KnopfArt.Normal, null, gross: false)
        {
            Margin = new Padding(8, 0, 0, 0),
        };
        knopf.Click += (_, _) =>
        {
            // Without a displayed rule the button does nothing.
            if (AktuelleRegel() == null) return;
            List<string> aus;
            // A failure to read the network ends the click with an error message.
            try { aus = werte(new NetzSystem().Erfassen()); }
            catch (Exception ex)
            {
                Meldung("Netz nicht lesbar: " + ex.Message, fehler: true);
                return;
            }
            // No values in the current network: the caller-supplied text leer is shown as an
            // error.
            if (aus.Count == 0)
            {
                Meldung(leer, fehler: true);
                return;
            }
            // liste is joined back into the field after Ergaenzen; its return value neu chooses
            // the message, and 0 reports the values as already present.
            var liste = Zeilenliste(feld.Text);
            int neu = RegelVorschlag.Ergaenzen(liste, aus);
            feld.Text = string.Join(Environment.NewLine, liste);
            // Saved into the rule at once, so the hints below reflect the merged values.
            RegelSichern();
            HinweiseZeigen(AktuelleRegel());
            Meldung(neu == 0
                    ? was + " schon eingetragen: " + string.Join(", ", aus)
                    : was + " übernommen: " + string.Join(", ", aus) + ". Bitte speichern.",
                fehler: false);
        };
        _tipp.SetToolTip(knopf, was + " aus dem Netz übernehmen, in dem das Gerät gerade ist");
        // Registered so the button is disabled whenever no rule is shown.
        _regelKnoepfe.Add(knopf);

        return new FlowLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = false,
            Margin = Padding.Empty,
            BackColor = Color.White,
            Controls = { feld, knopf },
        };
    }

    /// <summary>Übernimmt die Felder der angezeigten Regel ohne sie zu prüfen.</summary>
    private void RegelSichern(int index = -2)
    {
        // -2 means "the selected rule"; -1 cannot serve here because the selector handler passes
        // _letzteAuswahl, which is -1 when nothing should be saved.
        int i = index == -2 ? GewaehlteRegel : index;
        // Out of range, for example with no rules, nothing is saved.
        if (i < 0 || i >= _regeln.Count) return;
        var r = _regeln[i];
        r.Name = _rName.Text.Trim();
        r.Ipv4Netze = Zeilenliste(_rNetze.Text);
        r.DnsSuffixe = Zeilenliste(_rSuffixe.Text);
        r.GatewayMacs = Zeilenliste(_rMacs.Text);
        r.Ssids = Zeilenliste(_rSsids.Text);
        // The address goes through LeuchtturmAdresseSetzen rather than a plain assignment.
        r.LeuchtturmAdresseSetzen(_rLtAdresse.Text);
        // Refreshes the names in the selector after a rename and restores the selection;
        // _ladeRegel stops the change handler from saving or redisplaying a second time.
        _ladeRegel = true;
        int gewaehlt = _regelWahl.Gewaehlt;
        _regelWahl.Teile = _regeln.Select(RegelName).ToArray(); // Namen im Auswahlfeld
        _regelWahl.Gewaehlt = gewaehlt;
        _ladeRegel = false;
    }

    private void RegelLoeschen()
    {
        int i = GewaehlteRegel;
        if (i < 0) return;
        _regeln.RemoveAt(i);
        _letzteAuswahl = -1; // nicht zurückkopieren, die Regel ist weg
        // Selects the same position or the one before it. Example: deleting index 2 of three
        // leaves two, so Min(2, 1) selects index 1; deleting the only rule gives -1 and an empty
        // editor.
        RegelListeAktualisieren(Math.Min(i, _regeln.Count - 1));
    }

    private void NetzUebernehmen()
    {
        // Saves the shown rule before the list and the fields change.
        RegelSichern();
        var netz = new NetzSystem().Erfassen();
        // Also true when there are no adapters at all, so an empty snapshot gives the same
        // message.
        if (netz.Adapter.All(a => a.Gateway == null))
        {
            Meldung("Keine Netzwerkkarte mit Gateway gefunden.", fehler: true);
            return;
        }
        // The new rule is built from the snapshot and the current time and is selected as the last
        // entry.
        var regel = RegelVorschlag.AusNetz(netz, DateTime.Now);
        _regeln.Add(regel);
        RegelListeAktualisieren(_regeln.Count - 1);
        Meldung("Regel aus dem aktuellen Netz angelegt (" + netz.Kurz() + "). Bitte prüfen und speichern.",
            fehler: false);
    }

    private async Task JetztPruefenAsync()
    {
        try
        {
            // Checks the current, unsaved form; an invalid number makes AusFormular throw, which
            // is reported below.
            var k = AusFormular();
            var netz = new NetzSystem().Erfassen();
            var ergebnis = await BueroErkennung.BestimmenAsync(k, netz, new LeuchtturmPruefer(), CancellationToken.None);
            // Any place other than office or travelling is reported as "ohne Netz".
            var wo = ergebnis.Ort switch { Ort.Buero => "im Büro", Ort.Unterwegs => "unterwegs", _ => "ohne Netz" };
            Meldung($"Mit diesen Regeln ist das Gerät jetzt {wo}: {ergebnis.Begruendung}. Netz: {netz.Kurz()}",
                fehler: false);
            // A warning from the check appears in the beacon status line in the error colour.
            if (ergebnis.Warnung != null) LtStatus(ergebnis.Warnung, Stil.Fehler);
        }
        catch (Exception ex)
        {
            Meldung("Prüfung nicht möglich: " + ex.Message, fehler: true);
        }
    }

    // ── JSON-Seite ──────────────────────────────────────────────────

    private void JsonAusFormular()
    {
        // Line feeds are replaced with Environment.NewLine for the multi-line text box. If the
        // form cannot be built, the error text is written into the box itself.
        try { _json.Text = AusFormular().AlsJson().Replace("\n", Environment.NewLine); }
        catch (Exception ex) { _json.Text = "// Formular unvollständig: " + ex.Message; }
    }

    private void JsonInsFormular()
    {
        try
        {
            // If parsing throws, _k and the form stay as they were.
            var k = Konfiguration.Laden(_json.Text);
            _k = k;
            InsFormular(k);
            Meldung("JSON übernommen. Noch nicht gespeichert.", fehler: false);
        }
        catch (Exception ex) { Meldung("JSON ungültig: " + ex.Message, fehler: true); }
    }

    // ── Laden und Speichern ─────────────────────────────────────────

    private void Laden()
    {
        try
        {
            // A missing file gives the template; a file that cannot be read or parsed leads to the
            // catch below.
            _k = File.Exists(Pfade.Konfig)
                ? Konfiguration.Laden(File.ReadAllText(Pfade.Konfig))
                : NeueKonfiguration();
            // If reading failed, this line is skipped and _geladenStand keeps its previous value
            // (MinValue in the constructor), so a later save over the existing file asks for
            // confirmation.
            _geladenStand = File.Exists(Pfade.Konfig) ? File.GetLastWriteTimeUtc(Pfade.Konfig) : DateTime.MinValue;
            Meldung(File.Exists(Pfade.Konfig) ? "Geladen: " + Pfade.Konfig : "Noch keine Konfiguration – Vorlage geladen.", fehler: false);
        }
        catch (Exception ex)
        {
            _k = NeueKonfiguration();
            Meldung("config.json fehlerhaft (" + ex.Message + "). Vorlage geladen; "
                + "beim Speichern wird sie ersetzt.", fehler: true);
        }
        // The form is filled from _k in every case, including the template after an error.
        InsFormular(_k);
    }

    /// <summary>
    /// Template with one tunnel named "tallavik" on port 443; everything else keeps the defaults of
    /// Konfiguration.
    /// </summary>
    private static Konfiguration NeueKonfiguration() => new()
    {
        Tunnel = { new TunnelKonfig { Name = "tallavik", EndpunktPort = 443 } },
    };

    /// <summary>
    /// Baut die Konfiguration aus dem Formular. Die Felder, die das Formular nicht
    /// kennt, werden aus der geladenen Konfiguration übernommen – Speichern lässt
    /// sie nicht verschwinden.
    /// </summary>
    private Konfiguration AusFormular()
    {
        // Saves the shown rule first, so _regeln holds the latest edits.
        RegelSichern();
        // A JSON round trip of _k gives an independent copy, so the changes below never touch _k
        // itself.
        var k = JsonSerializer.Deserialize<Konfiguration>(_k.AlsJson(), Konfiguration.JsonOptionen)!;

        k.Kunde = _kunde.Text.Trim();
        k.Modus = _modus.Gewaehlt == 1 ? Modus.Auto : Modus.Standard;
        k.Benutzer.DarfSchalten = _darfSchalten.Checked;
        k.LaufwerkeWiederherstellen = _laufwerke.Checked;
        k.Benutzer.StartZustand = _startZustand.Gewaehlt == 1 ? "an" : "aus";
        // Zahl throws FormatException when a value is out of range; Speichern, JetztPruefenAsync
        // and JsonAusFormular each catch it and report it.
        k.PruefIntervallSek = Zahl(_intervall, 15, 3600, "Prüfung alle");

        // The first tunnel is built fresh from the form fields.
        var eintrag = new TunnelKonfig
        {
            Name = _tunnelName.Text.Trim(),
            EndpunktPort = _portAktiv.Checked ? Zahl(_port, 1, 65535, "Endpunkt-Port") : null,
            Waechter = new WaechterKonfig
            {
                Pruefziel = _pruefHost.Text.Trim().Length == 0 ? null : new Pruefziel
                {
                    Host = _pruefHost.Text.Trim(),
                    Port = Zahl(_pruefPort, 1, 65535, "Port des Prüfziels"),
                },
                HandshakeMaxSek = Zahl(_handshake, 150, 3600, "Handshake höchstens"),
                NeustartSperreMin = Zahl(_sperre, 1, 240, "Neustart höchstens alle"),
                EndpunktNeuAufloesen = _neuAufloesen.Checked,
            },
            Nrpt = Liste(_nrptNs.Text).Count == 0 ? null : new NrptKonfig
            {
                Namespace = Liste(_nrptNs.Text),
                Server = Liste(_nrptSrv.Text),
            },
        };

        k.Tunnel = new List<TunnelKonfig> { eintrag };
        // Tunnels from the second onwards are taken unchanged from _k.
        k.Tunnel.AddRange(_k.Tunnel.Skip(1)); // gestapelte Tunnel bleiben erhalten

        // Rules whose AlsRegel().Alle is empty are dropped, so a new rule left blank disappears on
        // save.
        k.Buero.Regeln = _regeln.Select(r => r.AlsRegel()).Where(r => r.Alle.Count > 0).ToList();
        k.InternetPruefung.Url = _pruefUrl.Text.Trim();
        // The expected answer is stored without trimming, so leading and trailing spaces count.
        k.InternetPruefung.Erwartet = _pruefErwartet.Text;

        k.Meldung.Webhook = _webhook.Text.Trim();
        k.Lizenz.Kundenschluessel = _lizenzSchluessel.Text.Trim();
        // An empty server field falls back to the default of a new LizenzKonfig.
        k.Lizenz.Server = _lizenzServer.Text.Trim().Length > 0
            ? _lizenzServer.Text.Trim()
            : new LizenzKonfig().Server;

        return k;
    }

    private static int Zahl(Feld f, int min, int max, string was)
    {
        // Trims, parses as int and checks inclusive bounds. Example: with 15–3600, "15" passes,
        // while "14" or "1.5" throws "Prüfung alle: bitte eine Zahl von 15 bis 3600".
        if (!int.TryParse(f.Text.Trim(), out int n) || n < min || n > max)
            throw new FormatException($"{was}: bitte eine Zahl von {min} bis {max}");
        return n;
    }

    private void Speichern()
    {
        Konfiguration k;
        // Order: build from the form, validate, check for outside changes, then write; each step
        // can end the save with a message.
        try { k = AusFormular(); }
        catch (Exception ex)
        {
            Meldung("Formular unvollständig: " + ex.Message, fehler: true);
            return;
        }
        // Every error from Pruefen is listed, separated by semicolons, and nothing is written.
        var fehler = k.Pruefen();
        if (fehler.Count > 0)
        {
            Meldung("Nicht gespeichert: " + string.Join("; ", fehler), fehler: true);
            return;
        }

        // Wurde die Datei seit dem Laden geändert (z. B. NetLock hat verteilt),
        // wird nicht still überschrieben.
        if (File.Exists(Pfade.Konfig) && File.GetLastWriteTimeUtc(Pfade.Konfig) != _geladenStand
            && MessageBox.Show(this, "config.json wurde inzwischen geändert "
                                     + "(z. B. per NetLock). Trotzdem überschreiben?",
                Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            return;

        try
        {
            // Folders are created before the atomic write. _k and _geladenStand change only after
            // the write succeeds, so the next save compares against the file written here.
            Pfade.Anlegen();
            Pfade.AtomarSchreiben(Pfade.Konfig, k.AlsJson());
            _k = k;
            _geladenStand = File.GetLastWriteTimeUtc(Pfade.Konfig);
            Meldung($"Gespeichert {DateTime.Now:HH:mm:ss}. Der Dienst übernimmt die Änderung sofort.", fehler: false);
        }
        catch (Exception ex) { Meldung("Speichern gescheitert: " + ex.Message, fehler: true); }
    }

    // ── Tunnel-Datei ────────────────────────────────────────────────

    private static IEnumerable<string> VorhandeneTunnelDateien()
    {
        // Names of the tunnel files present, with the suffix removed. Example: "buero.conf.dpapi"
        // gives "buero"; a missing folder gives an empty list.
        if (!Directory.Exists(Pfade.Tunnel)) return Enumerable.Empty<string>();
        return Directory.GetFiles(Pfade.Tunnel, "*.conf.dpapi").Select(f => Path.GetFileName(f)![..^".conf.dpapi".Length]);
    }

    private void TunnelDateiAnzeigen()
    {
        var name = _tunnelName.Text.Trim();
        // Other tunnel files exclude the current name, compared without regard to case.
        var weitere = VorhandeneTunnelDateien().Where(x => !x.Equals(name, StringComparison.OrdinalIgnoreCase)).ToList();
        // The order of checks is: invalid name, then an existing file with its local write time,
        // then the request to import.
        string t = !TunnelKonfig.NameGueltig(name)
            ? "Name ungültig (Buchstaben, Ziffern, _ = + . -, höchstens 32 Zeichen)."
            : File.Exists(Pfade.TunnelDatei(name))
                ? $"Tunnel-Datei vorhanden (verschlüsselt, Stand {File.GetLastWriteTime(Pfade.TunnelDatei(name)):dd.MM.yyyy HH:mm})."
                : "Noch keine Tunnel-Datei – bitte importieren.";
        if (weitere.Count > 0) t += " Weitere Tunnel-Dateien: " + string.Join(", ", weitere) + ".";
        _tunnelDatei.Text = t;
        // Neutral colour only when the name is valid and its file exists; otherwise the warning
        // colour.
        _tunnelDatei.ForeColor = TunnelKonfig.NameGueltig(name) && File.Exists(Pfade.TunnelDatei(name))
            ? Farbe.Text2 : Farbe.Achtung;
    }

    /// <summary>
    /// Datei prüfen und in den Eingangsordner legen – den per Dateiwächter
    /// überwachten Weg (der Dienst verschlüsselt sie und löscht den Klartext).
    /// </summary>
    private void Importieren()
    {
        using var dlg = new OpenFileDialog
        {
            Filter = "WireGuard-Konfiguration (*.conf)|*.conf|Alle Dateien|*.*",
            Title = "WireGuard-Datei importieren",
        };
        // Cancelling the dialog ends the import with no message.
        if (dlg.ShowDialog(this) != DialogResult.OK) return;

        var name = _tunnelName.Text.Trim();
        // An empty or invalid name field falls back to the file name. Example: empty field and
        // "office.conf" give "office".
        if (!TunnelKonfig.NameGueltig(name)) name = Path.GetFileNameWithoutExtension(dlg.FileName);
        if (!TunnelKonfig.NameGueltig(name)) { Meldung("Tunnelname ungültig. Bitte oben einen Namen eintragen.", fehler: true); return; }

        var bereinigt = WgKonfig.Bereinigen(File.ReadAllText(dlg.FileName));
        // Messages starting with "mehr als" do not block the import; any other message rejects the
        // file.
        var fehler = WgKonfig.Pruefen(bereinigt).Where(f => !f.StartsWith("mehr als")).ToList();
        if (fehler.Count > 0) { Meldung("Datei abgelehnt: " + string.Join("; ", fehler), fehler: true); return; }

        Pfade.Anlegen();
        // The cleaned text is written as plain name.conf into the input folder.
        File.WriteAllText(Path.Combine(Pfade.Eingang, name + ".conf"), bereinigt);
        _tunnelName.Text = name;
        // If the file names an endpoint port and the override is off, that port is placed in the
        // disabled port field.
        if (WgKonfig.Endpunkt(bereinigt) is var (_, port) && !_portAktiv.Checked) _port.Text = port.ToString();
        Meldung("Tunnel " + name + " übergeben. Der Dienst verschlüsselt die Datei und löscht den Klartext. "
            + "ListenPort wurde entfernt. Jetzt speichern.", fehler: false);

        // der Dienst braucht einen Moment bis zur Überprüfung
        _ = Task.Delay(3000).ContinueWith(_ => BeginInvoke(TunnelDateiAnzeigen));
    }

    // ── Widgets ─────────────────────────────────────────────────────

    private void Meldung(string text, bool fehler)
    {
        _meldung.Text = text;
        // Errors use the error colour, everything else the secondary text colour.
        _meldung.ForeColor = fehler ? Farbe.Fehler : Farbe.Text2;
    }

    /// <summary>
    /// Splits on commas, semicolons and line breaks, trims, and drops empty pieces. Example:
    /// ".firma.de, firma.de;" gives ".firma.de" and "firma.de".
    /// </summary>
    private static List<string> Liste(string text)
        => text.Split(new[] { ',', ';', '\n', '\r' }).Select(x => x.Trim()).Where(x => x.Length > 0).ToList();

    /// <summary>
    /// Splits only on line breaks, so commas stay inside an entry; the empty piece between \r and
    /// \n is dropped.
    /// </summary>
    private static List<string> Zeilenliste(string text)
        => text.Split(new[] { '\n', '\r' }).Select(x => x.Trim()).Where(x => x.Length > 0).ToList();

    /// <summary>
    /// Vertical page: title, a subtitle that wraps at InhaltBreite, then the parts in the order
    /// given.
    /// </summary>
    private static FlowLayoutPanel Seite(string titel, string unter, params Control[] teile)
    {
        var box = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(32, 24, 32, 28),
            BackColor = Farbe.InhaltFlaeche,
            Margin = Padding.Empty,
        };
        box.Controls.Add(new Label
        {
            Text = titel,
            Font = Schrift.Titel,
            ForeColor = Farbe.Text,
            AutoSize = true,
            Margin = new Padding(0, 0, 0, 6),
            UseMnemonic = false,
        });
        box.Controls.Add(new Label
        {
            Text = unter,
            Font = Schrift.Normal,
            ForeColor = Farbe.Text2,
            AutoSize = true,
            MaximumSize = new Size(InhaltBreite, 0),
            Margin = new Padding(0, 0, 0, 14),
            UseMnemonic = false,
        });
        foreach (var t in teile) box.Controls.Add(t);
        return box;
    }

    private static EinstellungsGruppe Gruppe(Action<EinstellungsGruppe> zeilen)
    {
        // Creates the group at content width and lets the caller add its rows.
        var g = new EinstellungsGruppe(InhaltBreite);
        zeilen(g);
        return g;
    }

    private static Label Abschnitt(string text) => new()
    {
        Text = text,
        AutoSize = true,
        Font = Schrift.Beschriftung,
        ForeColor = Farbe.Text,
        Margin = new Padding(0, 4, 0, 8),
        UseMnemonic = false,
    };

    /// <summary>
    /// The width limit makes long hints wrap at the content width instead of widening the page.
    /// </summary>
    private static Label Hinweis(string text = "") => new()
    {
        Text = text,
        AutoSize = true,
        MaximumSize = new Size(InhaltBreite, 0),
        Font = Schrift.Klein,
        ForeColor = Farbe.Text2,
        Margin = new Padding(2, 0, 0, 14),
        UseMnemonic = false,
    };

    private static Label Klein(string text, int links) => new()
    {
        Text = text,
        AutoSize = true,
        Font = Schrift.Klein,
        ForeColor = Farbe.Text2,
        Margin = new Padding(0, 10, 8, 0),
        BackColor = Color.White,
    };

    private static Control MitEinheit(Feld feld, string einheit)
    {
        // The field with its unit label directly to its right.
        var box = new FlowLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = false,
            Margin = Padding.Empty,
            BackColor = Color.White,
        };
        feld.Margin = new Padding(0, 0, 8, 0);
        box.Controls.Add(feld);
        box.Controls.Add(Klein(einheit, 0));
        return box;
    }

    private static Knopf KnopfMit(string text, string symbol, EventHandler klick)
    {
        // Small button with a symbol, spaced 8 pixels from its right neighbour.
        var k = new Knopf(text, KnopfArt.Normal, symbol, gross: false)
        {
            Margin = new Padding(0, 0, 8, 0),
        };
        k.Click += klick;
        return k;
    }

    /// <summary>Rendert jede Seite der Einstellungen in eine PNG-Datei.</summary>
    public void SeitenAlsBild(string ordner)
    {
        // The window is shown off-screen and almost transparent; after the first page it stays
        // off-screen at full opacity.
        Location = new Point(-5000, -5000);
        Opacity = 0.01;
        Show();
        for (int i = 0; i < _seiten.Count; i++)
        {
            // For each page: switch to it, let layout and painting run through DoEvents, then save
            // the window content as einstellungen-1.png, einstellungen-2.png and so on.
            SeiteZeigen(i);
            Opacity = 1.0;
            System.Windows.Forms.Application.DoEvents(); // Layout-Lauf
            Refresh();
            System.Windows.Forms.Application.DoEvents();
            StatusFenster.InhaltSpeichern(this, Path.Combine(ordner, $"einstellungen-{i + 1}.png"));
        }
        // The window ends hidden, with the last page still selected.
        Hide();
    }

    /// <summary>
    /// Fußleiste mit Trennlinie über volle Breite, abgesetzt vom scrollenden Inhalt.
    /// </summary>
    private sealed class FussLeiste : Panel
    {
        /// <summary>
        /// ResizeRedraw repaints the whole footer on resize, so the top line always spans the full
        /// width.
        /// </summary>
        public FussLeiste() => SetStyle(ControlStyles.ResizeRedraw, true);

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using var p = new Pen(Farbe.Linie);
            e.Graphics.DrawLine(p, 0, 0, Width, 0);
        }
    }

    /// <summary>
    /// Chooses the colour of the beacon status line in LtStatus.
    /// </summary>
    private enum Stil
    {
        Normal = 0,
        Ok = 1,
        Fehler = 2,
    }
}
