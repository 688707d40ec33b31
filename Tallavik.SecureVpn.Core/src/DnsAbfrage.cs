/*
 * Resolves a name to IPv4 addresses by sending a hand-built DNS query over UDP to each listed
 * server in turn and returning the first non-empty result. AAsync builds the query with
 * AnfrageBauen under a random ID. AntwortLesen checks that ID and walks the reply, using
 * NameUeberspringen to step over names. An address literal skips the lookup entirely. An empty
 * list means no server gave usable A records.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace Tallavik.SecureVpn.Core;

/// <summary>
/// Fragt die A-Einträge eines Namens per UDP direkt bei festen DNS-Servern ab.
/// </summary>
public static class DnsAbfrage
{
    public static async Task<IReadOnlyList<IPAddress>> AAsync(string name, IEnumerable<string> server, CancellationToken ct)
    {
        if (IPAddress.TryParse(name, out var literal))
        {
            return [literal];
        }
        foreach (var ziel in server)
        {
            if (!IPAddress.TryParse(ziel, out var addr))
            {
                continue;
            }
            try
            {
                // GetInt32 excludes its upper bound, so the ID lies in 1..0xFFFE. A reply carrying
                // a different ID makes AntwortLesen throw FormatException, which moves on to the
                // next server.
                var id = (ushort)RandomNumberGenerator.GetInt32(1, 0xFFFF);
                using var udp = new UdpClient(addr.AddressFamily);
                using var zeit = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // Each server gets at most three seconds. Because the source is linked, outside
                // cancellation also stops the wait.
                zeit.CancelAfter(TimeSpan.FromSeconds(3));
                var frage = AnfrageBauen(id, name);
                await udp.SendAsync(frage, new IPEndPoint(addr, 53), zeit.Token);
                var antwort = await udp.ReceiveAsync(zeit.Token);
                var ips = AntwortLesen(antwort.Buffer, id);
                if (ips.Count > 0)
                {
                    return ips;
                }
            }
            // Zeitüberschreitung, Netzfehler oder unbrauchbare Antwort: weiter mit
            // dem nächsten Server. Nur ein Abbruch von außen wird weitergereicht.
            catch (Exception ex) when (ex is OperationCanceledException or SocketException or FormatException)
            {
                // Tells cancellation by the caller apart from the local three-second timeout,
                // which only skips this server.
                if (ct.IsCancellationRequested)
                {
                    throw;
                }
            }
        }
        return Array.Empty<IPAddress>();
    }

    /// <summary>Baut eine DNS-Anfrage nach dem A-Eintrag des Namens.</summary>
    public static byte[] AnfrageBauen(ushort id, string name)
    {
        var p = new List<byte>(64);
        Span<byte> kopf = stackalloc byte[12];
        BinaryPrimitives.WriteUInt16BigEndian(kopf, id);
        // 0x0100 sets only the recursion-desired bit; the count written next says one question
        // follows.
        BinaryPrimitives.WriteUInt16BigEndian(kopf[2..], 0x0100);
        BinaryPrimitives.WriteUInt16BigEndian(kopf[4..], 1);
        p.AddRange(kopf.ToArray());
        foreach (var teil in name.TrimEnd('.').Split('.'))
        {
            var b = System.Text.Encoding.ASCII.GetBytes(teil);
            // Labels must be 1 to 63 bytes, so an empty name or "a..b" throws. For example,
            // "intern.lan" becomes 6 "intern" 3 "lan".
            if (b.Length is 0 or > 63)
            {
                throw new FormatException($"ungueltiger Name {name}");
            }
            p.Add((byte)b.Length);
            p.AddRange(b);
        }
        // The zero byte ends the name; then type 1 (A) and class 1 (IN) follow.
        p.AddRange([0, 0x00, 0x01, 0x00, 0x01]);
        return [.. p];
    }

    /// <summary>Die Adressen aus einer DNS-Antwort.</summary>
    public static List<IPAddress> AntwortLesen(byte[] d, ushort id)
    {
        if (d.Length < 12 || BinaryPrimitives.ReadUInt16BigEndian(d) != id)
        {
            throw new FormatException("falsche Antwort-ID");
        }
        var flags = BinaryPrimitives.ReadUInt16BigEndian(d.AsSpan(2));
        // Requires the response bit and a response code of 0. Errors such as an unknown name yield
        // an empty list, not an exception.
        if ((flags & 0x8000) == 0 || (flags & 0xF) != 0)
        {
            return [];
        }
        var zahlFragen = BinaryPrimitives.ReadUInt16BigEndian(d.AsSpan(4));
        var zahlAntworten = BinaryPrimitives.ReadUInt16BigEndian(d.AsSpan(6));
        var pos = 12;
        for (var i = 0; i < zahlFragen; i++)
        {
            // Each question is a name followed by 4 bytes of type and class.
            pos = NameUeberspringen(d, pos) + 4;
        }
        var ips = new List<IPAddress>();
        for (var i = 0; i < zahlAntworten; i++)
        {
            pos = NameUeberspringen(d, pos);
            // The fixed record fields take 10 bytes: type, class, 4-byte TTL and data length, so
            // the length sits at offset 8.
            if (pos + 10 > d.Length)
            {
                throw new FormatException("Antwort zu kurz");
            }
            var typ = BinaryPrimitives.ReadUInt16BigEndian(d.AsSpan(pos));
            var len = BinaryPrimitives.ReadUInt16BigEndian(d.AsSpan(pos + 8));
            pos += 10;
            if (pos + len > d.Length)
            {
                throw new FormatException("Antwort zu kurz");
            }
            // Keeps only 4-byte A records. Other types, such as CNAME, are stepped over by their
            // length.
            if (typ == 1 && len == 4)
            {
                ips.Add(new IPAddress(d.AsSpan(pos, 4).ToArray()));
            }
            pos += len;
        }
        return ips;
    }

    static int NameUeberspringen(byte[] d, int pos)
    {
        while (true)
        {
            if (pos >= d.Length)
            {
                throw new FormatException("Name unvollstaendig");
            }
            var z = d[pos];
            if (z == 0)
            {
                return pos + 1;
            }
            // A compression pointer is two bytes and ends the name here; it is not followed.
            if ((z & 0xC0) == 0xC0)
            {
                return pos + 2;
            }
            pos += 1 + z;
        }
    }
}
