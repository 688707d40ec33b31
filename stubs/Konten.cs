// Stellvertreter fuer die Windows-Konten (WindowsIdentity, WindowsPrincipal, SecurityIdentifier),
// nur ausserhalb von Windows: SYSTEM und die Administratoren sind hier root. root gilt als SYSTEM in
// der Gruppe der Administratoren; andere Konten tragen die SIDs, die Samba Unix-Konten gibt
// (S-1-22-1-uid, S-1-22-2-gid).
using System.Runtime.InteropServices;
using System.Security.Claims;

namespace System.Security.Principal;

internal sealed class SecurityIdentifier
{
    /// <summary>Die bekannten SIDs, die der Code bildet.</summary>
    private static readonly Dictionary<WellKnownSidType, string> Bekannt = new()
    {
        [WellKnownSidType.LocalSystemSid] = "S-1-5-18",
        [WellKnownSidType.BuiltinAdministratorsSid] = "S-1-5-32-544",
        [WellKnownSidType.AuthenticatedUserSid] = "S-1-5-11",
    };

    public SecurityIdentifier(string sid) => Value = sid;

    public SecurityIdentifier(WellKnownSidType typ, SecurityIdentifier? domaene) : this(Bekannt[typ]) { }

    public string Value { get; }

    public bool IsWellKnown(WellKnownSidType typ) => Bekannt.TryGetValue(typ, out var sid) && sid == Value;

    public override string ToString() => Value;
}

internal sealed class WindowsIdentity : IDisposable
{
    private WindowsIdentity(SecurityIdentifier benutzer, params string[] gruppen)
    {
        User = benutzer;
        Claims = new[] { new Claim(ClaimTypes.PrimarySid, benutzer.Value) }
            .Concat(gruppen.Select(g => new Claim(ClaimTypes.GroupSid, g))).ToList();
    }

    public SecurityIdentifier? User { get; }

    public IEnumerable<Claim> Claims { get; }

    public static WindowsIdentity GetCurrent() => geteuid() == 0
        ? new(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), "S-1-5-32-544", "S-1-5-11")
        : new(new SecurityIdentifier("S-1-22-1-" + geteuid()), "S-1-22-2-" + getegid(), "S-1-5-11");

    public void Dispose() { }

    [DllImport("libc")] private static extern uint geteuid();
    [DllImport("libc")] private static extern uint getegid();
}

internal sealed class WindowsPrincipal(WindowsIdentity konto)
{
    /// <summary>Die eingebauten Rollen sind die Gruppen S-1-5-32-RID; der Wert der Rolle ist ihr RID.</summary>
    public bool IsInRole(WindowsBuiltInRole rolle) => konto.Claims.Any(c => c.Value == "S-1-5-32-" + (int)rolle);
}
