using System.Net;
using Tallavik.SecureVpn.Core;

namespace Tallavik.Tests;

public class DnsAbfrageTests
{
    [Fact]
    public void AnfrageBauen()
    {
        // Id 0x1234, recursion desired, one question; the trailing dot adds no empty label; type
        // A, class IN.
        Assert.Equal(
            [0x12, 0x34, 0x01, 0x00, 0, 1, 0, 0, 0, 0, 0, 0, 2, (byte)'v', (byte)'p', 2, (byte)'d', (byte)'e', 0, 0, 1, 0, 1],
            DnsAbfrage.AnfrageBauen(0x1234, "vp.de."));
        Assert.Throws<FormatException>(() => DnsAbfrage.AnfrageBauen(1, "a..de"));
    }

    /// <summary>
    /// Rcode 3 gives an empty list; a wrong id or a truncated answer throws.
    /// </summary>
    [Theory]
    [InlineData(0x1234, 0x8180, 0, "10.1.2.3")]
    [InlineData(0x1234, 0x8183, 0, "")]
    [InlineData(0x4321, 0x8180, 0, null)]
    [InlineData(0x1234, 0x8180, 2, null)]
    public void AntwortLesen(int id, int flags, int kuerzen, string? erwartet)
    {
        // Antwort auf die Frage: zuerst ein CNAME, dann der A-Eintrag, beide mit Verweis auf den Namen.
        var d = DnsAbfrage.AnfrageBauen((ushort)id, "vpn.firma.de").ToList();
        (d[2], d[3], d[7]) = ((byte)(flags >> 8), (byte)flags, 2);
        // 0xC0 12 points back to the question name at offset 12.
        d.AddRange([0xC0, 12, 0, 5, 0, 1, 0, 0, 0, 60, 0, 2, 0xC0, 12]);
        d.AddRange([0xC0, 12, 0, 1, 0, 1, 0, 0, 0, 60, 0, 4, 10, 1, 2, 3]);
        byte[] antwort = [.. d.Take(d.Count - kuerzen)];

        if (erwartet is null) Assert.Throws<FormatException>(() => DnsAbfrage.AntwortLesen(antwort, 0x1234));
        else Assert.Equal(erwartet, string.Join(",", DnsAbfrage.AntwortLesen(antwort, 0x1234)));
    }
}
