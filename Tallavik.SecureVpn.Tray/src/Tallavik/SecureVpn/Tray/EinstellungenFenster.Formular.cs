using Tallavik.SecureVpn.Core;

namespace Tallavik.SecureVpn.Tray;

internal sealed partial class EinstellungenFenster
{
    /// <summary>
    /// Trägt eine Konfiguration ins Formular ein, das Gegenstück zu <see cref="AusFormular"/>:
    /// der erste Tunnel, die Regeln und alle übrigen Felder.
    /// </summary>
    private void InsFormular(Konfiguration k)
    {
        _kunde.Text = k.Kunde;
        // Only Modus.Auto selects entry 1; every other mode shows as entry 0.
        _modus.Gewaehlt = k.Modus == Modus.Auto ? 1 : 0;
        _darfSchalten.Checked = k.Benutzer.DarfSchalten;
        _laufwerke.Checked = k.LaufwerkeWiederherstellen;
        // Only "an", in any case, selects entry 1; any other start state shows as entry 0.
        _startZustand.Gewaehlt = k.Benutzer.StartZustand.Equals("an", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
        _intervall.Text = k.PruefIntervallSek.ToString();

        // Only the first tunnel is edited; with no tunnel a default TunnelKonfig fills the fields.
        var t = k.Tunnel.FirstOrDefault() ?? new TunnelKonfig();
        _tunnelName.Text = t.Name;
        _portAktiv.Checked = t.EndpunktPort is not null;
        _port.Text = t.EndpunktPort?.ToString() ?? "";
        _port.Enabled = _portAktiv.Checked;
        _pruefHost.Text = t.Waechter.Pruefziel?.Host ?? "";
        // Without a check target the host stays empty, but the port shows the default Pruefziel's
        // port.
        _pruefPort.Text = (t.Waechter.Pruefziel ?? new Pruefziel()).Port.ToString();
        _handshake.Text = t.Waechter.HandshakeMaxSek.ToString();
        _sperre.Text = t.Waechter.NeustartSperreMin.ToString();
        _neuAufloesen.Checked = t.Waechter.EndpunktNeuAufloesen;
        _nrptNs.Text = string.Join(", ", t.Nrpt?.Namespace ?? new List<string>());
        _nrptSrv.Text = string.Join(", ", t.Nrpt?.Server ?? new List<string>());
        TunnelDateiAnzeigen();

        _regeln.Clear();
        _regeln.AddRange(k.Buero.Regeln.Select(RegelFelder.Aus));
        _letzteAuswahl = -1; // die angezeigte Regel gibt es nicht mehr, nicht zurückkopieren
        // Selects the first rule, or none (-1) when the list is empty.
        RegelListeAktualisieren(_regeln.Count > 0 ? 0 : -1);

        _pruefUrl.Text = k.InternetPruefung.Url;
        _pruefErwartet.Text = k.InternetPruefung.Erwartet;
        _webhook.Text = k.Meldung.Webhook;
        _lizenzSchluessel.Text = k.Lizenz.Kundenschluessel;
        _lizenzServer.Text = k.Lizenz.Server;
        _testSchluessel.Text = Lizenzierung.TestLaden(Pfade.TestLizenz)?.Schluessel ?? "Noch keiner: Der Dienst fordert ihn beim ersten Start an.";
    }
}
