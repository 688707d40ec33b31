/*
 * Checks whether an address reaches the expected office device and reads its certificate.
 * HolenAsync trims and splits the address, resolves names, keeps only permitted addresses, drops
 * those routed through the tunnel, then tries each remaining IP with EinzelnAsync, which connects
 * by TCP within a time limit and runs a TLS handshake only to capture the certificate.
 * PruefenAsync adds the comparison with the stored lighthouse through LeuchtturmBewertung.Passt.
 * Failures come back as a LeuchtturmAntwort with a state and a sentence for the user, while
 * cancellation of the caller's token still propagates.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using Tallavik.Lizenz;

namespace Tallavik.SecureVpn.Core;

/// <summary>Ergebnis einer Prüfung: der Stand und für die Oberfläche ein Satz.</summary>
public sealed record LeuchtturmAntwort(LeuchtturmStand Stand, string Text, IPAddress? Ip = null, ZertInfo? Zert = null);

/// <summary>
/// Prüft einen Leuchtturm: löst einen Namen auf, lässt nur zulässige (private) Adressen gelten,
/// verbindet sich per HTTPS mit SNI und liest den Fingerabdruck.
/// </summary>
public sealed class LeuchtturmAbfrage
{
    /// <summary>
    /// When null, no address is treated as tunnel-routed and none is dropped.
    /// </summary>
    private readonly Func<IPAddress, bool>? _ueberTunnel;
    private readonly Func<IPAddress, bool> _zulaessig;
    private readonly TimeSpan _limit;
    private readonly Func<string, CancellationToken, Task<IPAddress[]>> _aufloesen;

    public LeuchtturmAbfrage(
        Func<IPAddress, bool>? ueberTunnel = null,
        Func<IPAddress, bool>? zulaessig = null,
        TimeSpan? zeitlimit = null,
        Func<string, CancellationToken, Task<IPAddress[]>>? aufloesen = null)
    {
        _ueberTunnel = ueberTunnel;
        _zulaessig = zulaessig ?? Netzadresse.IstPrivat;
        _limit = zeitlimit ?? TimeSpan.FromSeconds(3);
        // The default asks for IPv4 only, so a name with just IPv6 records yields no hits and ends
        // as NameUnbekannt.
        _aufloesen = aufloesen ?? ((n, ct) => Dns.GetHostAddressesAsync(n, AddressFamily.InterNetwork, ct));
    }

    /// <summary>
    /// Prüft den Leuchtturm unter seiner angezeigten Adresse.
    /// Stand <see cref="LeuchtturmStand.FremdesZertifikat"/>, wenn das Zertifikat nicht dazu passt.
    /// </summary>
    public async Task<LeuchtturmAntwort> PruefenAsync(Leuchtturm l, CancellationToken ct)
    {
        // The stored Name is passed as SNI fallback; HolenAsync uses it only when the displayed
        // address is an IP literal.
        var t = await HolenAsync(l.AnzeigeAdresse(), l.Name, ct);
        // Without a certificate the answer already carries its failure state and is returned
        // unchanged.
        if (t.Zert is null) return t;
        return LeuchtturmBewertung.Passt(l, t.Zert)
            ? t with { Stand = LeuchtturmStand.Passt, Text = "passt" }
            : t with
            {
                Stand = LeuchtturmStand.FremdesZertifikat,
                Text = $"Zertifikat unbekannt: {t.Zert.Beschreibung(DateTime.Now)} Schlüssel {Hex.Kurz(t.Zert.Schluessel)}",
            };
    }

    /// <summary>
    /// Holt, was eine Adresse trägt: ein Gerät mit HTTPS und sein Zertifikat. Mehr nicht; ob das zum
    /// Gespeicherten passt, sagt <see cref="PruefenAsync"/>.
    /// </summary>
    public async Task<LeuchtturmAntwort> HolenAsync(string adresse, string? sniName, CancellationToken ct)
    {
        adresse = adresse.Trim();
        if (LeuchtturmAdresse.Zerlegen(adresse) is not (var host, var port))
            return new(LeuchtturmStand.AdresseUngueltig, $"„{adresse}“ ist keine gültige Adresse. Beispiele: 192.168.10.1 oder fw.kunde.de");

        bool istName = !IPAddress.TryParse(host, out var erstes);
        IPAddress[] treffer;
        if (!istName) treffer = [erstes!];
        else
        {
            // Resolver errors count as no hits unless the caller cancelled, in which case the
            // exception propagates.
            try { treffer = await _aufloesen(host, ct); }
            catch when (!ct.IsCancellationRequested) { treffer = []; }
            if (treffer.Length == 0)
                return new(LeuchtturmStand.NameUnbekannt, $"{host} ist hier unbekannt (keine DNS-Auflösung). Bitte die Schreibweise prüfen oder die IP-Adresse eintragen.");
        }
        var zulaessigeIps = treffer.Where(_zulaessig).ToList();
        // Only the first resolved address appears in the message, even if several were public.
        if (zulaessigeIps.Count == 0)
            return new(LeuchtturmStand.OeffentlicheAdresse, istName
                ? $"{host} zeigt hier auf die öffentliche Adresse {treffer[0]}. Die ist auch von unterwegs erreichbar, damit lässt sich das Büro nicht erkennen. Bitte die interne IP der Firewall eintragen oder im Büro-DNS einen internen Eintrag für {host} anlegen."
                : $"{host} ist eine öffentliche Adresse und von überall erreichbar, damit lässt sich das Büro nicht erkennen. Bitte die interne Adresse eines Geräts im Büro eintragen, meist die der Firewall (z. B. 192.168.10.1).", treffer[0]);

        var ohneTunnel = _ueberTunnel is null ? zulaessigeIps : zulaessigeIps.Where(ip => !_ueberTunnel(ip)).ToList();
        if (ohneTunnel.Count == 0)
            return new(LeuchtturmStand.UeberTunnel,
                $"{adresse} wird gerade über den VPN-Tunnel erreicht und zählt deshalb nicht. Den Fingerabdruck bitte im Büro ohne VPN holen.", zulaessigeIps[0]);

        LeuchtturmAntwort? beste = null;
        foreach (var ip in ohneTunnel)
        {
            // For a name the name itself is the SNI; for an IP literal it is sniName if given,
            // otherwise the IP text.
            var antwort = await EinzelnAsync(ip, port, sni: istName ? host : sniName ?? host, adresse, istName, ct);
            if (antwort.Zert is not null) return antwort;       // gefunden, der Treffer erzählt alles
            // Without a certificate, the answer whose Stand has the highest enum value is kept, so
            // the declaration order of LeuchtturmStand ranks the failures shown to the user.
            if (beste is null || antwort.Stand > beste.Stand) beste = antwort;
        }
        // Not null, because ohneTunnel holds at least one address here.
        return beste!;
    }

    private async Task<LeuchtturmAntwort> EinzelnAsync(IPAddress ip, int port, string sni, string adresse, bool istName, CancellationToken ct)
    {
        string wo = istName ? $"{adresse} ({ip})" : adresse;
        // The linked source applies the per-address limit (3 seconds by default) to connect and
        // handshake while the caller's cancellation still reaches both.
        using var kurz = CancellationTokenSource.CreateLinkedTokenSource(ct);
        kurz.CancelAfter(_limit);

        using var tcp = new TcpClient(ip.AddressFamily);
        // A refused connection means a host answered, giving PortZu; any other error, including
        // the limit running out, gives KeinGeraet.
        try { await tcp.ConnectAsync(ip, port, kurz.Token); }
        catch (SocketException x) when (x.SocketErrorCode == SocketError.ConnectionRefused)
        {
            return new(LeuchtturmStand.PortZu, $"Das Gerät unter {wo} antwortet, bietet aber kein HTTPS an (Port {port} geschlossen). Bitte ein Gerät mit Weboberfläche wählen, meist die Firewall.", ip);
        }
        catch when (!ct.IsCancellationRequested)
        {
            return new(LeuchtturmStand.KeinGeraet, $"Unter {wo} meldet sich kein Gerät. Bitte die Adresse prüfen und ob das Gerät eingeschaltet ist. Der Fingerabdruck lässt sich nur im Büro holen; meist passt die interne IP der Firewall.", ip);
        }
        ZertInfo? zert = null;
        try
        {
            using var ssl = new SslStream(tcp.GetStream(), leaveInnerStreamOpen: false,
                // Nicht abweisen: gebraucht wird nur das Zertifikat; ob es passt, entscheidet PruefenAsync.
                // Ein abweichender Name allein macht es nicht unglaubwürdig.
                userCertificateValidationCallback: (_, c, _, fehler) =>
                {
                    if (c is not null)
                        using (var z = X509CertificateLoader.LoadCertificate(c.GetRawCertData()))
                            zert = ZertInfo.Aus(z, (fehler & ~SslPolicyErrors.RemoteCertificateNameMismatch) == SslPolicyErrors.None);
                    // Accepting every certificate lets the handshake proceed; matching is decided
                    // later by PruefenAsync.
                    return true;
                });
            // SslProtocols.None leaves the protocol choice to the system; WaitAsync bounds the
            // handshake by the short token.
            await ssl.AuthenticateAsClientAsync(sni, null, System.Security.Authentication.SslProtocols.None,
                checkCertificateRevocation: false).WaitAsync(kurz.Token);
        }
        catch when (!ct.IsCancellationRequested && zert is null)
        {
            // The handshake failed before any certificate was seen; if one was seen, the next
            // clause continues with it.
            return new(LeuchtturmStand.KeinHttps, $"Unter {wo} antwortet etwas auf Port {port}, aber nicht mit HTTPS.", ip);
        }
        catch when (!ct.IsCancellationRequested) { /* Zertifikat trotzdem gesehen, weiter. */ }
        // Reached when the handshake finished but the callback never received a certificate.
        if (zert is null)
            return new(LeuchtturmStand.KeinHttps, $"Unter {wo} antwortet etwas auf Port {port}, aber nicht mit HTTPS.", ip);
        return new(LeuchtturmStand.Erreicht, "erreicht", ip, zert);
    }
}
