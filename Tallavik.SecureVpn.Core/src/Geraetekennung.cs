namespace Tallavik.SecureVpn.Core;

/// <summary>
/// Bildet die Kennung des Geräts aus der SMBIOS-UUID des Mainboards. Manche
/// Hersteller tragen dort einen festen Platzhalter ein, der für viele Geräte
/// gleich ist. Dann wird die Kennung um MachineGuid oder Rechnernamen ergänzt.
/// </summary>
public static class Geraetekennung
{
    /// <summary>Ob die UUID leer, voll gesetzt oder ein bekannter Platzhalter ist.</summary>
    public static bool IstPlatzhalter(Guid uuid)
    {
        // All 0x00 or all 0xFF means the board supplies no real UUID.
        var roh = uuid.ToByteArray();
        return roh.All(x => x == 0x00) || roh.All(x => x == 0xFF) ||
            BekanntePlatzhalter.Contains(uuid.ToString("D"));
    }

    /// <summary>
    /// Die Kennung des Geräts.
    /// <para/>
    /// Fehlt die UUID des Mainboards, gilt die MachineGuid oder, falls sie fehlt,
    /// der Rechnername. Ist die UUID ein Platzhalter, wird dieser Name angehängt.
    /// </summary>
    public static string Bilden(Guid? smbiosUuid, string? machineGuid, string? rechnername)
    {
        // MachineGuid is preferred; blank or whitespace-only values fall back to the computer
        // name, which may itself be null.
        var name = string.IsNullOrWhiteSpace(machineGuid) ? rechnername : machineGuid.Trim();
        if (smbiosUuid is not { } uuid)
        {
            return name!;
        }
        var mainboard = "smbios:" + uuid.ToString("D");
        // A placeholder UUID is shared by many devices, so the name is appended to keep the ID
        // unique.
        return IstPlatzhalter(uuid) ? mainboard + "|" + name : mainboard;
    }

    /// <summary>Liest die UUID aus den rohen SMBIOS-Tabellen. Das Feld stammt aus
    /// Typ 1, <i>System Information</i>. Ab SMBIOS 2.6 liegen die ersten drei Felder
    /// in der Bytefolge vor, die <see cref="Guid"/> erwartet, davor werden sie
    /// umgedreht.</summary>
    public static Guid? UuidAusSmbios(byte[]? roh)
    {
        if (roh is null || roh.Length < 8)
        {
            return null;
        }
        var (magjor, magMinor) = (roh[1], roh[2]);
        // Bytes 4 to 7 hold the table length; the table data starts at offset 8.
        var bytesInsgesamt = BitConverter.ToInt32(roh, 4);
        var ende = Math.Min(roh.Length, 8 + Math.Max(0, bytesInsgesamt));
        var stelle = 8;
        while (stelle + 4 <= ende)
        {
            var art = roh[stelle];
            var länge = roh[stelle + 1];
            // Every structure header is at least 4 bytes. A length beyond the table end means
            // damaged data, so null is returned instead of reading past it.
            if (länge < 4 || stelle + länge > ende)
            {
                return null;
            }
            if (art == 1)
            {
                // The UUID lies at offsets 8 to 23 of the structure, so the formatted part must be
                // at least 0x19 bytes.
                if (länge < 0x19)
                {
                    return null;
                }
                var bytes = roh.AsSpan(stelle + 8, 16).ToArray();
                if (magjor < 2 || (magjor == 2 && magMinor < 6))
                {
                    Array.Reverse(bytes, 0, 4);
                    Array.Reverse(bytes, 4, 2);
                    Array.Reverse(bytes, 6, 2);
                }
                return new Guid(bytes);
            }
            // Type 0x7F marks the end of the table.
            if (art == 0x7F)
            {
                return null;
            }
            // Hinter dem formatierten Teil folgen die Zeichenketten der Struktur,
            // abgeschlossen durch zwei Null-Bytes.
            var index = stelle + länge;
            while (index + 1 < ende && (roh[index] != 0 || roh[index + 1] != 0))
            {
                index++;
            }
            stelle = index + 2;
        }
        return null;
    }

    // Feste Werte, die manche Hersteller statt einer echten UUID eintragen.
    static readonly HashSet<string> BekanntePlatzhalter = new(StringComparer.OrdinalIgnoreCase)
    {
        "03000200-0400-0500-0006-000700080009",
        "00020003-0004-0005-0006-000700080009",
        "12345678-1234-5678-90ab-cddeefaabbcc"
    };
}
