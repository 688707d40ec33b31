using System.Net;
using System.Net.Http;

namespace Tallavik.SecureVpn.Core;

/// <summary>
/// Prüfung der Internetverbindung. Eine bekannte Adresse wird abgerufen, um zu
/// erkennen, ob das Netz frei durchgeht oder eine Anmeldeseite dazwischenliegt.
/// </summary>
public sealed class InternetPruefung : IInternetPruefer
{
    readonly InternetPruefKonfig _konf;
    readonly HttpClient _http;

    public InternetPruefung(InternetPruefKonfig konf, HttpMessageHandler? handler = null)
    {
        _konf = konf;
        // Redirects are not followed, so a login page's redirect stays visible. No proxy and no
        // cookies are used, so a proxy or a stored session cannot hide the real network.
        handler ??= new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            UseProxy = false,
            UseCookies = false,
            ConnectTimeout = TimeSpan.FromSeconds(5)
        };
        // The whole request is limited to 8 seconds, the connection setup to 5 seconds.
        _http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(8) };
    }

    public async Task<InternetErgebnis> PruefenAsync(CancellationToken ct)
    {
        try
        {
            using var antwort = await _http.GetAsync(_konf.Url, HttpCompletionOption.ResponseContentRead, ct);
            var code = (int)antwort.StatusCode;
            // Eine Umleitung deutet auf eine Anmeldeseite hin. Ihr wird nicht
            // gefolgt (AllowAutoRedirect = false), gemeldet wird das Ziel aus dem
            // Location-Kopf der Antwort.
            if (code >= 300 && code < 400)
            {
                var nach = antwort.Headers.Location;
                // A relative Location is resolved against the check URL.
                var ziel = nach is null ? _konf.Url : (nach.IsAbsoluteUri ? nach : new Uri(new Uri(_konf.Url), nach)).ToString();
                return new InternetErgebnis(InternetZustand.Anmeldeseite, ziel, $"Umleitung {code}");
            }
            var text = await antwort.Content.ReadAsStringAsync(ct);
            // Maßgebend ist der Inhalt der Antwort.
            if (antwort.StatusCode == HttpStatusCode.OK && text.Trim() == _konf.Erwartet.Trim())
            {
                return new InternetErgebnis(InternetZustand.Frei, null, null);
            }
            // Eine andere Antwort als erwartet bedeutet auf einem Gerät unterwegs: ein Router
            // mit Anmeldeseite, die nicht umleitet, sondern eine Seite zeigt.
            return new InternetErgebnis(InternetZustand.Anmeldeseite, _konf.Url,
                $"HTTP {code}, unerwarteter Inhalt");
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)  // Zeitüberschreitung der Prüfung
        {
            return new InternetErgebnis(InternetZustand.KeinInternet, null, "Zeitueberschreitung");
        }
        catch (HttpRequestException ex)  // keine Internetverbindung
        {
            return new InternetErgebnis(InternetZustand.KeinInternet, null, ex.Message);
        }
    }
}
