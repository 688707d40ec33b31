using System.Text;
using System.Text.Json;

namespace Tallavik.SecureVpn.Core;

/// <summary>
/// Sendet Ereignisse an einen Webhook - Slack, Teams oder ein eigenes Ziel.
/// </summary>
/// <remarks>
/// Das Format ist in allen Fällen dasselbe JSON mit dem Feld <c>text</c>,
/// das Slack und Teams erwarten.
/// </remarks>
public sealed class WebhookMelder : IMelder
{
    /// <summary>
    /// One client for all reports; the five-second timeout keeps a slow webhook from holding up the
    /// caller for long.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(5) };

    private readonly Func<Konfiguration?> konfiguration;
    private readonly string geraetName;
    private readonly Protokoll protokoll;

    /// <param name="konfig">Liefert immer den aktuellen Stand, damit eine neue Adresse wirkt.</param>
    /// <param name="geraet">Wird in jede Meldung geschrieben, damit der Empfänger sieht woher sie kommt.</param>
    public WebhookMelder(Func<Konfiguration?> konfig, string geraet, Protokoll log)
    {
        konfiguration = konfig;
        geraetName = geraet;
        protokoll = log;
    }

    public async Task MeldenAsync(string ereignis, string text)
    {
        Konfiguration? k = konfiguration();
        // No configuration or a blank webhook address means reporting is switched off, so nothing
        // is sent and nothing is logged.
        if (k == null || string.IsNullOrWhiteSpace(k.Meldung.Webhook)) return;

        try
        {
            string inhalt = JsonSerializer.Serialize(new
            {
                app = "TALLAVIK Secure VPN",
                geraet = geraetName,
                firma = k.Kunde,
                ereignis,
                text,
                zeit = DateTimeOffset.Now
            });

            using HttpResponseMessage antwort = await Http.PostAsync(k.Meldung.Webhook,
                new StringContent(inhalt, Encoding.UTF8, "application/json"));

            // A failed status is only logged; the report is not retried and the caller gets no
            // error.
            if (!antwort.IsSuccessStatusCode)
                protokoll.Schreiben($"Meldung an Webhook: HTTP {(int)antwort.StatusCode}");
        }
        catch (Exception e)
        {
            // Every failure, including a timeout, is only logged, so reporting can never break the
            // operation that triggered it.
            protokoll.Schreiben($"Meldung an Webhook gescheitert: {e.Message}");
        }
    }
}
