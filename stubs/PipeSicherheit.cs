// Stellvertreter fuer PipeSecurity, PipeAccessRule und NamedPipeServerStreamAcl (Zugriffsrechte
// einer Named Pipe unter Windows), nur ausserhalb von Windows. .NET legt die Pipe hier als
// Unix-Socket <Temp>/CoreFxPipe_<Name> an; die Regeln werden zu dessen Rechten: der Besitzer (root,
// hier SYSTEM und Administratoren) liest und schreibt immer; erlaubt eine Regel den angemeldeten
// Benutzern (S-1-5-11) Lesen und Schreiben, duerfen das alle Konten, sonst niemand sonst.
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;

namespace System.IO.Pipes;

internal sealed class PipeAccessRule(SecurityIdentifier identity, PipeAccessRights rechte, AccessControlType art)
{
    public SecurityIdentifier IdentityReference => identity;
    public PipeAccessRights PipeAccessRights => rechte;
    public AccessControlType AccessControlType => art;
}

internal sealed class PipeSecurity
{
    internal readonly List<PipeAccessRule> Regeln = new();

    public void AddAccessRule(PipeAccessRule regel) => Regeln.Add(regel);
}

internal static class NamedPipeServerStreamAcl
{
    public static NamedPipeServerStream Create(string pipeName, PipeDirection direction, int maxNumberOfServerInstances,
        PipeTransmissionMode transmissionMode, PipeOptions options, int inBufferSize, int outBufferSize, PipeSecurity? pipeSecurity)
    {
        var pipe = new NamedPipeServerStream(pipeName, direction, maxNumberOfServerInstances, transmissionMode, options, inBufferSize, outBufferSize);
        var alle = pipeSecurity?.Regeln.Any(r => r.AccessControlType == AccessControlType.Allow && r.IdentityReference.Value == "S-1-5-11"
            && r.PipeAccessRights.HasFlag(PipeAccessRights.ReadWrite)) == true;
        File.SetUnixFileMode(Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + pipeName), UnixFileMode.UserRead | UnixFileMode.UserWrite
            | (alle ? UnixFileMode.GroupRead | UnixFileMode.GroupWrite | UnixFileMode.OtherRead | UnixFileMode.OtherWrite : 0));
        return pipe;
    }
}
