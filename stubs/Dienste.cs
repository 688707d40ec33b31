// Stellvertreter fuer die Windows-Dienste (ServiceBase, ServiceController), nur ausserhalb von
// Windows. Ein Dienst ist wie unter Windows sein Schluessel SYSTEM\CurrentControlSet\Services\<Name>
// (ImagePath, Start) im Registry-Stellvertreter; ein laufender Dienst ist ein Prozess, dessen Nummer
// in <Zustand>/dienste/<Name>.pid steht (Zustand: /var/lib/tallavik-windows oder TALLAVIK_WINDOWS).
// Start fuehrt den ImagePath als Prozess aus (ohne Konsole), Stop legt <Name>.stopp an und schickt
// SIGTERM. ServiceBase.Run ruft OnStart und wartet auf SIGTERM oder SIGINT: ein Stoppauftrag oder
// SIGINT ruft OnStop, SIGTERM ohne Stoppauftrag (das System faehrt herunter) OnShutdown. Waechst
// CLOCK_BOOTTIME schneller als CLOCK_MONOTONIC, lag der Rechner im Standby: OnPowerEvent(ResumeAutomatic).
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace System.ServiceProcess;

/// <summary>
/// Imitates Windows service control on Unix: ServiceController finds services under the Services
/// registry key and starts, stops and polls them through pid and stop files, which ServiceBase.Run
/// writes and checks while it waits for signals.
/// </summary>
internal enum ServiceControllerStatus { Stopped = 1, StartPending, StopPending, Running }

internal enum ServiceStartMode { Boot, System, Automatic, Manual, Disabled }

internal enum PowerBroadcastStatus { ResumeSuspend = 7, ResumeAutomatic = 18 }

internal sealed class ServiceController(string name) : IDisposable
{
    internal static string Ordner => Path.Combine(Environment.GetEnvironmentVariable("TALLAVIK_WINDOWS") is { Length: > 0 } z ? z : "/var/lib/tallavik-windows", "dienste");
    internal static string PidDatei(string dienst) => Path.Combine(Ordner, dienst + ".pid");
    internal static string StoppDatei(string dienst) => Path.Combine(Ordner, dienst + ".stopp");

    private ServiceControllerStatus? _status;

    public string ServiceName => name;

    /// <summary>Wie unter Windows gemerkt bis Refresh.</summary>
    public ServiceControllerStatus Status => _status ??= Lesen();

    public ServiceStartMode StartType => (ServiceStartMode)(int)Wert("Start")!;

    public static ServiceController[] GetServices()
    {
        using var dienste = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services");
        return (dienste?.GetSubKeyNames() ?? []).Select(n => new ServiceController(n)).Where(s => s.Wert("ImagePath") is not null).ToArray();
    }

    public void Refresh() => _status = null;

    public void Start()
    {
        var bild = (string)Wert("ImagePath")!;
        if (Lesen() != ServiceControllerStatus.Stopped) throw new InvalidOperationException($"Dienst {name} laeuft bereits.");
        if (StartType == ServiceStartMode.Disabled) throw new InvalidOperationException($"Dienst {name} ist deaktiviert.");
        // Die Befehlszeile wie unter Windows: Teile in Anfuehrungszeichen oder bis zum Leerzeichen.
        var teile = Regex.Matches(bild, "\"([^\"]*)\"|\\S+").Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Value);
        var psi = new ProcessStartInfo("/bin/sh") { UseShellExecute = false };
        foreach (var a in new[] { "-c", "exec \"$0\" \"$@\" </dev/null >/dev/null 2>&1" }.Concat(teile)) psi.ArgumentList.Add(a);
        Directory.CreateDirectory(Ordner);
        File.Delete(StoppDatei(name));
        using var p = Process.Start(psi)!;
        File.WriteAllText(PidDatei(name), p.Id.ToString());
    }

    public void Stop()
    {
        if (Lesen() is not ServiceControllerStatus.Running || !int.TryParse(File.ReadAllText(PidDatei(name)), out var pid))
            throw new InvalidOperationException($"Dienst {name} laeuft nicht.");
        File.WriteAllText(StoppDatei(name), "");
        kill(pid, 15);
    }

    public void WaitForStatus(ServiceControllerStatus ziel, TimeSpan zeit)
    {
        var uhr = Stopwatch.StartNew();
        for (Refresh(); Status != ziel; Refresh())
        {
            // On timeout this throws System.TimeoutException, while the Windows WaitForStatus
            // throws System.ServiceProcess.TimeoutException, which does not derive from it.
            if (uhr.Elapsed > zeit) throw new TimeoutException($"Dienst {name} erreicht {ziel} nicht (steht auf {Status}).");
            Thread.Sleep(250);
        }
    }

    /// <summary>
    /// Holds no handle, so this does nothing, whereas the Windows class closes its service handles
    /// here.
    /// </summary>
    public void Dispose() { }

    private object? Wert(string wert)
    {
        using var k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + name);
        return k is null ? throw new InvalidOperationException($"Dienst {name} ist nicht vorhanden.") : k.GetValue(wert);
    }

    /// <summary>Laeuft der Prozess aus der .pid-Datei noch (kein Zombie), laeuft der Dienst; sonst
    /// werden die Reste entfernt.</summary>
    private ServiceControllerStatus Lesen()
    {
        Wert("ImagePath");
        if (Laeuft(PidDatei(name))) return File.Exists(StoppDatei(name)) ? ServiceControllerStatus.StopPending : ServiceControllerStatus.Running;
        foreach (var rest in new[] { PidDatei(name), StoppDatei(name) })
            if (File.Exists(rest)) File.Delete(rest);
        return ServiceControllerStatus.Stopped;
    }

    internal static bool Laeuft(string pidDatei)
    {
        try
        {
            var stat = File.ReadAllText($"/proc/{int.Parse(File.ReadAllText(pidDatei))}/stat");
            return stat[(stat.LastIndexOf(')') + 2)] is not ('Z' or 'X');
        }
        catch (Exception e) when (e is IOException or FormatException or UnauthorizedAccessException) { return false; }
    }

    [DllImport("libc")] private static extern int kill(int pid, int signal);
}

internal class ServiceBase
{
    public string ServiceName { get; set; } = "";
    public bool CanHandlePowerEvent { get; set; }
    public bool CanShutdown { get; set; }
    /// <summary>
    /// CanStop starts false here, unlike ServiceBase where it starts true, and Run never reads it,
    /// calling OnStop on any stop request or SIGINT.
    /// </summary>
    public bool CanStop { get; set; }

    protected virtual void OnStart(string[] args) { }
    protected virtual void OnStop() { }
    protected virtual void OnShutdown() { }
    protected virtual bool OnPowerEvent(PowerBroadcastStatus powerStatus) => true;

    public static void Run(ServiceBase dienst)
    {
        var signal = new TaskCompletionSource<PosixSignal>();
        using var term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, k => { k.Cancel = true; signal.TrySetResult(k.Signal); });
        using var intr = PosixSignalRegistration.Create(PosixSignal.SIGINT, k => { k.Cancel = true; signal.TrySetResult(k.Signal); });
        var pid = ServiceController.PidDatei(dienst.ServiceName);
        Directory.CreateDirectory(ServiceController.Ordner);
        File.WriteAllText(pid, Environment.ProcessId.ToString());
        try
        {
            dienst.OnStart([]);
            var schlaf = Schlafzeit();
            while (!signal.Task.Wait(TimeSpan.FromSeconds(2)))
                if (Schlafzeit() - schlaf > TimeSpan.FromSeconds(2))
                {
                    schlaf = Schlafzeit();
                    if (dienst.CanHandlePowerEvent) dienst.OnPowerEvent(PowerBroadcastStatus.ResumeAutomatic);
                }
            if (signal.Task.Result == PosixSignal.SIGTERM && !File.Exists(ServiceController.StoppDatei(dienst.ServiceName)) && dienst.CanShutdown) dienst.OnShutdown();
            else dienst.OnStop();
        }
        finally
        {
            if (File.Exists(pid) && File.ReadAllText(pid) == Environment.ProcessId.ToString()) File.Delete(pid);
            File.Delete(ServiceController.StoppDatei(dienst.ServiceName));
        }
    }

    /// <summary>Die Zeit, die der Rechner im Standby lag: CLOCK_BOOTTIME zaehlt sie mit, CLOCK_MONOTONIC nicht.</summary>
    private static TimeSpan Schlafzeit()
    {
        clock_gettime(7, out var boot);
        clock_gettime(1, out var mono);
        return TimeSpan.FromSeconds(boot.s - mono.s) + TimeSpan.FromTicks((boot.ns - mono.ns) / 100);
    }

    private struct Zeit { public long s, ns; }
    [DllImport("libc")] private static extern int clock_gettime(int uhr, out Zeit zeit);
}
