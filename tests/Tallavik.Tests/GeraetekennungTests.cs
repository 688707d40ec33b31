using Tallavik.SecureVpn.Core;

namespace Tallavik.Tests;

public class GeraetekennungTests
{
    /// <summary>
    /// Rohe SMBIOS-Daten wie von GetSystemFirmwareTable: Kopf mit Version und Länge, dann eine
    /// BIOS-Struktur (Typ 0) mit einer Zeichenkette, die System-Struktur (Typ 1) mit der UUID
    /// 00 11 22 … FF und das Tabellenende (Typ 127).
    /// </summary>
    static byte[] Tabelle(byte major, byte minor)
    {
        byte[] daten = [0, 0x18, .. new byte[0x16], .. "BIOS\0\0"u8,
            1, 0x1B, 1, 0, 1, 2, 3, 4, .. Enumerable.Range(0, 16).Select(i => (byte)(i * 0x11)), 6, 0, 0, 0, 0,
            0x7F, 4, 2, 0, 0, 0];
        return [0, major, minor, 0, .. BitConverter.GetBytes(daten.Length), .. daten];
    }

    [Theory]
    [InlineData(3, 0, "33221100-5544-7766-8899-aabbccddeeff")]
    [InlineData(2, 4, "00112233-4455-6677-8899-aabbccddeeff")]
    public void UuidAusSmbios(byte major, byte minor, string uuid)
    {
        var roh = Tabelle(major, minor);
        Assert.Equal(Guid.Parse(uuid), Geraetekennung.UuidAusSmbios(roh));
        // Reicht die Struktur über das Ende der Daten hinaus, gilt die Tabelle als beschädigt.
        Assert.Null(Geraetekennung.UuidAusSmbios(roh[..50]));
    }

    [Theory]
    [InlineData(null, " mg ", "PC", "mg")]
    [InlineData(null, " ", "PC", "PC")]
    [InlineData("5d3b1f2a-8c4e-4f6a-9b1d-2e7c3a9f0b11", "mg", "PC", "smbios:5d3b1f2a-8c4e-4f6a-9b1d-2e7c3a9f0b11")]
    [InlineData("03000200-0400-0500-0006-000700080009", "mg", "PC", "smbios:03000200-0400-0500-0006-000700080009|mg")]
    [InlineData("ffffffff-ffff-ffff-ffff-ffffffffffff", null, "PC", "smbios:ffffffff-ffff-ffff-ffff-ffffffffffff|PC")]
    public void Bilden(string? uuid, string? machineGuid, string? rechner, string erwartet) =>
        Assert.Equal(erwartet, Geraetekennung.Bilden(uuid is null ? null : Guid.Parse(uuid), machineGuid, rechner));
}
