// Nur net48: was .NET Framework 4.8 gegenueber net10.0 fehlt und kein Paket liefert.
using System.Text.RegularExpressions;

namespace System.Text.RegularExpressions
{
    /// <summary>Auf net48 erzeugt kein Generator den Ausdruck; die zweite Haelfte steht unten.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class GeneratedRegexAttribute : Attribute
    {
        public GeneratedRegexAttribute(string muster) { }
    }
}

namespace Tallavik.SecureVpn
{
    internal static class Kompat
    {
        extension(nint)
        {
            /// <summary>Unter net48 reicht nint die Mitglieder von IntPtr nicht weiter.</summary>
            public static nint Zero => IntPtr.Zero;
        }
    }

    public sealed partial class Nrpt
    {
        private static readonly Regex SicherAusdruck = new(@"^[A-Za-z0-9.\-:]+$", RegexOptions.Compiled);
        private static partial Regex Sicher() => SicherAusdruck;
    }
}
