using System.Diagnostics;
using System.ServiceProcess;
using Tallavik.SecureVpn.Core;
using Microsoft.Win32;

namespace Tallavik.SecureVpn;

/// <summary>
/// Übernahme eines Tunnels vom WireGuard-Client: Sicherung der verschlüsselten Tunnel-Dateien,
/// Entfernen der WireGuard-Tunneldienste, verschlüsselte Ablage des Tunnels und bei Bedarf
/// Anlegen der config.json sowie Deinstallation des WireGuard-Clients.
/// </summary>
internal static class UmstiegBefehl
{
    private static string WgOrdner => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "WireGuard", "Data", "Configurations");

    /// <param name="clientEntfernen">true: WireGuard-Client automatisch deinstallieren (unbeaufsichtigt).
    /// false: der Client bleibt installiert.</param>
    public static int Ausfuehren(string? wunsch, bool clientEntfernen)
    {
        // The stored WireGuard files can only be decrypted under the SYSTEM account, so any other
        // caller stops with 5.
        if (!Pfade.IstSystem())
        {
            Console.Error.WriteLine("Nur als SYSTEM (z. B. über NetLock): Die WireGuard-Dateien sind für SYSTEM verschlüsselt.");
            return 5;
        }

        var wgDateien = Directory.Exists(WgOrdner)
            ? Directory.GetFiles(WgOrdner, "*.conf.dpapi")
            : Array.Empty<string>();
        if (wgDateien.Length == 0)
        {
            Console.WriteLine("Kein Tunnel des WireGuard-Clients gefunden (" + WgOrdner + ").");
            // Even without a tunnel the client can still be uninstalled; the result is 3.
            if (clientEntfernen) ClientDeinstallieren();
            return 3;
        }
        // The tunnel name is the file name without ".conf.dpapi", for example "buero.conf.dpapi"
        // gives "buero".
        var wg = wgDateien.Select(f => Path.GetFileName(f)[..^".conf.dpapi".Length])
                          .Select(n => new WgTunnel(n, WgDienstLaeuft(n))).ToList();
        Console.WriteLine("WireGuard-Tunnel: " + string.Join(", ", wg.Select(t => t.Name + (t.Laeuft ? " (läuft)" : ""))));

        Konfiguration? aktuell = null;
        if (File.Exists(Pfade.Konfig))
            aktuell = Konfiguration.Laden(File.ReadAllText(Pfade.Konfig));

        UmstiegPlan plan = Core.Umstieg.Planen(wg, wunsch, aktuell);
        foreach (var hinweis in plan.Hinweise)
            Console.WriteLine("Hinweis: " + hinweis);

        Pfade.Anlegen();
        // The backup folder has a per-second timestamp, and existing copies there are overwritten.
        string sicherung = Path.Combine(Pfade.Daten, "sicherung", "wireguard-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"));
        Directory.CreateDirectory(sicherung);
        // The backup is made before any service is removed, so the original files can be restored.
        foreach (var datei in wgDateien)
            File.Copy(datei, Path.Combine(sicherung, Path.GetFileName(datei)), true);
        Console.WriteLine("Sicherung: " + sicherung);

        string inhalt = WgKonfig.Bereinigen(Dpapi.Entschluesseln(
            File.ReadAllBytes(Path.Combine(WgOrdner, plan.Quelle + ".conf.dpapi")), plan.Quelle));

        // Findings starting with "mehr als" are ignored; any other finding rejects the tunnel with
        // result 1 before anything is removed.
        var fehler = WgKonfig.Pruefen(inhalt).Where(f => !f.StartsWith("mehr als")).ToList();
        if (fehler.Count > 0)
        {
            Console.Error.WriteLine("Tunnel-Datei abgelehnt: " + string.Join("; ", fehler));
            return 1;
        }

        var endpunkt = WgKonfig.Endpunkt(inhalt);
        Console.WriteLine(string.Format("Tunnel {0}: Gegenstelle {1}:{2}{3}",
            plan.Quelle, endpunkt?.Item1, endpunkt?.Item2, WgKonfig.HatVollenTunnel(inhalt) ? ", Vollumleitung" : ""));

        // Services whose image path contains TALLAVIK.SecureVPN are skipped, so our own tunnel
        // service survives. Every other WireGuard tunnel service is removed, not only plan.Quelle.
        foreach (var dienst in ServiceController.GetServices().Where(s => s.ServiceName.StartsWith(Pfade.TunnelPrefix, StringComparison.OrdinalIgnoreCase)))
        {
            var pfad = Bild(dienst.ServiceName) ?? "";
            if (!pfad.Contains("TALLAVIK.SecureVPN", StringComparison.OrdinalIgnoreCase))
            {
                DienstSteuerung.Entfernen(dienst.ServiceName);
                Console.WriteLine("WireGuard-Dienst " + dienst.ServiceName + " entfernt");
            }
        }

        File.WriteAllBytes(Pfade.TunnelDatei(plan.Ziel), Dpapi.Verschluesseln(inhalt, plan.Ziel));
        Console.WriteLine("Tunnel als '" + plan.Ziel + "' übernommen (verschlüsselt).");

        if (plan.NeueKonfig != null)
        {
            // A configuration is only written when the plan supplies one, so an existing
            // config.json with tunnels is left alone.
            Pfade.AtomarSchreiben(Pfade.Konfig, plan.NeueKonfig.AlsJson());
            Console.WriteLine("config.json geschrieben: Modus " + plan.NeueKonfig.Modus.ToString().ToLowerInvariant() + ", Start " + plan.NeueKonfig.Benutzer.StartZustand + ".");
        }

        if (clientEntfernen) ClientDeinstallieren();
        File.WriteAllText(Pfade.Jetzt, DateTime.Now.ToString("O"));
        // The return value is the result of the subsequent check.
        return Befehle.Pruefen();
    }

    private static bool WgDienstLaeuft(string name)
    {
        try
        {
            using var sc = new ServiceController(Pfade.TunnelPrefix + name);
            // A tunnel only counts as running if its service is running and the image path names
            // wireguard.exe. Any error here means false.
            return sc.Status == ServiceControllerStatus.Running &&
                   (Bild(Pfade.TunnelPrefix + name)?.Contains("wireguard.exe", StringComparison.OrdinalIgnoreCase) ?? false);
        }
        catch { return false; }
    }

    private static string? Bild(string dienst)
    {
        using var k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + dienst);
        return k?.GetValue("ImagePath") as string;
    }

    public static void ClientDeinstallieren()
    {
        var codes = new List<string>();
        foreach (var basis in new[] { @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
                                      @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall" })
        {
            using var key = Registry.LocalMachine.OpenSubKey(basis);
            if (key == null) continue;
            foreach (var name in key.GetSubKeyNames())
            {
                using var sub = key.OpenSubKey(name);
                // Only entries with DisplayName exactly "WireGuard" and a product code in braces
                // count as uninstallable MSI products.
                if (sub?.GetValue("DisplayName") as string == "WireGuard" && name.StartsWith('{'))
                    codes.Add(name);
            }
        }
        if (codes.Count == 0) { Console.WriteLine("WireGuard-Client ist nicht (mehr) installiert."); return; }
        // Both registry views may list the same code, so duplicates are skipped.
        foreach (var code in codes.Distinct())
        {
            var psi = new ProcessStartInfo("msiexec.exe", "/x " + code + " /qn /norestart") { UseShellExecute = false, CreateNoWindow = true };
            using var proc = Process.Start(psi)!;
            // Each uninstall may take up to 5 minutes. On timeout the process is killed and the
            // next code is tried.
            if (!proc.WaitForExit(300_000)) { try { proc.Kill(); } catch { } Console.WriteLine("WireGuard-Deinstallation " + code + ": Zeitlimit"); continue; }
            // Exit code 3010 means success with a restart required.
            Console.WriteLine(proc.ExitCode == 0 || proc.ExitCode == 3010
                ? $"WireGuard-Client deinstalliert ({code}){(proc.ExitCode == 3010 ? ", Neustart empfohlen" : "")}."
                : $"WireGuard-Deinstallation {code}: Fehler {proc.ExitCode}");
        }
    }
}
