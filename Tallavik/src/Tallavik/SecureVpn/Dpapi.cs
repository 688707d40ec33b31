/*
 * Encrypts UTF-8 text with Windows DPAPI and stores the given name as the data description.
 * Decryption also checks that the returned description equals the expected name. Both methods pin
 * the managed input array so that its address stays valid during the native call. They then copy
 * DPAPI's output buffer into a managed array and release that buffer with LocalFree. Plaintext
 * byte arrays are zeroed once they are no longer needed.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Tallavik.SecureVpn;

/// <summary>
/// Verschlüsselung der Tunnel-Dateien mit DPAPI im Kontext des laufenden Kontos.
/// Die Beschreibung bindet die verschlüsselten Daten an einen Namen.
/// </summary>
internal static class Dpapi {
    /// <summary>
    /// Passed as the flags value so that DPAPI never shows a prompt; a call that would need user
    /// interaction fails instead.
    /// </summary>
    private const int UiForbidden = 0x1;

    /// <summary>
    /// Sequential layout mirrors the native DATA_BLOB, a length followed by a pointer, so the field
    /// order must stay as it is.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Blob {
        public int Laenge;
        public nint Daten;
    }

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(ref Blob ein, string beschreibung,
        nint entropie, nint res, nint prompt, int flags, ref Blob aus);

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptUnprotectData(ref Blob ein, out nint beschreibung,
        nint entropie, nint res, nint prompt, int flags, ref Blob aus);

    [DllImport("kernel32.dll")]
    private static extern nint LocalFree(nint p);

    /// <summary>Verschlüsselt mit DPAPI; <paramref name="name"/> ist die an die Datei gebundene Beschreibung.</summary>
    public static byte[] Verschluesseln(string text, string name) {
        byte[] klar = Encoding.UTF8.GetBytes(text);
        // The plaintext is pinned so the garbage collector cannot move it while crypt32 reads from
        // the address in the blob; the outer finally frees the handle.
        var ein = GCHandle.Alloc(klar, GCHandleType.Pinned);
        try {
            var e = new Blob { Laenge = klar.Length, Daten = ein.AddrOfPinnedObject() };
            var a = new Blob();
            if (!CryptProtectData(ref e, name, nint.Zero, nint.Zero, nint.Zero,
                UiForbidden, ref a))
                throw new Win32Exception(Marshal.GetLastWin32Error(), "DPAPI verschluesseln");
            // DPAPI allocates the output buffer itself, so it is copied into managed memory first
            // and then released with LocalFree.
            try {
                var k = new byte[a.Laenge];
                Marshal.Copy(a.Daten, k, 0, a.Laenge);
                return k;
            } finally { LocalFree(a.Daten); }
        } finally { Array.Clear(klar); ein.Free(); }
    }

    /// <summary>Entschlüsselt; scheitert, wenn DPAPI die Daten nicht entschlüsseln kann oder die Beschreibung nicht zu <paramref name="name"/> passt.</summary>
    public static string Entschluesseln(byte[] daten, string name) {
        var ein = GCHandle.Alloc(daten, GCHandleType.Pinned);
        try {
            var e = new Blob { Laenge = daten.Length, Daten = ein.AddrOfPinnedObject() };
            var a = new Blob();
            if (!CryptUnprotectData(ref e, out var beschreibung, nint.Zero, nint.Zero, nint.Zero,
                UiForbidden, ref a))
                throw new Win32Exception(Marshal.GetLastWin32Error(), "DPAPI entschluesseln");
            try {
                // Successful decryption alone is not enough: a file protected under a different
                // name is rejected here even though DPAPI could read it.
                string beschr = Marshal.PtrToStringUni(beschreibung)!;
                if (beschr != name)
                    throw new InvalidDataException(
                        $"Tunnel-Datei gehoert zu '{beschr}', nicht zu '{name}'");
                var klar = new byte[a.Laenge];
                Marshal.Copy(a.Daten, klar, 0, a.Laenge);
                // The UTF-8 bytes are zeroed after the string is built, so the plaintext remains
                // only in the returned string.
                try { return Encoding.UTF8.GetString(klar); } finally { Array.Clear(klar); }
            } finally { LocalFree(a.Daten); LocalFree(beschreibung); }
        } finally { ein.Free(); }
    }
}
