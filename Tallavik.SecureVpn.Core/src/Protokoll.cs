namespace Tallavik.SecureVpn.Core;

/// <summary>
/// Protokoll in eine Datei; wird sie zu groß, wandert sie nach „.alt".
/// </summary>
public sealed class Protokoll
{
    private string _datei;
    private long _maxBytes;
    private readonly object _sperre = new();

    /// <summary>Jede geschriebene Zeile.</summary>
    public event Action<string>? Zeile;

    public Protokoll(string datei, long maxBytes = 2_097_152)
    {
        _datei = datei;
        _maxBytes = maxBytes;
    }

    public void Schreiben(string text)
    {
        var zeile = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {text}";
        lock (_sperre)
        {
            try
            {
                var fi = new FileInfo(_datei);
                if (fi.Exists && fi.Length > _maxBytes)
                {
                    // The size is checked before the write, so the file can go past the limit by
                    // one line; only one older file is kept, and it is overwritten.
                    File.Move(_datei, _datei + ".alt", overwrite: true);
                }
                // Each call opens, appends and closes the file, so moving it between calls does
                // not disturb later writes.
                File.AppendAllText(_datei, zeile + Environment.NewLine,
                                   System.Text.Encoding.UTF8);
            }
            catch
            {
                // Protokollieren darf nie den Einsatz stören.
            }
        }
        Zeile?.Invoke(zeile); // draußen, nie unter der Sperre: der Aufrufer darf selbst protokollieren
    }
}
