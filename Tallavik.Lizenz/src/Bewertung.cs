using System;
using System.Linq;

namespace Tallavik.Lizenz
{
    /// <summary>
    /// Urteil aus den signierten Lizenzdaten: Produkt und Gerät, Sperre, Ablauf
    /// (GueltigBis), die Offline-Frist (OfflineTage) ab der letzten Serverzeit
    /// und die Zählgrenze.
    /// </summary>
    public static class Bewertung
    {
        public const int WarnenNachTagen = 4;
        public const string Kontakt = "Bitte wenden Sie sich an support@hersteller.example";

        /// <summary>
        /// Checks run in a fixed order and the first failure wins: product and device, block,
        /// expiry, offline deadline, then the count limit, which only warns.
        /// </summary>
        public static LizenzUrteil Bewerten(
            LizenzDaten d, string produkt, string geraeteId, DateTimeOffset jetzt)
        {
            if (d is null) return new LizenzUrteil(false, "Keine Lizenz");
            if (d.Produkt != produkt || d.GeraeteId != geraeteId)
                return new LizenzUrteil(false, "Lizenz passt nicht zu diesem Gerät");
            if (!d.IstGueltig) return new LizenzUrteil(false, "Lizenz gesperrt");
            // Expiry applies at or after GueltigBis; a licence without GueltigBis never expires
            // here.
            if (d.GueltigBis is { } bis && jetzt >= bis)
                return new LizenzUrteil(false,
                    d.Art == "test" ? "Testzeitraum abgelaufen" : "Lizenz abgelaufen");

            // Offline documents skip the deadline, since they carry no fresh server time.
            if (!d.Offline)
            {
                var seit = jetzt - d.ServerZeit;
                // Example: ServerZeit on day 0 with OfflineTage 14 blocks from day 14 onward and
                // warns from day 4, because WarnenNachTagen is 4.
                if (seit >= TimeSpan.FromDays(d.OfflineTage))
                    return new LizenzUrteil(false,
                        $"Lizenz seit {d.OfflineTage} Tagen nicht geprüft",
                        Eingeschraenkt: d.NachKulanz == "eingeschraenkt");
                if (seit >= TimeSpan.FromDays(WarnenNachTagen))
                {
                    var ab = d.ServerZeit.AddDays(d.OfflineTage);
                    return new LizenzUrteil(true,
                        $"Lizenz konnte seit {(int)seit.TotalDays} Tagen nicht geprüft werden, Programm läuft noch bis {ab.ToLocalTime():dd.MM.yyyy HH:mm}",
                        Warnen: true);
                }
            }

            // Exceeding the limit still allows use with a warning; both values must be present for
            // this check to run.
            if (d.Grenze is long g && d.Zaehlwert is long z && z > g)
                return new LizenzUrteil(true,
                    $"Lizenz umfasst {g}, gezählt {z}", Warnen: true);

            var art = d.Art == "test" ? "Testzeitraum" : "Lizenz";
            return new LizenzUrteil(true, d.GueltigBis is { } b
                ? $"{art} gültig bis {b.UtcDateTime:dd.MM.yyyy}"
                : $"{art} gültig");
        }

        /// <summary>
        /// Die Antwort muss zur Anfrage passen: Nonce, Produkt, GeraeteId und
        /// Offline-Flag. Das verhindert, dass eine fruehere signierte Antwort
        /// (z.B. ein zuvor ausgestelltes Offline-Dokument) als frische Pruefung
        /// gemeldet wird.
        /// </summary>
        public static bool PasstZurAnfrage(LizenzDaten d, PruefAnfrage a)
            => d.V == 1 && d.Nonce == a.Nonce && d.Produkt == a.Produkt
               && d.GeraeteId == a.GeraeteId && !d.Offline;

        /// <summary>
        /// An offline document must carry the literal nonce "offline" and the Offline flag, so a
        /// server answer cannot be imported as a file.
        /// </summary>
        public static bool PasstOffline(LizenzDaten d, string produkt, string geraeteId)
            => d.V == 1 && d.Offline && d.Nonce == "offline"
               && d.Produkt == produkt && d.GeraeteId == geraeteId;

        /// <summary>
        /// A missing UpdatesBis allows every program date; the boundary date itself is allowed.
        /// </summary>
        public static bool UpdateErlaubt(LizenzDaten d, DateTimeOffset programmDatum)
            => d?.UpdatesBis is null || programmDatum <= d.UpdatesBis.Value;

        /// <summary>
        /// Mit Modulliste nur gelistete Module; ohne Liste gilt ohneListe.
        /// </summary>
        public static bool ModulFrei(LizenzDaten d, string modul, bool ohneListe = true)
            => d?.Module is { } m ? m.Contains(modul, StringComparer.Ordinal) : ohneListe;
    }
}
