using System;
using System.IO;
using System.Text.Json;

namespace Tallavik.Lizenz
{
    /// <summary>
    /// Letzte signierte Antwort und die neueste beobachtete Zeit, als JSON-Datei
    /// gespeichert.
    /// </summary>
    public sealed class LizenzStand
    {
        public SignierteAntwort? Antwort { get; set; }
        public DateTimeOffset HoechsteZeit { get; set; }

        /// <summary>
        /// Die wirksame Systemzeit für eine neue Bewertung. Geht die Uhr zurück,
        /// gilt die hoechste bisher beobachtete.
        /// </summary>
        public DateTimeOffset WirksamesJetzt(DateTimeOffset systemZeit)
            => systemZeit > HoechsteZeit ? systemZeit : HoechsteZeit;

        /// <summary>
        /// A missing, unreadable or corrupt file yields an empty stand, which evaluates to no
        /// licence.
        /// </summary>
        public static LizenzStand Laden(string datei)
        {
            try
            {
                return File.Exists(datei)
                    ? JsonSerializer.Deserialize<LizenzStand>(File.ReadAllText(datei), Json.Optionen) ?? new()
                    : new();
            }
            catch { return new(); }
        }

        /// <summary>
        /// Atomar schreiben. Der Stand haelt gecachte Signaturtexte, nie einen Schlüssel.
        /// </summary>
        public void Speichern(string datei)
        {
            // Writing to a temporary file and then renaming means a crash leaves either the old
            // file or the new one.
            var neu = datei + ".neu";
            File.WriteAllText(neu, JsonSerializer.Serialize(this, Json.Optionen));
            File.Move(neu, datei, overwrite: true);
        }
    }
}
