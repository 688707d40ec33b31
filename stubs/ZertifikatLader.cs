// Stellvertreter fuer X509CertificateLoader (Microsoft.Bcl.Cryptography), nur unter Mono (net48
// ausserhalb von Windows): das Paket liest Zertifikate auf net48 ueber crypt32.dll
// (CryptQueryObject), die der Stellvertreter crypt32.c nicht hat. Mono liest DER selbst.
namespace System.Security.Cryptography.X509Certificates;

internal static class X509CertificateLoader
{
    /// <summary>Ein Zertifikat aus seinen DER-Bytes, ohne privaten Schluessel.</summary>
    public static X509Certificate2 LoadCertificate(byte[] daten) => new(daten);
}
