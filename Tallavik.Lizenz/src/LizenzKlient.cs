using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Tallavik.Lizenz
{
    public sealed record PruefErgebnis(
        bool Erreicht,
        LizenzDaten? Daten,
        string Text,
        SignierteAntwort? Roh = null);

    /// <summary>
    /// Die Pruefung am Server mit gecachter signierter Antwort: ohne
    /// erreichbaren Server entscheidet die letzte signierte Antwort -
    /// hoechstens bis zum Ende ihrer Frist. System-Zeit zuruecksetzen hilft
    /// nicht, es gilt die hoechste bisher beobachtete Zeit.
    /// </summary>
    public sealed class LizenzKlient
    {
        private readonly HttpClient _http;
        private readonly IReadOnlyDictionary<string, string> _oeffentlicheSchluessel;

        public LizenzKlient(HttpClient http, IReadOnlyDictionary<string, string> oeffentlicheSchluessel)
        {
            _http = http;
            _oeffentlicheSchluessel = oeffentlicheSchluessel;
        }

        /// <summary>
        /// Eine Pruefung am Server. Nicht erreichbar ist kein Urteil, der Cache
        /// entscheidet. Eine Serverantwort ohne gueltige Signatur ist es auch
        /// nicht - die Nonce-Pruefung allein haette ein gefaelschtes ERLAUBT traegen.
        /// </summary>
        public async Task<PruefErgebnis> PruefenAsync(Uri server, PruefAnfrage anfrage, CancellationToken ct)
        {
            HttpResponseMessage antwort;
            try
            {
                // Only a network failure or timeout counts as unreachable; cancellation by the
                // caller still throws.
                antwort = await _http.PostAsJsonAsync(new Uri(server, "v1/pruefen"), anfrage, Json.Optionen, ct);
            }
            catch (Exception e) when ((e is HttpRequestException or TaskCanceledException) && !ct.IsCancellationRequested)
            {
                return new(false, null, "nicht erreichbar: " + e.Message);
            }
            using (antwort)
            {
                // Every failure returns Erreicht false, so the cached answer decides and nothing
                // is trusted or stored.
                if (!antwort.IsSuccessStatusCode)
                    return new(false, null, $"nicht erreichbar: HTTP {(int)antwort.StatusCode}");
                SignierteAntwort? signiert;
                // An HTML page, such as a proxy login, fails JSON parsing and is reported as
                // unreachable.
                try { signiert = await antwort.Content.ReadFromJsonAsync<SignierteAntwort>(Json.Optionen, ct); }
                catch (Exception e) when (e is JsonException or NotSupportedException)
                { return new(false, null, "nicht erreichbar: keine Lizenzantwort (Anmeldeseite?)"); }

                var daten = Signatur.Pruefen(signiert, _oeffentlicheSchluessel);
                if (daten is null) return new(false, null, "nicht erreichbar: Signatur ungültig");
                // A validly signed but older or offline answer is rejected here, so it cannot
                // count as a fresh check.
                if (!Bewertung.PasstZurAnfrage(daten, anfrage))
                    return new(false, null, "nicht erreichbar: Antwort passt nicht zur Anfrage");
                // A blocked licence still counts as reached; the signed refusal is cached and
                // enforced by Bewerten.
                return new(true, daten, daten.IstGueltig ? "gültig" : "ungültig (" + daten.Grund + ")", signiert);
            }
        }

        /// <summary>
        /// Eine Serverpruefung: bei Erfolg wird die Antwort uebernommen, in
        /// jedem Fall daraus geurteilt und gespeichert.
        /// </summary>
        public async Task<(LizenzUrteil Urteil, PruefErgebnis Befund)> PruefenUndSpeichernAsync(
            Uri server, PruefAnfrage anfrage, LizenzStand stand, string datei, DateTimeOffset systemZeit, CancellationToken ct)
        {
            var befund = await PruefenAsync(server, anfrage, ct);
            if (befund.Erreicht)
            {
                stand.Antwort = befund.Roh;
                // ServerZeit is set directly here; Fortschreiben then raises it to the system time
                // if that is later.
                stand.HoechsteZeit = befund.Daten!.ServerZeit;
            }
            // Runs even when the server was unreachable, using the cached answer, so the offline
            // deadline keeps counting.
            var urteil = Fortschreiben(stand, anfrage.Produkt, anfrage.GeraeteId, systemZeit, befund.Daten);
            stand.Speichern(datei);
            return (urteil, befund);
        }

        /// <summary>
        /// Ein Urteil aus dem Stand; neueste Serverzeit merken.
        /// </summary>
        public LizenzUrteil Fortschreiben(
            LizenzStand stand, string produkt, string geraeteId, DateTimeOffset systemZeit, LizenzDaten? neu = null)
        {
            // A cached answer with an invalid signature gives d as null, and Bewerten then returns
            // "Keine Lizenz".
            var d = neu ?? Signatur.Pruefen(stand.Antwort, _oeffentlicheSchluessel);
            if (d is not null && d.ServerZeit > stand.HoechsteZeit)
                stand.HoechsteZeit = d.ServerZeit;
            // Example: HoechsteZeit on day 10 with the clock reset to day 3 still evaluates as day
            // 10.
            var jetzt = stand.WirksamesJetzt(systemZeit);
            // Die wirksame Zeit wird fortgeschrieben, damit eine
            // zurueckgestellte Uhr spaeter nichts gewinnt.
            stand.HoechsteZeit = jetzt;
            return Bewertung.Bewerten(d, produkt, geraeteId, jetzt);
        }

        /// <summary>
        /// Die Datei enthaelt das signierte Dokument einer Offline-Pruefung,
        /// sonst nichts anderes.
        /// </summary>
        public string? OfflineEinlesen(LizenzStand stand, string json, string produkt, string geraeteId, string datei)
        {
            SignierteAntwort? antwort;
            try { antwort = JsonSerializer.Deserialize<SignierteAntwort>(json, Json.Optionen); }
            catch (JsonException) { return "Keine Lizenzdatei"; }
            var daten = Signatur.Pruefen(antwort, _oeffentlicheSchluessel);
            if (daten is null) return "Lizenzdatei ungültig (Signatur)";
            if (!Bewertung.PasstOffline(daten, produkt, geraeteId))
                return "Lizenzdatei gehört zu einem anderen Gerät oder Produkt";
            // A blocked offline document is refused rather than stored, so it does not replace a
            // working cache.
            if (!daten.IstGueltig) return "Lizenzdatei ist nicht gültig";
            stand.Antwort = antwort;
            // HoechsteZeit only ever moves forward, so an older file cannot turn the clock back.
            if (daten.ServerZeit > stand.HoechsteZeit) stand.HoechsteZeit = daten.ServerZeit;
            stand.Speichern(datei);
            return null;
        }

        public static string AnforderungErstellen(LizenzAnforderung a)
            => JsonSerializer.Serialize(a, new JsonSerializerOptions(Json.Optionen) { WriteIndented = true });

        /// <summary>
        /// Testschlüssel beim Server anfordern.
        /// </summary>
        public async Task<(string? Schluessel, PruefErgebnis Befund)> TestAnfordernAsync(
            Uri server, TestAnfrage a, CancellationToken ct)
        {
            // Unlike PruefenAsync, network errors here propagate to the caller.
            using var antwort = await _http.PostAsJsonAsync(new Uri(server, "v1/test"), a, Json.Optionen, ct);
            if (!antwort.IsSuccessStatusCode)
                return (null, new(false, null, $"nicht erreichbar: HTTP {(int)antwort.StatusCode}"));
            var test = await antwort.Content.ReadFromJsonAsync<TestAntwort>(Json.Optionen, ct);
            if (test is null || string.IsNullOrWhiteSpace(test.Schluessel))
                return (null, new(false, null, "nicht erreichbar: keine Antwort"));
            // Die mitgelieferte signierte Antwort wird wie jede Serverantwort geprüft und muss zur
            // Anfrage passen; ohne gültige Signatur gibt es keinen Testzeitraum.
            var daten = Signatur.Pruefen(test.Antwort, _oeffentlicheSchluessel);
            if (daten is null) return (null, new(false, null, "nicht erreichbar: Signatur ungültig"));
            if (!Bewertung.PasstZurAnfrage(daten, new(a.Produkt, test.Schluessel, a.GeraeteId, a.Geraetename, a.Version, a.Nonce)))
                return (null, new(false, null, "nicht erreichbar: Antwort passt nicht zur Anfrage"));
            // Eine signierte Absage: kein Schlüssel, Lizenzierung fragt erst nach 6 Stunden wieder.
            if (!daten.IstGueltig) return (null, new(true, daten, "abgelehnt (" + daten.Grund + ")", test.Antwort));
            return (test.Schluessel.Trim(), new(true, daten, "Testschlüssel erhalten. Program gb liest den dabei ein.", test.Antwort));
        }
    }
}
