// Stellvertreter fuer DirectorySecurity, FileSystemAccessRule und DirectoryInfo.SetAccessControl
// (Zugriffsrechte eines Ordners unter Windows), nur ausserhalb von Windows: Regeln fuer SYSTEM und
// die Administratoren (hier root, der Besitzer) werden zu den Besitzerrechten; ohne geerbte Rechte
// bleiben Gruppe und andere aussen vor, sonst lesen sie wie die Benutzer unter ProgramData.
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace System.Security.AccessControl;

internal sealed class FileSystemAccessRule
{
    /// <summary>Vererbung braucht es hier nicht: was im Ordner liegt, erreicht nur, wer ihn betreten darf.</summary>
    public FileSystemAccessRule(SecurityIdentifier identity, FileSystemRights rechte,
        InheritanceFlags vererbung, PropagationFlags weitergabe, AccessControlType art)
        => (IdentityReference, FileSystemRights, AccessControlType) = (identity, rechte, art);

    public SecurityIdentifier IdentityReference { get; }
    public FileSystemRights FileSystemRights { get; }
    public AccessControlType AccessControlType { get; }
}

internal sealed class DirectorySecurity
{
    internal readonly List<FileSystemAccessRule> Regeln = new();
    internal bool Geschuetzt;

    public void SetAccessRuleProtection(bool isProtected, bool preserveInheritance) => Geschuetzt = isProtected;

    public void AddAccessRule(FileSystemAccessRule regel) => Regeln.Add(regel);
}

internal static class Ordnerrechte
{
    public static void SetAccessControl(this DirectoryInfo ordner, DirectorySecurity sicherheit)
    {
        var besitzer = sicherheit.Regeln.Any(r => r.AccessControlType == AccessControlType.Allow
            && r.FileSystemRights.HasFlag(FileSystemRights.FullControl)
            && r.IdentityReference.Value is "S-1-5-18" or "S-1-5-32-544");
        uint modus = (besitzer ? 0x1C0u : 0) | (sicherheit.Geschuetzt ? 0 : 0x2Du);   // 0700, 0055
        if (chmod(ordner.FullName, modus) != 0) throw new UnauthorizedAccessException(ordner.FullName);
    }

    [DllImport("libc", SetLastError = true)] private static extern int chmod(string pfad, uint modus);
}
