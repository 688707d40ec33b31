/*
 * Dispatches the tool's command line: two internal forms start a tunnel host or run the control
 * service, and every other command either prints help or, after an administrator check, goes to a
 * handler whose return value becomes the process exit code. An exception from a handler prints
 * "FEHLER:" and yields exit code 1, and a missing administrator right yields 5.
 */
using System.ServiceProcess;
using Tallavik.SecureVpn;

internal class Program
{
    private static async Task<int> Main(string[] args)
    {
        // Interne Unterbefehle (nur laufzeit-intern, von Dienst/Installer aufgerufen).
        if (args.Length == 2 && args[0] == "/tunnel")
            return TunnelHost.Run(args[1]) ? 0 : 1;
        // ServiceBase.Run blocks while the service runs, so 0 is returned only once it has
        // stopped.
        if (args.Length == 1 && args[0] == "/dienst")
        {
            ServiceBase.Run(new Steuerdienst());
            return 0;
        }

        try
        {
            // Only the command word is lowercased, so "Status" matches "status", but switches such
            // as "--alles" are still compared case-sensitively.
            var befehl = args.FirstOrDefault()?.ToLowerInvariant();
            if (befehl is null or "hilfe" or "-h" or "/?")
            {
                Hilfe();
                return 0;
            }

            // This check comes after the help branch, so help works without administrator rights.
            if (!Pfade.IstAdmin())
            {
                Console.Error.WriteLine("Nur mit Administratorrechten (oder als SYSTEM über NetLock).");
                return 5;
            }

            switch (befehl)
            {
                case "installieren":
                    return Befehle.Installieren();
                case "deinstallieren":
                    return Befehle.Deinstallieren(args.Contains("--alles"));
                // A case with a when guard falls through to default if the argument count differs:
                // "konfig" alone prints help and returns 2.
                case "konfig" when args.Length == 2:
                    return Befehle.Konfig(args[1]);
                case "import" when args.Length is 2 or 3:
                    return Befehle.Import(args[1], args.Length == 3 ? args[2] : null);
                case "lizenz" when args.Length == 2:
                    return Befehle.Lizenz(args[1]);
                case "einrichten":
                    return Befehle.Einrichten(Wert(args, "--konfig"), Wert(args, "--tunnel"), Wert(args, "--lizenz"));
                case "ein":
                    return Befehle.Schalten(true);
                case "aus":
                    return Befehle.Schalten(false);
                case "status":
                    return Befehle.Status();
                case "pruefen":
                    return Befehle.Pruefen();
                case "diagnose":
                    return await Befehle.DiagnoseAsync();
                case "leuchtturm" when args.Length == 2:
                    return await Befehle.LeuchtturmAsync(args[1]);
                case "übernehmen" or "uebernehmen":
                    // Without --wireguard-behalten the WireGuard client is removed.
                    return UmstiegBefehl.Ausfuehren(Wert(args, "--tunnel"), clientEntfernen: !args.Contains("--wireguard-behalten"));
                case "pipe" when args.Length == 2:
                    return await Befehle.PipeAsync(args[1]);
                case "wächter" or "waechter":
                    return Befehle.Waechter();
                default:
                    return Hilfe();
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("FEHLER: " + ex.Message);
            return 1;
        }
    }

    /// <summary>
    /// Returns the argument after the first occurrence of the switch, or null when the switch is
    /// missing or is the last argument. For example, ["einrichten","--tunnel"] gives null.
    /// </summary>
    internal static string? Wert(string[] args, string schalter)
    {
        var i = Array.IndexOf(args, schalter);
        return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
    }

    internal static int Hilfe()
    {
        Console.WriteLine("TALLAVIK Secure VPN 0.3.12");
        Console.WriteLine("installieren | deinstallieren [--alles] | konfig <config.json> | import <datei.conf> [name] | lizenz <datei.svpn> | einrichten [--konfig <datei>] [--tunnel <datei>] [--lizenz <datei>] | ein | aus | status | pruefen | diagnose | leuchtturm <adresse> | uebernehmen [--tunnel <name>] [--wireguard-behalten] | pipe <befehl> | waechter");
        // Returns 2 when help is shown for an unknown or malformed command, while an explicit help
        // request returns 0 in Main.
        return 2;
    }
}
