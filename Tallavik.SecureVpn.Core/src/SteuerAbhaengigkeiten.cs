using System;
using System.Threading;
using System.Threading.Tasks;

namespace Tallavik.SecureVpn.Core;

// Tausch-Bündel fuer die Abhaengigkeiten der Steuerung.
public sealed record SteuerAbhaengigkeiten(
    ITunnelSystem Tunnel,
    INetzSystem Netz,
    INrpt Nrpt,
    ILeuchtturmPruefer Leuchtturm,
    Func<Konfiguration, IInternetPruefer> Internet,
    IDnsAufloeser Dns,
    IMelder Melder,
    Protokoll Log,
    Func<DateTime> Jetzt,
    Func<TimeSpan, CancellationToken, Task> Warten,
    ILizenz Lizenz);
