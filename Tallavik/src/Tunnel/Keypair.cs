/*
 * Produces an X25519 key pair by having the native tunnel library fill two 32-byte buffers, then
 * keeps both keys as Base64 strings.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace Tunnel;

/// <summary>X25519-Schlüsselpaar, Base64-kodiert.</summary>
public class Keypair {
    [DllImport("tunnel.dll", CallingConvention = CallingConvention.Cdecl)] static extern bool WireGuardGenerateKeypair(byte[] publicKey, byte[] privateKey);
    public readonly string Public, Private;
    public Keypair(string pub, string priv) { Public = pub; Private = priv; }
    public static Keypair Generate() {
        byte[] priv = new byte[32], pub = new byte[32];
        WireGuardGenerateKeypair(pub, priv);
        // Each 32-byte key becomes a 44-character Base64 string.
        return new Keypair(Convert.ToBase64String(pub), Convert.ToBase64String(priv));
    }
}
