/*
 * Manages one DNS client NRPT rule per tunnel by running PowerShell cmdlets in a hidden child
 * process. A tunnel's rule is recognised only by its comment text, which is built from the tunnel
 * name. Setzen removes any rule with that comment and adds the new one in the same command, so
 * repeated calls replace the rule rather than add another. Entfernen deletes one tunnel's rule,
 * and AlleEntfernen deletes every rule whose comment starts with the shared prefix. A non-zero
 * PowerShell exit code becomes an exception that carries the error output.
 */
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using Tallavik.SecureVpn.Core;

namespace Tallavik.SecureVpn;

/// <summary>NRPT-Regeln (Namensaufloesungsrichtlinientabelle) je Tunnel.</summary>
public sealed partial class Nrpt : INrpt
{
    private readonly Protokoll _log;
    public Nrpt(Protokoll log) => _log = log;

    /// <summary>Kommentar, an dem die NRPT-Regel eines Tunnels erkannt wird.</summary>
    private static string Kommentar(string tunnel) => "TALLAVIK Secure VPN " + tunnel;

    public void Setzen(string tunnel, NrptKonfig k)
    {
        // Every namespace and server entry must match Sicher, and an empty string fails because
        // the pattern needs at least one character; one bad entry throws before PowerShell starts,
        // so the existing rule stays in place.
        foreach (var name in k.Namespace.Concat(k.Server))
            if (!Sicher().IsMatch(name)) throw new ArgumentException($"NRPT-Eintrag '{name}' unzulaessig");
        // Each entry is single-quoted and the entries are comma-joined, so PowerShell reads the
        // list as a string array; for example, corp.example and lab become 'corp.example','lab'.
        var nss = string.Join(",", k.Namespace.Select(n => "'" + n + "'"));
        var srv = string.Join(",", k.Server.Select(s => "'" + s + "'"));
        var kommentar = Zitat(Kommentar(tunnel));
        // Removal and addition run in one process with ErrorActionPreference set to Stop, so a
        // failing removal prevents the Add. If no rule matches, Where-Object passes nothing on and
        // the removal is a no-op.
        PowerShell($"Get-DnsClientNrptRule | Where-Object Comment -eq '{kommentar}' | Remove-DnsClientNrptRule -Force; " +
                   $"Add-DnsClientNrptRule -Namespace {nss} -NameServers {srv} -Comment '{kommentar}'");
        _log.Schreiben($"{tunnel}: NRPT gesetzt ({string.Join(",", k.Namespace)} -> {string.Join(",", k.Server)})");
    }

    public void Entfernen(string tunnel)
    {
        PowerShell($"Get-DnsClientNrptRule | Where-Object Comment -eq '{Zitat(Kommentar(tunnel))}' | Remove-DnsClientNrptRule -Force");
    }

    /// <summary>Alle TALLAVIK-NRPT-Eintraege entfernen.</summary>
    public static void AlleEntfernen()
    {
        // The -like pattern covers the prefix that Kommentar produces, so it matches the rule of
        // every tunnel.
        PowerShell("Get-DnsClientNrptRule | Where-Object Comment -like 'TALLAVIK Secure VPN *' | Remove-DnsClientNrptRule -Force");
    }

    /// <summary>Text fuer eine PowerShell-Zeichenkette in einfachen Anfuehrungszeichen.</summary>
    private static string Zitat(string text)
    {
        var sb = new StringBuilder(text.Length);
        foreach (var c in text)
        {
            // Inside a single-quoted PowerShell string, a quote is escaped by doubling it, and
            // PowerShell also accepts these typographic single quotes as quote characters; for
            // example, a'b becomes a''b.
            if (c is '\'' or '\u2018' or '\u2019' or '\u201A' or '\u201B') sb.Append(c);
            sb.Append(c);
        }
        return sb.ToString();
    }

    private static void PowerShell(string befehl)
    {
        var psi = new ProcessStartInfo("powershell.exe",
            "-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command \"" +
            $"$ProgressPreference='SilentlyContinue'; $ErrorActionPreference='Stop'; {befehl}\"")
        {
            CreateNoWindow = true, UseShellExecute = false,
            RedirectStandardError = true, RedirectStandardOutput = true,
        };
        using var p = Process.Start(psi)!;
        // ReadToEnd returns only when the process closes its error stream, so the whole error text
        // is available before the exit code is checked.
        var fehler = p.StandardError.ReadToEnd();  // PowerShell legt Fehler hier ab
        p.WaitForExit(30000);
        if (p.ExitCode != 0) throw new InvalidOperationException(fehler.Trim());
    }
    [GeneratedRegex(@"^[A-Za-z0-9.\-:]+$")] private static partial Regex Sicher();
}
