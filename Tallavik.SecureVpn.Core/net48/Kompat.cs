// Nur net48: was .NET Framework 4.8 gegenueber net10.0 fehlt und kein Paket liefert.
using System.Formats.Asn1;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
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

namespace System.Net.Http
{
    /// <summary>Die Einstellungen, die die Internet-Pruefung setzt, auf dem Handler von net48.</summary>
    internal sealed class SocketsHttpHandler : HttpClientHandler
    {
        /// <summary>net48 kennt keine eigene Frist fuer den Verbindungsaufbau; es gilt die des HttpClient.</summary>
        public TimeSpan ConnectTimeout { get; set; }
    }
}

namespace System.Security.Cryptography.X509Certificates
{
    /// <summary>Liest die DNS-Namen (dNSName, [2] IA5String) aus der Erweiterung 2.5.29.17.</summary>
    internal sealed class X509SubjectAlternativeNameExtension
    {
        private readonly byte[] _roh;

        public X509SubjectAlternativeNameExtension(byte[] roh, bool kritisch) => _roh = roh;

        public IEnumerable<string> EnumerateDnsNames()
        {
            var namen = new List<string>();
            var liste = new AsnReader(_roh, AsnEncodingRules.DER).ReadSequence();
            var dns = new Asn1Tag(TagClass.ContextSpecific, 2);
            while (liste.HasData)
            {
                if (liste.PeekTag() == dns) namen.Add(liste.ReadCharacterString(UniversalTagNumber.IA5String, dns));
                else liste.ReadEncodedValue();
            }
            return namen;
        }
    }
}

namespace Tallavik.SecureVpn.Core
{
    public static partial class WgKonfig
    {
        private static readonly Regex EndpunktAusdruck = new(@"^\[?(?<h>[^\]]+?)\]?:(?<p>\d{1,5})$", RegexOptions.Compiled);
        private static partial Regex EndpunktMuster() => EndpunktAusdruck;
    }

    internal static class Kompat
    {
        extension(StringSplitOptions)
        {
            /// <summary>Der Wert von net10.0; die Zerlegung unten setzt ihn um.</summary>
            public static StringSplitOptions TrimEntries => (StringSplitOptions)2;
        }

        public static string[] Split(this string text, char trenner, StringSplitOptions optionen)
        {
            IEnumerable<string> teile = text.Split(trenner);
            if (optionen.HasFlag(StringSplitOptions.TrimEntries)) teile = teile.Select(t => t.Trim());
            if (optionen.HasFlag(StringSplitOptions.RemoveEmptyEntries)) teile = teile.Where(t => t.Length > 0);
            return teile.ToArray();
        }

        extension(Dns)
        {
            public static async Task<IPAddress[]> GetHostAddressesAsync(string name, AddressFamily familie, CancellationToken ct)
                => (await Dns.GetHostAddressesAsync(name).WaitAsync(ct)).Where(ip => ip.AddressFamily == familie).ToArray();
        }

        /// <summary>Der oeffentliche Schluessel als DER (SubjectPublicKeyInfo), wie net10.0 ihn liefert.</summary>
        public static byte[] ExportSubjectPublicKeyInfo(this PublicKey schluessel)
        {
            var w = new AsnWriter(AsnEncodingRules.DER);
            using (w.PushSequence())
            {
                using (w.PushSequence())
                {
                    w.WriteObjectIdentifier(schluessel.Oid.Value!);
                    if (schluessel.EncodedParameters.RawData is { Length: > 0 } p) w.WriteEncodedValue(p);
                }
                w.WriteBitString(schluessel.EncodedKeyValue.RawData);
            }
            return w.Encode();
        }
    }
}
