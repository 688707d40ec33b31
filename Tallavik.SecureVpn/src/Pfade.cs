/*
 * Central place for the data-folder paths under the machine-wide application data folder, together
 * with helpers for that folder's access rules, account checks, machine identification and atomic
 * file writes. Every path field is derived from Daten when the type is initialised. Anlegen
 * creates Daten, Tunnel and Eingang and replaces the access list on Daten. MaschinenKennung passes
 * the SMBIOS UUID, MachineGuid and computer name to Geraetekennung, while FruehereKennung uses
 * only MachineGuid, falling back to the computer name.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using Tallavik.SecureVpn.Core;
using Microsoft.Win32;

namespace Tallavik.SecureVpn;

/// <summary>Dateipfade und Datenordner-Berechtigungen.</summary>
public static class Pfade
{
    public const string Steuerdienst = "TALLAVIKSecureVPN";
    public const string TunnelPrefix = @"WireGuardTunnel$";

    public static readonly string Daten = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TALLAVIK", "SecureVPN");
    public static readonly string Konfig = Path.Combine(Daten, "config.json");
    public static readonly string Benutzer = Path.Combine(Daten, "benutzer.json");
    public static readonly string Status = Path.Combine(Daten, "status.json");
    public static readonly string Log = Path.Combine(Daten, "log.txt");
    public static readonly string Lizenz = Path.Combine(Daten, "lizenz.json");
    public static readonly string TestLizenz = Path.Combine(Daten, "testlizenz.json");
    public static readonly string LizenzSchluessel = Path.Combine(Daten, "lizenzschluessel.json");
    public static readonly string Jetzt = Path.Combine(Daten, "jetzt");
    public static readonly string Tunnel = Path.Combine(Daten, "tunnel");
    public static readonly string Eingang = Path.Combine(Daten, "eingang");
    /// <summary>Pfad der DPAPI-geschuetzten Tunnelkonfiguration.</summary>
    public static string TunnelDatei(string name) => Path.Combine(Tunnel, name + ".conf.dpapi");

    /// <summary>Das ausfuehrbare Programm.</summary>
    public static string Exe => Environment.ProcessPath!;

    /// <summary>Maschinenkennung aus der SMBIOS-System-UUID, der <c>MachineGuid</c>
    /// und dem Rechnernamen.</summary>
    public static string MaschinenKennung() => Geraetekennung.Bilden(
        Geraetekennung.UuidAusSmbios(SmbiosLesen()),
        Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string,
        Environment.MachineName);

    /// <summary>Die fruehere Kennung: <c>MachineGuid</c>, ersatzweise der Rechnername.</summary>
    public static string FruehereKennung() =>
        Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null)
        as string ?? Environment.MachineName;

    /// <summary>Firmware-Tabelle <c>RSMB</c> (SMBIOS) lesen. Fehlt die Tabelle oder die
    /// Funktion (<see cref="DllNotFoundException"/>/<see cref="EntryPointNotFoundException"/>),
    /// ist das Ergebnis <c>null</c>.</summary>
    private static byte[]? SmbiosLesen()
    {
        try
        {
            const uint rsmb = 0x52534D42;
            // The first call passes a null buffer of size 0 and returns the size the table needs;
            // 0 means there is no table or the call failed, and the method then returns null.
            var groesse = GetSystemFirmwareTable(rsmb, 0, null, 0);
            if (groesse == 0) return null;
            var puffer = new byte[groesse];
            // The table counts only when the second call reports exactly the size that was
            // allocated; any other result, such as a table whose size changed between the two
            // calls, gives null.
            return GetSystemFirmwareTable(rsmb, 0, puffer, groesse) == groesse ? puffer : null;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            // Only a missing DLL or missing entry point ends up here; any other exception reaches
            // the caller.
            return null;
        }
    }

    [DllImport("kernel32.dll")]
    private static extern uint GetSystemFirmwareTable(
        uint signatur, uint id, [Out] byte[]? puffer, uint groesse);

    /// <summary>Datenordner anlegen und auf LocalSystem und Administratoren beschraenken
    /// (ohne geerbte Rechte).</summary>
    public static void Anlegen()
    {
        foreach (var ordner in new[] { Daten, Tunnel, Eingang })
            Directory.CreateDirectory(ordner);

        var sicherheit = new DirectorySecurity();
        // Protecting the rules without keeping inherited entries drops every entry inherited from
        // the parent folder, so only the two rules added below remain.
        sicherheit.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        foreach (var sid in new[] { WellKnownSidType.LocalSystemSid,
                                     WellKnownSidType.BuiltinAdministratorsSid })
        {
            // ContainerInherit and ObjectInherit with PropagationFlags.None make each rule apply
            // to the folder, its subfolders and its files, including files that are created later.
            sicherheit.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(sid, null), FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None, AccessControlType.Allow));
        }
        // The access list is set on Daten only; Tunnel, Eingang and the files inside them get
        // these rules through inheritance.
        new DirectoryInfo(Daten).SetAccessControl(sicherheit);
    }

    /// <summary>Windows-Administratorrechte vorhanden.</summary>
    public static bool IstAdmin()
    {
        using var id = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>Windows-Administratorrechte vorhanden oder erreichbar: das Konto ist
    /// Mitglied der eingebauten Administratorengruppe.</summary>
    public static bool KannAdminWerden()
    {
        if (IstAdmin()) return true;   // bereits dauerhaft Administrator
        using var id = WindowsIdentity.GetCurrent();
        var admins = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null).Value;
        // Only the claim value is compared, so the Administrators SID is found whatever claim type
        // carries it. This includes a group that is in the token but not active, as in a
        // UAC-filtered token, where IsInRole returns false.
        return id.Claims.Any(c => c.Value == admins);
    }

    /// <summary>Laeuft unter dem Konto LocalSystem.</summary>
    public static bool IstSystem() =>
        WindowsIdentity.GetCurrent().User?.IsWellKnown(WellKnownSidType.LocalSystemSid) == true;

    /// <summary>Datei atomar schreiben (Temp + Move).</summary>
    public static void AtomarSchreiben(string datei, string inhalt)
    {
        // The temporary file sits next to the target, so the move stays within one folder and
        // readers see either the old or the new content. WriteAllText overwrites a .tmp file left
        // behind by an earlier failed write.
        var tmp = datei + ".tmp";
        File.WriteAllText(tmp, inhalt);
        File.Move(tmp, datei, overwrite: true);
    }
}
