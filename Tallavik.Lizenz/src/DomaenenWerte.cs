/*
 * Stores one product's licence values, a key and an offline JSON document, as text lines with
 * their own prefixes, read from a file or from a directory entry. Formatieren builds the lines
 * that Lesen parses back. DateiLesen and DateiSchreiben wrap these two with file access. ScpDn
 * builds a distinguished name under CN=System only after KennungGueltig accepts the product
 * identifier.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Tallavik.Lizenz
{
    public sealed record DomaenenEintrag(string? Schluessel, string? OfflineJson, string Quelle);

    /// <summary>
    /// Die Lizenzwerte pro Produkt, Quelle Datei oder Domaene.
    /// Schlüssel und Offline-Dokument stehen getrennt, je mit eigenem Präfix.
    /// </summary>
    public static class DomaenenWerte
    {
        public const string PraefixSchluessel = "schluessel=";
        public const string PraefixOffline = "offline=";
        public const string Container = "TALLAVIK";

        /// <summary>
        /// Accepts 1 to 40 characters from lowercase ASCII letters, digits and hyphens: "gb-2"
        /// passes, while "GB" or "a,b" fails, so no comma or equals sign reaches the DN.
        /// </summary>
        public static bool KennungGueltig(string produkt)
            => !string.IsNullOrEmpty(produkt) && produkt.Length <= 40
               && produkt.All(c => char.IsAsciiLetterLower(c) || char.IsAsciiDigit(c) || c == '-');

        public static string ContainerDn(string domaenenDn) => $"CN={Container},CN=System,{domaenenDn}";

        /// <summary>DN des Produktknotens unterhalb von CN=TALLAVIK,CN=System.</summary>
        public static string ScpDn(string produkt, string domaenenDn)
        {
            if (!KennungGueltig(produkt))
                throw new ArgumentException("Produktkennung: nur a-z, 0-9 und -", nameof(produkt));
            return $"CN={produkt},{ContainerDn(domaenenDn)}";
        }

        /// <summary>Die beiden Multi-String-Werte in fester Reihenfolge.</summary>
        public static string[] Formatieren(string? schluessel, string? offlineJson)
        {
            var zeilen = new List<string>(2);
            // Blank values add no line, so the array holds zero, one or two entries, with the key
            // always first.
            if (!string.IsNullOrWhiteSpace(schluessel))
                zeilen.Add(PraefixSchluessel + schluessel!.Trim());
            if (!string.IsNullOrWhiteSpace(offlineJson))
                zeilen.Add(PraefixOffline + offlineJson!.Trim());
            return zeilen.ToArray();
        }

        public static DomaenenEintrag? Lesen(IEnumerable<string?> werte, string quelle)
        {
            string? schluessel = null, offline = null;
            foreach (var w in werte)
            {
                // Null entries are skipped, lines with neither prefix are ignored, and a later
                // line with the same prefix overwrites an earlier one.
                if (w is null) continue;
                if (w.StartsWith(PraefixSchluessel, StringComparison.Ordinal))
                    schluessel = w[PraefixSchluessel.Length..].Trim();
                else if (w.StartsWith(PraefixOffline, StringComparison.Ordinal))
                    offline = w[PraefixOffline.Length..].Trim();
            }
            // With neither value found the result is null. A value that is empty after trimming
            // becomes null, so "offline=   " yields OfflineJson null.
            return string.IsNullOrEmpty(schluessel) && string.IsNullOrEmpty(offline)
                ? null
                : new(string.IsNullOrEmpty(schluessel) ? null : schluessel, string.IsNullOrEmpty(offline) ? null : offline, quelle);
        }

        public static DomaenenEintrag? DateiLesen(string pfad, string quelle)
        {
            try
            {
                // A missing file returns null just like an unreadable one, so the caller moves on
                // to the next source.
                return File.Exists(pfad) ? Lesen(File.ReadAllLines(pfad), quelle) : null;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            { /* nicht lesbar, weiter zur naechsten Quelle */ return null; }
        }

        /// <summary>
        /// Schreiben mit ersetzen. Neue Datei, dann Umbenennen: ein Lesender
        /// sieht die alte oder die neue Fassung, nie eine angeschnittene.
        /// </summary>
        public static void DateiSchreiben(string pfad, string? schluessel, string? offlineJson)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(pfad))!);
            // The temporary file sits next to the target, so the move that replaces it stays in
            // one directory.
            var neu = pfad + ".neu";
            File.WriteAllLines(neu, Formatieren(schluessel, offlineJson));
            File.Move(neu, pfad, overwrite: true);
        }
    }
}
