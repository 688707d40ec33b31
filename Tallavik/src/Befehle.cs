/*
 * Provides the command-line actions of a VPN control service. Installing registers the Windows
 * service, a recovery policy, a Run-key autostart for the tray app, a scheduled watchdog task, a
 * shortcut and a file association, then starts the service. Other actions place configuration,
 * license or tunnel files in the data directories. The running service is reached through files:
 * Pruefen writes the trigger file Pfade.Jetzt and waits for a newer Pfade.Status, which Status
 * prints. Results are process exit codes: 0 for success, 1 for rejected input or failure, 2 for
 * wrong usage and 3 when the service or a beacon is unavailable.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using System.Linq;
using Tallavik.SecureVpn;
using Tallavik.SecureVpn.Core;

static class Befehle
{
    /// <summary>
    /// The same name is used when the task is created and when it is deleted, so changing it leaves
    /// tasks registered under the old name behind.
    /// </summary>
    public const string WaechterName = "TALLAVIK Secure VPN Waechter";

    /// <summary>
    /// Any existing service is removed first, so a reinstall always gets the current image path and
    /// settings. Failures in the shortcut and file-association steps are only printed. The final
    /// start waits up to 30 seconds. On a timeout, WaitForStatus throws, so the tray start and the
    /// config hint are skipped.
    /// </summary>
    public static int Installieren()
    {
        Pfade.Anlegen();
        // The executable path is quoted so that a path with spaces is still read as one program;
        // "/dienst" is passed to it on every service start.
        var pfad = "\"" + Pfade.Exe + "\" /dienst";
        // vorhanden also decides whether the final message says "neu".
        var vorhanden = System.ServiceProcess.ServiceController.GetServices().Any(s => s.ServiceName == Pfade.Steuerdienst);
        if (vorhanden)
            DienstSteuerung.Entfernen(Pfade.Steuerdienst);
        DienstSteuerung.Anlegen(
            Pfade.Steuerdienst, "TALLAVIK Secure VPN",
            "Steuert die VPN-Verbindung von TALLAVIK (Büro/unterwegs, Selbstheilung). Support: support@vpn-hilfe.example",
            pfad,
            Tunnel.Win32.ServiceStartType.Auto,
            "Nsi\0TcpIp\0",
            false);

        // Wiederherstellung: Dienst bis zu drei Mal neu starten
        Ausfuehren("sc.exe", "failure TALLAVIKSecureVPN reset= 86400 actions= restart/5000/restart/10000/restart/60000");
        // Autostart writes the Run value only if the tray executable exists next to Pfade.Exe.
        Autostart(true);
        WaechterAufgabe(true);

        // Startmenü-Verknüpfung anlegen
        try
        {
            // The tray executable and app.ico are expected in the same directory as Pfade.Exe.
            var quelle = Path.GetDirectoryName(Pfade.Exe)!;
            AppKennung.Einrichten(Path.Combine(quelle, "TALLAVIK.SecureVPN.Tray.exe"), Path.Combine(quelle, "app.ico"));
        }
        catch (Exception ex) { Console.WriteLine("Hinweis: Startmenü-Verknüpfung nicht angelegt (" + ex.Message + ")."); }
        // Lizenzdateien (.svpn) auf diese App bringen
        try
        {
            var quelle = Path.GetDirectoryName(Pfade.Exe)!;
            Dateizuordnung.Einrichten(Path.Combine(quelle, "TALLAVIK.SecureVPN.Tray.exe"), Path.Combine(quelle, "app.ico"));
        }
        catch (Exception ex) { Console.WriteLine("Hinweis: Lizenzdateien (.svpn) nicht zugeordnet (" + ex.Message + ")."); }
        using var ctl = new System.ServiceProcess.ServiceController(Pfade.Steuerdienst);
        ctl.Start();
        ctl.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
        Console.WriteLine($"Dienst TALLAVIKSecureVPN {(vorhanden ? "neu " : "")}eingerichtet und gestartet: {pfad}");
        // The tray is started only after the service reports Running.
        TrayInSitzungenStarten();
        // A missing config.json does not fail the install; the method still returns 0 and names
        // the konfig command.
        if (!File.Exists(Pfade.Konfig))
            Console.WriteLine("Hinweis: " + Pfade.Konfig + " fehlt noch (Befehl konfig).");
        return 0;
    }

    /// <summary>
    /// Tears things down in roughly the reverse order of Installieren. NRPT errors are printed, but
    /// exceptions from the other steps propagate. Only when alles is true is the data directory,
    /// including configuration, license key and log, deleted recursively.
    /// </summary>
    public static int Deinstallieren(bool alles)
    {
        Autostart(false);
        WaechterAufgabe(false);
        AppKennung.Entfernen();
        Dateizuordnung.Entfernen();
        // The tray is force-killed before the service is removed; the taskkill result is not
        // checked.
        Ausfuehren("taskkill.exe", "/IM TALLAVIK.SecureVPN.Tray.exe /F");
        DienstSteuerung.Entfernen(Pfade.Steuerdienst);
        // eigene Tunnel ebenfalls entfernen
        foreach (var t in TunnelSystem.EigeneTunnel())
        {
            // Only tunnels that TunnelSystem.EigeneTunnel lists are removed.
            TunnelSystem.DienstEntfernen(t);
            Console.WriteLine("Tunneldienst " + t + " entfernt");
        }
        try { Nrpt.AlleEntfernen(); } catch (Exception ex) { Console.WriteLine("NRPT: " + ex.Message); }
        if (alles && Directory.Exists(Pfade.Daten))
            Directory.Delete(Pfade.Daten, true);
        Console.WriteLine(alles
            ? "Alles entfernt."
            : "Dienste entfernt. Konfiguration bleibt in " + Pfade.Daten + ".");
        return 0;
    }

    /// <summary>
    /// Konfiguration.Laden throws on invalid content before anything is written, so a bad file
    /// leaves the previous config.json untouched. The original text is stored, not a re-serialized
    /// form. Unlike Lizenz and Import, this method does not call Pruefen.
    /// </summary>
    public static int Konfig(string datei)
    {
        var inhalt = File.ReadAllText(datei);
        var konfig = Konfiguration.Laden(inhalt);     // prüft auch
        Pfade.Anlegen();
        Pfade.AtomarSchreiben(Pfade.Konfig, inhalt);
        Console.WriteLine($"config.json übernommen: Kunde {konfig.Kunde}, Modus {konfig.Modus}, Tunnel {string.Join(", ", konfig.Tunnel.Select(t => t.Name))}");
        return 0;
    }

    /// <summary>
    /// If config.json exists, the key is merged into it and the separate key file is deleted, so
    /// only one source remains. Otherwise the key, company and current time are saved to
    /// Pfade.LizenzSchluessel. Pruefen runs only when a config exists.
    /// </summary>
    public static int Lizenz(string datei)
    {
        var lizenz = LizenzDatei.Lesen(File.ReadAllText(datei));
        Pfade.Anlegen();
        if (File.Exists(Pfade.Konfig))
        {
            var alt = File.ReadAllText(Pfade.Konfig);
            Pfade.AtomarSchreiben(Pfade.Konfig, LizenzDatei.InKonfigSetzen(alt, lizenz.Schluessel));
            // doppelte Quelle auf dem Kundenrechner beseitigen
            if (File.Exists(Pfade.LizenzSchluessel)) File.Delete(Pfade.LizenzSchluessel);
        }
        else
        {
            Pfade.AtomarSchreiben(Pfade.LizenzSchluessel, JsonSerializer.Serialize(new GespeicherterSchluessel(lizenz.Schluessel, lizenz.Firma, DateTimeOffset.Now), Tallavik.Lizenz.Json.Optionen));
        }
        // A non-empty description is appended after a colon; an empty or null one gives just
        // "Lizenz übernommen.".
        Console.WriteLine("Lizenz übernommen" + (lizenz.Beschreibung() is { Length: > 0 } b ? $": {b}" : "") + ".");
        return File.Exists(Pfade.Konfig) ? Pruefen() : 0;
    }

    /// <summary>Einrichtung je Kunde in einem Aufruf (für Skripte): Konfiguration
    /// und/oder WireGuard-Tunnel und/oder Lizenz übernehmen und den Dienst anstoßen. Mindestens
    /// eines muss angegeben sein; eine ungültige Datei bricht vor jeder Änderung ab.</summary>
    public static int Einrichten(string? konfig, string? tunnel, string? lizenz)
    {
        // Wert turns blank arguments into null, so "--konfig ''" counts as not given.
        konfig = Wert(konfig); tunnel = Wert(tunnel); lizenz = Wert(lizenz);
        if (konfig == null && tunnel == null && lizenz == null)
        {
            Console.Error.WriteLine("einrichten: mindestens eines von --konfig, --tunnel, --lizenz angeben.");
            // Exit code 2 marks wrong usage, as in PipeAsync.
            return 2;
        }
        // erst alles prüfen, dann schreiben (kein halb fertiger Zustand)
        if (konfig != null) Tallavik.SecureVpn.Core.Konfiguration.Laden(File.ReadAllText(konfig));
        // The license is only parsed here; the result is discarded, and a parse error throws
        // before any write.
        if (lizenz != null) Tallavik.SecureVpn.Core.LizenzDatei.Lesen(File.ReadAllText(lizenz));
        if (tunnel != null && !File.Exists(tunnel)) throw new FileNotFoundException("Tunnel-Datei fehlt: " + tunnel);
        // Name und Inhalt des Tunnels wie beim Import, hier aber vor jeder Änderung.
        if (tunnel != null && !TunnelKonfig.NameGueltig(Path.GetFileNameWithoutExtension(tunnel))) throw new ArgumentException($"Name '{Path.GetFileNameWithoutExtension(tunnel)}' ungültig");
        // Findings starting with "mehr als" are tolerated, as in Import; any other finding returns
        // 1 before anything is written.
        var befunde = tunnel == null ? [] : WgKonfig.Pruefen(WgKonfig.Bereinigen(File.ReadAllText(tunnel))).Where(f => !f.StartsWith("mehr als")).ToList();
        foreach (var f in befunde) Console.WriteLine("Hinweis: " + f);
        if (befunde.Count > 0) return 1;
        // rc keeps the worst result. Import's 1 stays 1, and any other Import result, such as
        // Status's 0 through Pruefen, becomes 0. The steps run in the order config, tunnel,
        // license.
        var rc = 0;
        if (konfig != null) rc = Math.Max(rc, Konfig(konfig));
        if (tunnel != null) rc = Math.Max(rc, Import(tunnel, null) == 1 ? 1 : 0);
        if (lizenz != null) rc = Math.Max(rc, Lizenz(lizenz));
        return rc;
    }
    /// <summary>
    /// Trims outer whitespace first and then quote characters. For example, `  "C:\a b.conf" `
    /// becomes `C:\a b.conf`, while `" x "` becomes ` x ` because the inner spaces stay.
    /// </summary>
    internal static string? Wert(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim().Trim('"');

    /// <summary>
    /// Without a name, the file name is used. For example, "buero.conf" becomes tunnel "buero". The
    /// cleaned text, not the original, is written to Pfade.Eingang as name.conf. Findings other
    /// than "mehr als" return 1 with nothing written; otherwise the result comes from Pruefen.
    /// </summary>
    public static int Import(string datei, string? name)
    {
        name ??= Path.GetFileNameWithoutExtension(datei);
        if (!TunnelKonfig.NameGueltig(name)) throw new ArgumentException($"Name '{name}' ungültig");
        var text = WgKonfig.Bereinigen(File.ReadAllText(datei));
        var befunde = WgKonfig.Pruefen(text);
        foreach (var f in befunde) Console.WriteLine("Hinweis: " + f);
        if (befunde.Any(f => !f.StartsWith("mehr als"))) return 1;
        Pfade.Anlegen();
        File.WriteAllText(Path.Combine(Pfade.Eingang, name + ".conf"), text);
        // Whether ListenPort is present is a plain substring test on the cleaned text.
        Console.WriteLine($"Tunnel {name} an den Dienst übergeben{(text.Contains("ListenPort") ? "" : " (ohne ListenPort)")}.");
        return Pruefen();
    }

    /// <summary>
    /// Stores the user's wish as JSON with tunnelAn and a timestamp; the printed text notes that it
    /// applies only in mode standard.
    /// </summary>
    public static int Schalten(bool an)
    {
        Pfade.Anlegen();
        Pfade.AtomarSchreiben(Pfade.Benutzer, JsonSerializer.Serialize(new { tunnelAn = an, von = DateTimeOffset.Now }));
        Console.WriteLine("Wunsch gespeichert: Tunnel " + (an ? "ein" : "aus") + " (gilt im Modus standard).");
        return Pruefen();
    }

    /// <summary>
    /// Remembers the last write time of the status file, or DateTime.MinValue if there is none, so
    /// that any status file written later counts as new. It writes the trigger file and polls 60
    /// times at 500 ms, which is 30 seconds at most. After a timeout it still prints Status, which
    /// may then be stale or missing.
    /// </summary>
    public static int Pruefen()
    {
        var vorher = File.Exists(Pfade.Status) ? File.GetLastWriteTimeUtc(Pfade.Status) : DateTime.MinValue;
        // Anstoßdatei mit dem aktuellen Zeitstempel schreiben
        File.WriteAllText(Pfade.Jetzt, DateTime.Now.ToString("o"));
        // auf die neue Statusdatei warten, höchstens 30 Sekunden
        for (var i = 0; i < 60; i++)
        {
            // A strict "greater than" is required, so an unchanged file never ends the wait early.
            if (File.Exists(Pfade.Status) && File.GetLastWriteTimeUtc(Pfade.Status) > vorher) break;
            Thread.Sleep(500);
        }
        return Status();
    }

    /// <summary>
    /// Prints the parsed status file, the service state and the last 15 log lines; it always
    /// returns 0. Invalid JSON in the status file throws.
    /// </summary>
    public static int Status()
    {
        if (File.Exists(Pfade.Status))
        {
            var s = JsonSerializer.Deserialize<StatusDatei>(File.ReadAllText(Pfade.Status), Konfiguration.JsonOptionen)!;
            Console.WriteLine($"Stand {s.Zeit:HH:mm:ss}  Version {s.Version}  Kunde {s.Kunde}  Modus {s.Modus}");
            Console.WriteLine($"Anzeige:  {s.Anzeige}");
            Console.WriteLine($"Ort:      {s.Ort} ({s.OrtGrund})");
            Console.WriteLine($"Netz:     {s.Netz}");
            Console.WriteLine($"Internet: {s.Internet}{(s.AnmeldeUrl == null ? "" : $"  Anmeldeseite {s.AnmeldeUrl}")}");
            if (s.BenutzerWunsch != null) Console.WriteLine($"Wunsch:   {s.BenutzerWunsch}");
            if (s.KonfigFehler != null) Console.WriteLine($"Konfig:   {s.KonfigFehler}");
            foreach (var t in s.Tunnel)
                Console.WriteLine($"Tunnel {t.Name}: soll {t.Soll}, ist {t.Ist}, Handshake {(t.HandshakeAlterSek is int h ? $"vor {h} s" : "-")}, " +
                                  $"Endpunkt {t.Endpunkt ?? "-"}, rx {t.RxBytes} tx {t.TxBytes}{(t.Hinweis == null ? "" : $"  [{t.Hinweis}]")}");
        }
        else Console.WriteLine("Noch kein status.json.");

        // FirstOrDefault gives null when the service is not registered; the using declaration
        // accepts null.
        using var ctl = System.ServiceProcess.ServiceController.GetServices().FirstOrDefault(x => x.ServiceName == Pfade.Steuerdienst);
        Console.WriteLine("Steuerdienst: " + (ctl?.Status.ToString() ?? "nicht installiert"));

        if (File.Exists(Pfade.Log))
        {
            Console.WriteLine("--- Protokoll");
            // TakeLast reads through the whole log to keep its last 15 lines.
            foreach (var z in File.ReadLines(Pfade.Log).TakeLast(15)) Console.WriteLine(z);
        }
        return 0;
    }

    /// <summary>
    /// Collects adapter data, loads config.json and runs office detection. It then checks each
    /// beacon of every office rule on its own, runs the internet check and resolves tunnel
    /// endpoints. It always returns 0 unless an awaited call throws.
    /// </summary>
    public static async Task<int> DiagnoseAsync()
    {
        var netz = new NetzSystem();
        var bild = netz.Erfassen();
        Console.WriteLine("Netzwerkkarten (ohne Tunnel):");
        foreach (var a in bild.Adapter)
            Console.WriteLine($"  {a.Name}: {string.Join(", ", a.Ipv4)}  Suffix {a.DnsSuffix ?? "-"}  Gateway {a.Gateway?.ToString() ?? "-"} ({a.GatewayMac ?? "-"})  WLAN {a.Ssid ?? "-"}");

        Konfiguration? k = null;
        try { k = File.Exists(Pfade.Konfig) ? Konfiguration.Laden(File.ReadAllText(Pfade.Konfig)) : null; }
        catch (Exception ex) { Console.WriteLine("config.json: " + ex.Message); }
        // If config.json is missing or invalid, defaults are used so that the rest of the
        // diagnosis still runs.
        k ??= new Konfiguration();
        var ergebnis = await BueroErkennung.BestimmenAsync(k, bild, new LeuchtturmPruefer(), default);
        Console.WriteLine($"Ort: {ergebnis.Ort} ({ergebnis.Begruendung})");
        if (ergebnis.Warnung != null) Console.WriteLine("Warnung: " + ergebnis.Warnung);
        // OfType drops conditions without a beacon, so rules that have none add nothing here.
        foreach (var l in k.Buero.Regeln.SelectMany(r => r.Alle).Select(b => b.Leuchtturm).OfType<Leuchtturm>())
        {
            var antwort = await new LeuchtturmPruefer().PruefenAsync(l);
            Console.WriteLine($"Leuchtturm {l.AnzeigeAdresse()}: {antwort.Stand} - {antwort.Text}{(antwort.Ip == null ? "" : $" [{antwort.Ip}]")}");
        }

        // Internetprüfung (Selbstheilung)
        var ziel = k.InternetPruefung.Url;
        var internetErgebnis = await new InternetPruefung(k.InternetPruefung).PruefenAsync(default);
        Console.WriteLine($"Internet (Prüfseite {ziel}): {internetErgebnis}");

        // Endpunktnamen auflösen (nur bei vorhandenem Tunnel)
        foreach (var t in k.Tunnel)
        {
            // The endpoint host is read only for a tunnel with a file and only when running as
            // system; the log goes to the service log.
            var host = File.Exists(Pfade.TunnelDatei(t.Name)) && Pfade.IstSystem()
                ? new TunnelSystem(new Protokoll(Pfade.Log, 2 * 1024 * 1024L)).EndpunktHost(t.Name) : null;
            // host is null unless the tunnel file exists and the process runs as the account
            // Pfade.IstSystem checks for; then no lookup is made.
            if (host is not null)
            {
                // The name is resolved through the servers in k.EndpunktDns, which are also listed
                // in the output.
                var adressen = await DnsAbfrage.AAsync(host, k.EndpunktDns, default);
                Console.WriteLine($"Endpunkt {t.Name}: {host} = {string.Join(",", adressen)} (über {string.Join(",", k.EndpunktDns)})");
            }
        }
        return 0;
    }

    /// <summary>
    /// Fetches the certificate at adresse with a 5-second timeout. If there is no certificate, it
    /// returns 3. Otherwise it prints the description, the proposed stored form and a JSON snippet
    /// for a beacon condition in config.json.
    /// </summary>
    public static async Task<int> LeuchtturmAsync(string adresse)
    {
        var pruefer = new LeuchtturmPruefer(TimeSpan.FromSeconds(5));
        var antwort = await pruefer.HolenAsync(adresse);
        if (antwort.Zert is null)
        {
            Console.WriteLine($"FEHLER ({antwort.Stand}): {antwort.Text}");
            return 3;
        }
        Console.WriteLine($"{antwort.Zert.Beschreibung(DateTime.Now)} Erreicht unter {antwort.Ip}.");
        var vorschlag = LeuchtturmBewertung.Vorschlag(adresse, antwort.Zert);
        Console.WriteLine(LeuchtturmBewertung.Gespeichert(vorschlag));
        Console.WriteLine("Für config.json (Bedingung einer Büro-Regel):");
        Console.WriteLine(JsonSerializer.Serialize(new { leuchtturm = vorschlag }, Konfiguration.JsonOptionen));
        return 0;
    }

    /// <summary>
    /// Exit codes: 3 when the service is not installed, 0 when it is disabled, already running or
    /// starting, or started successfully, and 1 when the start fails. The log is written only when
    /// a start is attempted, so repeated scheduled runs add nothing while the service runs.
    /// </summary>
    public static int Waechter()
    {
        var protokoll = new Protokoll(Pfade.Log, 2 * 1024 * 1024L);
        using var ctl = System.ServiceProcess.ServiceController.GetServices().FirstOrDefault(x => x.ServiceName == Pfade.Steuerdienst);
        if (ctl is null) { Console.WriteLine("Steuerdienst nicht installiert."); return 3; }
        if (ctl.StartType == System.ServiceProcess.ServiceStartMode.Disabled)
        { Console.WriteLine("Steuerdienst ist deaktiviert, nichts zu tun."); return 0; }
        if (ctl.Status is System.ServiceProcess.ServiceControllerStatus.Running
            or System.ServiceProcess.ServiceControllerStatus.StartPending)
        { Console.WriteLine("Steuerdienst läuft."); return 0; }
        protokoll.Schreiben($"Waechter: Steuerdienst war {ctl.Status}, starte ihn");
        try
        {
            ctl.Start();
            ctl.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
            protokoll.Schreiben("Waechter: Steuerdienst laeuft wieder");
            Console.WriteLine("Steuerdienst gestartet.");
            return 0;
        }
        catch (Exception ex)
        {
            // Dienst startet nicht: NRPT-Reste entfernen
            protokoll.Schreiben("Waechter: Start gescheitert (" + ex.Message + "), NRPT-Reste werden entfernt");
            // Errors from the NRPT cleanup are swallowed, so the start error is still reported and
            // 1 returned.
            try { Nrpt.AlleEntfernen(); } catch { }
            Console.Error.WriteLine("Start gescheitert: " + ex.Message);
            return 1;
        }
    }

    /// <summary>Zweiter Dienst-Wächter als Aufgabe des Aufgabenplaners: startet den Steuerdienst
    /// nach dem Systemstart und danach alle 5 Minuten wieder, falls er nicht läuft.</summary>
    static void WaechterAufgabe(bool an)
    {
        // {0} is the only placeholder for string.Format, and the XML contains no other braces;
        // adding one would make Format throw. A boot trigger with a two-minute delay and a time
        // trigger both repeat every five minutes. IgnoreNew prevents overlapping runs, and each
        // run is limited to two minutes.
        const string xml = """
            <?xml version="1.0" encoding="UTF-16"?>
            <Task version="1.2" xmlns="http://schemas.microsoft.com/windows/2004/02/mit/task">
              <RegistrationInfo><Description>TALLAVIK Secure VPN: startet den Steuerdienst wieder, falls er nicht laeuft. Support: support@vpn-hilfe.example</Description></RegistrationInfo>
              <Triggers>
                <BootTrigger><Delay>PT2M</Delay><Repetition><Interval>PT5M</Interval></Repetition><Enabled>true</Enabled></BootTrigger>
                <TimeTrigger><StartBoundary>2026-01-01T00:00:00</StartBoundary><Repetition><Interval>PT5M</Interval></Repetition><Enabled>true</Enabled></TimeTrigger>
              </Triggers>
              <Principals><Principal id="S"><UserId>S-1-5-18</UserId><RunLevel>HighestAvailable</RunLevel></Principal></Principals>
              <Settings>
                <MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>
                <DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries><StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>
                <StartWhenAvailable>true</StartWhenAvailable><ExecutionTimeLimit>PT2M</ExecutionTimeLimit><Hidden>true</Hidden>
              </Settings>
              <Actions Context="S"><Exec><Command>"{0}"</Command><Arguments>waechter</Arguments></Exec></Actions>
            </Task>
            """;
        // Deletion ignores the schtasks result, so a missing task does not stop uninstalling.
        if (!an) { Ausfuehren("schtasks.exe", $"/Delete /TN \"{WaechterName}\" /F"); return; }
        var pfad = Path.Combine(Path.GetTempPath(), "tallavik-securevpn-waechter.xml");
        // The file is written as UTF-16 (Encoding.Unicode) to match its XML declaration, with line
        // endings reduced to LF.
        File.WriteAllText(pfad, string.Format(xml, Pfade.Exe).Replace("\r\n", "\n"), System.Text.Encoding.Unicode);
        Ausfuehren("schtasks.exe", $"/Create /TN \"{WaechterName}\" /XML \"{pfad}\" /F");
        // The temp file is deleted only after Ausfuehren has returned; this happens after the
        // 15-second limit if schtasks is still running.
        File.Delete(pfad);
        Console.WriteLine("Zweiter Wächter (geplante Aufgabe, alle 5 Minuten) eingerichtet.");
    }

    /// <summary>Autostart der Tray-App für jede Anmeldung (HKLM Run).</summary>
    static void Autostart(bool an)
    {
        // Uses the machine-wide Run key, so the value applies to every user who logs on;
        // CreateSubKey opens the key or creates it.
        using var run = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run")!;
        var app = Path.Combine(Path.GetDirectoryName(Pfade.Exe)!, "TALLAVIK.SecureVPN.Tray.exe");
        // DeleteValue with false does not throw when the value is already absent.
        if (an && File.Exists(app)) { run.SetValue("TALLAVIK Secure VPN", "\"" + app + "\""); Console.WriteLine("Tray-App startet bei jeder Anmeldung."); }
        else if (!an) run.DeleteValue("TALLAVIK Secure VPN", false);
    }

    /// <summary>Startet die Tray-App für bereits laufende Benutzersitzungen (kein Neustart nötig).</summary>
    static void TrayInSitzungenStarten()
    {
        // Does nothing if the tray executable is not beside Pfade.Exe.
        var app = Path.Combine(Path.GetDirectoryName(Pfade.Exe)!, "TALLAVIK.SecureVPN.Tray.exe");
        if (!File.Exists(app)) return;
        // Single quotes in the path are doubled, as PowerShell single-quoted strings require. A
        // temporary task for a user group with a limited run level is registered and started.
        // Three seconds later it is unregistered, which gets the tray running in user sessions
        // rather than in the installer's context.
        var skript =
            "$ErrorActionPreference='Stop'; $n='TALLAVIK Secure VPN Tray Start'; " +
            "$a=New-ScheduledTaskAction -Execute '" + app.Replace("'", "''") + "'; " +
            "$p=New-ScheduledTaskPrincipal -GroupId 'S-1-5-32-545' -RunLevel Limited; " +
            "Register-ScheduledTask -TaskName $n -Action $a -Principal $p -Force | Out-Null; " +
            "Start-ScheduledTask -TaskName $n; Start-Sleep 3; " +
            "Unregister-ScheduledTask -TaskName $n -Confirm:$false";
        Ausfuehren("powershell.exe", "-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command \"" + skript + "\"");
        Console.WriteLine("Tray-App für angemeldete Benutzer gestartet.");
    }

    /// <summary>
    /// The command name is parsed case-insensitively. An unknown name prints the allowed commands
    /// and returns 2. A reply with Fehler set returns 1; the status and text are printed whenever
    /// they are present.
    /// </summary>
    public static async Task<int> PipeAsync(string befehl)
    {
        if (!Enum.TryParse<PipeBefehl>(befehl, true, out var pipeBefehl))
        { Console.Error.WriteLine("status | ein | aus | neuverbinden | diagnose"); return 2; }
        var antwort = await PipeClient.SendenAsync(pipeBefehl);
        Console.WriteLine(antwort.Fehler == null ? "ok" : "abgelehnt/Fehler: " + antwort.Fehler);
        if (antwort.Status is { } s)
            Console.WriteLine($"Zustand {s.Zustand}, Anzeige \"{s.Anzeige}\", Modus {s.Modus}, " +
                              $"darf schalten {s.DarfSchalten}, Tunnel an {s.TunnelAn}, " +
                              $"Handshake {s.HandshakeAlterSek?.ToString() ?? "-"} s, Support support@vpn-hilfe.example");
        if (antwort.Text != null) Console.WriteLine(antwort.Text);
        return antwort.Fehler == null ? 0 : 1;
    }

    /// <summary>Startet ein Programm ohne Fenster und wartet höchstens 15 Sekunden auf sein Ende.</summary>
    static void Ausfuehren(string exe, string argumente)
    {
        // Process.Start can return null; the ! assumes a process was created.
        using var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe, argumente)
        { CreateNoWindow = true, UseShellExecute = false, RedirectStandardOutput = true })!;
        // After 15 seconds the call returns even if the process is still running; the exit code is
        // never checked.
        p.WaitForExit(15000);
    }
}
