/*
 * Builds a map from each wireless adapter's GUID to the SSID of its current connection. It walks
 * the WLAN handle, the interface list and each per-interface query result, and a nested finally
 * releases each of them. Interface entries and the SSID are read at fixed byte offsets in the
 * unmanaged buffers. Adapters whose query fails or whose SSID length lies outside 1 to 32 are
 * skipped, and a missing wlanapi.dll leaves the map empty.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Tallavik.SecureVpn;

/// <summary>WLAN-Adapter (<c>wlanapi</c>) fuer die Wiederaufnahme am selben Netz.</summary>
/// <remarks>Die SSID wird ueber das WLAN‑API gelesen: <c>WlanOpenHandle</c>,
/// <c>WlanEnumInterfaces</c>, <c>WlanQueryInterface(ConnectionAttributes)</c>,
/// <c>WlanCloseHandle</c>.</remarks>
public static class Wlan
{
    private const int WlanGroesse = 532;
    private const int ConnAttrOffset = 520;

    [DllImport("wlanapi.dll")]
    private static extern int WlanOpenHandle(uint version, nint r, out uint neg, out nint h);

    [DllImport("wlanapi.dll")]
    private static extern int WlanCloseHandle(nint h, nint r);

    [DllImport("wlanapi.dll")]
    private static extern int WlanEnumInterfaces(nint h, nint r, out nint liste);

    [DllImport("wlanapi.dll")]
    private static extern int WlanQueryInterface(nint h, ref Guid g, int op, nint r,
        out int groesse, out nint daten, nint typ);

    [DllImport("wlanapi.dll")]
    private static extern void WlanFreeMemory(nint p);

    /// <summary>Adapter-Kennung (GUID, klein) → SSID; leer, wo kein WLAN faellt.</summary>
    public static Dictionary<string, string> Ssids()
    {
        var ergebnis = new Dictionary<string, string>();
        try
        {
            // A non-zero return code means the call failed, and an empty map is returned.
            if (WlanOpenHandle(2, nint.Zero, out _, out var handle) != 0) return ergebnis;
            try
            {
                if (WlanEnumInterfaces(handle, nint.Zero, out var liste) != 0) return ergebnis;
                try
                {
                    // The list starts with an item count, and the entries begin 8 bytes later,
                    // each WlanGroesse bytes long and starting with the adapter GUID; for example,
                    // the entry for i = 2 starts at liste + 8 + 1064.
                    var anzahl = Marshal.ReadInt32(liste);
                    for (var i = 0; i < anzahl; i++)
                    {
                        var eintrag = liste + 8 + i * WlanGroesse;
                        var guid = Marshal.PtrToStructure<Guid>(eintrag);
                        // A failed query skips only this adapter, and no daten buffer is freed for
                        // it.
                        if (WlanQueryInterface(handle, ref guid, 7, nint.Zero,
                            out _, out var daten, nint.Zero) != 0) continue;
                        try
                        {
                            var laenge = Marshal.ReadInt32(daten, ConnAttrOffset);
                            // An SSID holds at most 32 bytes; continue still runs the finally
                            // below, so daten is freed for skipped adapters too.
                            if (laenge is <= 0 or > 32) continue;
                            var puffer = new byte[laenge];
                            // The SSID bytes follow the 4-byte length field that was read at
                            // ConnAttrOffset.
                            Marshal.Copy(daten + ConnAttrOffset + 4, puffer, 0, laenge);
                            // WLAN-Stack nutzt UTF-8 fuer die SSID (nicht UTF-16):
                            ergebnis[guid.ToString().ToLowerInvariant()] = Encoding.UTF8.GetString(puffer);
                        }
                        finally { WlanFreeMemory(daten); }
                    }
                }
                finally { WlanFreeMemory(liste); }
            }
            finally { WlanCloseHandle(handle, nint.Zero); }
        }
        catch (DllNotFoundException) { }   // Server-Core ohne WLAN-Dienst
        // Keys are lower-case GUID text, so callers must look them up in lower case.
        return ergebnis;
    }
}
