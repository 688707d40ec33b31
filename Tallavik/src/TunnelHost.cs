using System.Runtime.InteropServices;

/// <summary>
/// Einstieg in den Tunnel-Dienst von tunnel.dll.
/// </summary>
internal static class TunnelHost
{
    /// <summary>
    /// Runs the tunnel service from tunnel.dll for the given configuration file. The path is passed
    /// as a UTF-16 string using the cdecl convention.
    /// </summary>
    [DllImport("tunnel.dll", EntryPoint = "WireGuardTunnelService", CallingConvention = CallingConvention.Cdecl)]
    public static extern bool Run([MarshalAs(UnmanagedType.LPWStr)] string konfDatei);
}
