/*
 * Entry point of the tray program, which picks one mode from the command line. With --bild it
 * writes PNG images of status-window mock-ups, the live status window, the settings pages and
 * every tray icon. With --lizenz it reads a licence file, asks for confirmation and starts the
 * main executable elevated to install it. With --einstellungen it opens the settings window for
 * administrators only; otherwise it runs the tray context. The settings window and the tray each
 * hold a named mutex for the whole of Application.Run, so a second start exits with 0.
 */
using System.ComponentModel;
using System.Diagnostics;
using Tallavik.SecureVpn;
using Tallavik.SecureVpn.Core;
using Tallavik.SecureVpn.Tray;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        AppKennung.FuerProzessSetzen();
        // Comes before any form is created in every branch, since the text-rendering default can
        // no longer be changed once a window exists.
        ApplicationConfiguration.Initialize();

        // Leisten-Symbole als PNG, zur Begutachtung:
        //   TALLAVIK.SecureVPN.Tray.exe --bild <ordner>
        if (args.Length == 2 && args[0] == "--bild")
            return Bilder(args[1]);

        // Lizenzdatei an der Leiste übernehmen:
        //   TALLAVIK.SecureVPN.Tray.exe --lizenz <datei>
        if (args.Length == 2 && args[0] == "--lizenz")
            return LizenzUebernehmen(args[1]);

        // Aus der Leiste aufgerufene Einstellungen, als Administrator:
        //   TALLAVIK.SecureVPN.Tray.exe --einstellungen
        if (args.Length == 1 && args[0] == "--einstellungen")
        {
            // Exit code 5 marks missing administrator rights; the other paths here return 0.
            if (!Pfade.IstAdmin())
            {
                MessageBox.Show("Die Einstellungen von TALLAVIK Secure VPN brauchen Administratorrechte.",
                    "TALLAVIK Secure VPN", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return 5;
            }
            // The Global\ prefix makes the mutex visible across all sessions, so only one settings
            // window runs per machine. The using declaration keeps it owned until Application.Run
            // returns.
            using var einMal = new Mutex(true, "Global\\TALLAVIK-SecureVPN-Einstellungen",
                out bool einstellungenFrei);
            if (!einstellungenFrei)
                return 0; // Die Einstellungen sind schon offen.
            Application.Run(new EinstellungenFenster());
            return 0;
        }

        // With the Local\ prefix the lock applies per logon session, so each signed-in user can
        // have one tray of their own.
        using var einzigkeit = new Mutex(true, "Local\\TALLAVIK-SecureVPN-Tray", out bool frei);
        if (!frei)
            return 0;

        Application.Run(new TrayKontext());
        return 0;
    }

    /// <summary>
    /// Übernimmt eine Lizenzdatei. Fragt erst, ob wirklich, dann holt
    /// die gewohnte Windows-Abfrage die Rechte, und der Systemdienst
    /// schreibt.
    /// </summary>
    private static int LizenzUebernehmen(string datei)
    {
        LizenzDatei lizenz;
        try
        {
            // Any failure, including a missing file, lands in the catch below, and nothing is
            // installed.
            lizenz = LizenzDatei.Lesen(File.ReadAllText(datei));
        }
        catch (Exception ex)
        {
            // Only a KonfigurationsFehler shows its own message; every other exception gets the
            // generic text.
            MessageBox.Show("Die Lizenzdatei lässt sich nicht lesen.\n\n" +
                (ex is KonfigurationsFehler ? ex.Message : "Datei nicht gefunden oder beschädigt.") +
                "\n\nHilfe: support@helpdesk.example",
                "TALLAVIK Secure VPN", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return 1;
        }

        // Lines whose value is null are left out, and the device count picks singular or plural,
        // e.g. 1 gives "1 Gerät" and 3 gives "3 Geräte". No is the default button, so pressing
        // Enter changes nothing. Any answer other than Yes returns 0.
        if (MessageBox.Show(
                "Lizenz für TALLAVIK Secure VPN übernehmen?\n\n" +
                (lizenz.Firma is null ? "" : $"Lizenznehmer: {lizenz.Firma}\n") +
                (lizenz.Geraete is { } geraete ? $"Umfang: {(geraete == 1 ? "1 Gerät" : $"{geraete} Geräte")}\n" : "") +
                (lizenz.GueltigBis is { } bis ? $"Gültig bis: {bis.ToLocalTime():dd.MM.yyyy}\n" : "") +
                "\nDer bisherige Schlüssel auf diesem Gerät wird ersetzt, auch ein Testschlüssel. " +
                "Dafür fragt Windows nach Administratorrechten.",
                "TALLAVIK Secure VPN", MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return 0;

        try
        {
            // The file is passed as a full, quoted path so that relative names and spaces survive
            // the hand-over to the separate process.
            var info = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "TALLAVIK.SecureVPN.exe"),
                                            $"lizenz \"{Path.GetFullPath(datei)}\"")
            {
                UseShellExecute = true,   // Nur so fragt Windows nach Administratorrechten.
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden
            };

            using var helfer = Process.Start(info)!;
            // Waits at most 90 seconds. On timeout it reports that the installation is still in
            // progress and returns 0, while the helper may still be running.
            if (!helfer.WaitForExit(90_000))
            {
                MessageBox.Show("Die Lizenz wird noch übernommen. Prüfen Sie den Zustand gleich im Statusfenster.",
                    "TALLAVIK Secure VPN", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return 0;
            }

            // On success the message adds the licence's own description in brackets, but only when
            // it is non-empty.
            if (helfer.ExitCode == 0)
                MessageBox.Show("Die Lizenz ist übernommen" +
                    (lizenz.Beschreibung() is { Length: > 0 } stand ? $" ({stand})" : "") +
                    ".\n\nDer Client prüft sie jetzt beim Lizenzserver. Das Statusfenster zeigt in Kürze den neuen Stand.",
                    "TALLAVIK Secure VPN", MessageBoxButtons.OK, MessageBoxIcon.Information);
            else
                MessageBox.Show($"Die Lizenz wurde nicht übernommen (Fehler {helfer.ExitCode}).\n\nHilfe: support@helpdesk.example",
                    "TALLAVIK Secure VPN", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            // The helper's exit code also becomes this program's exit code.
            return helfer.ExitCode;
        }
        catch (Win32Exception)
        {
            // Die Windows-Abfrage wurde abgebrochen.
            return 0;
        }
    }

    /// <summary>
    /// Renders images into the given folder for review and always returns 0.
    /// </summary>
    private static int Bilder(string ordner)
    {
        // Creating a folder that already exists is not an error, so repeated runs overwrite the
        // same file names.
        Directory.CreateDirectory(ordner);

        // Nachbildungen, jedes Zustandsfenster.
        foreach (var ziel in new[]
        {
            ("verbunden-auto", new TrayStatus { Anzeige = "Verbunden", Zustand = TrayZustand.Verbunden, Ort = "unterwegs", Modus = "auto", TunnelAn = true, HandshakeAlterSek = 42 }),
            ("verbunden-standard", new TrayStatus { Anzeige = "Verbunden", Zustand = TrayZustand.Verbunden, Ort = "unterwegs", Modus = "standard", TunnelAn = true, DarfSchalten = true, HandshakeAlterSek = 8 }),
            ("aus-standard", new TrayStatus { Anzeige = "VPN ist ausgeschaltet", Zustand = TrayZustand.Aus, Ort = "unterwegs", Modus = "standard", DarfSchalten = true }),
            ("buero", new TrayStatus { Anzeige = "Im Büro – kein VPN nötig", Zustand = TrayZustand.Buero, Ort = "buero", Modus = "auto" }),
            ("anmeldung", new TrayStatus { Anzeige = "Bitte zuerst im WLAN anmelden", Zustand = TrayZustand.Anmeldung, Ort = "unterwegs", Modus = "auto", TunnelAn = true, AnmeldeUrl = "http://hotspot.example/login" }),
            ("stoerung", new TrayStatus { Anzeige = "Störung: VPN getrennt", Zustand = TrayZustand.Stoerung, Ort = "unterwegs", Modus = "auto", TunnelAn = true }),
            ("support", new TrayStatus { Anzeige = "Keine Lizenz", Zustand = TrayZustand.Support, Ort = "unterwegs", Modus = "auto", LizenzGesperrt = true })
        })
        {
            // Each mock state gets its own window, which is disposed once its image is saved.
            using var f = new StatusFenster();
            f.Anzeigen(ziel.Item2);
            f.AlsBildSpeichern(Path.Combine(ordner, $"fenster-{ziel.Item1}.png"));
        }

        // Das Fenster mit dem wirklichen Dienst, wenn er da ist.
        var echt = Task.Run(() => PipeClient.SendenAsync(PipeBefehl.Status)).GetAwaiter().GetResult();
        using (var f = new StatusFenster())
        {
            // The error text is passed only when the service returned no status.
            f.Anzeigen(echt.Status, echt.Status is null ? echt.Fehler : null);
            f.AlsBildSpeichern(Path.Combine(ordner, "fenster-echt.png"));
        }

        // Die Seiten der Einstellungen.
        using (var f = new EinstellungenFenster())
            f.SeitenAlsBild(ordner);

        // Alle Zustände, beide Größen, für die Rückmeldung.
        foreach (var zustand in Enum.GetValues<TrayZustand>())
            foreach (var groesse in new[] { 16, 32 })
                for (int bildnr = 0; bildnr < Symbole.Bilder(zustand); bildnr++)
                {
                    // The number of frames per state comes from Symbole.Bilder. Frame 0 keeps the
                    // plain name and later frames get a suffix, e.g. state Verbunden, size 16,
                    // frame 1 gives symbol-Verbunden-16-bild1.png.
                    using var bild = Symbole.Bild(zustand, groesse, bildnr);
                    bild.Save(Path.Combine(ordner,
                        bildnr == 0 ? $"symbol-{zustand}-{groesse}.png"
                                    : $"symbol-{zustand}-{groesse}-bild{bildnr}.png"));
                }

        return 0;
    }
}
