// Stellvertreter fuer Tunnel.Win32 aus dem Beispielcode des WireGuard-Clients (die Aufrufe des
// Dienststeuerungs-Managers, advapi32), nur ausserhalb von Windows, geschrieben nach den Aufrufen
// von DienstSteuerung. Ein angelegter Dienst ist wie unter Windows sein Schluessel
// SYSTEM\CurrentControlSet\Services\<Name> im Registry-Stellvertreter; Stoppen und Zustand gehen
// ueber den ServiceController-Stellvertreter, also ueber denselben Zustand. Ein Handle haelt den
// Dienstnamen; Fehler kommen wie unter Windows ueber GetLastWin32Error.
using System.Runtime.InteropServices;
using System.ServiceProcess;
using Microsoft.Win32;

namespace Tunnel;

internal static class Win32
{
    public const int ERROR_SERVICE_MARKED_FOR_DELETE = 1072;
    private const int ERROR_SERVICE_DOES_NOT_EXIST = 1060, ERROR_SERVICE_EXISTS = 1073;

    public enum ScmAccessRights { AllAccess = 0xF003F }
    public enum ServiceAccessRights { AllAccess = 0xF01FF }
    public enum ServiceType { Win32OwnProcess = 0x10 }
    public enum ServiceStartType { Boot, System, Auto, Demand, Disabled }
    public enum ServiceError { Normal = 1 }
    public enum ServiceConfigType { Description = 1, SidInfo = 5 }
    public enum ServiceSidType { Unrestricted = 1 }
    public enum ServiceControl { Stop = 1 }
    public enum ServiceState { Stopped = 1, StartPending, StopPending, Running }

    public struct ServiceDescription { public string lpDescription; }

    public sealed class ServiceStatus { public ServiceState dwCurrentState; }

    private const string Dienste = @"SYSTEM\CurrentControlSet\Services\";

    /// <summary>
    /// Name, database and rights are ignored and this never fails, unlike Windows, which can refuse
    /// with access denied.
    /// </summary>
    public static IntPtr OpenSCManager(string? rechner, string? datenbank, ScmAccessRights rechte) => Handle("");

    /// <summary>
    /// Group, tag, dependencies and password are ignored here, whereas Windows stores them with the
    /// service.
    /// </summary>
    public static IntPtr CreateService(IntPtr scm, string name, string anzeige, ServiceAccessRights rechte,
        ServiceType typ, ServiceStartType start, ServiceError fehler, string aufruf,
        string? gruppe, IntPtr tag, string? abhaengig, string? konto, string? kennwort)
    {
        if (Vorhanden(name)) return Fehler(ERROR_SERVICE_EXISTS);
        using var k = Registry.LocalMachine.CreateSubKey(Dienste + name);
        k.SetValue("ImagePath", aufruf);
        k.SetValue("DisplayName", anzeige);
        k.SetValue("Type", (int)typ);
        k.SetValue("Start", (int)start);
        k.SetValue("ErrorControl", (int)fehler);
        k.SetValue("ObjectName", konto ?? "LocalSystem");
        return Handle(name);
    }

    public static IntPtr OpenService(IntPtr scm, string name, ServiceAccessRights rechte) =>
        Vorhanden(name) ? Handle(name) : Fehler(ERROR_SERVICE_DOES_NOT_EXIST);

    public static bool ChangeServiceConfig2(IntPtr dienst, ServiceConfigType art, ref ServiceSidType sid) => Setzen(dienst, "ServiceSidType", (int)sid);

    public static bool ChangeServiceConfig2(IntPtr dienst, ServiceConfigType art, ref ServiceDescription text) => Setzen(dienst, "Description", text.lpDescription);

    public static bool ControlService(IntPtr dienst, ServiceControl steuerung, ServiceStatus status)
    {
        using var sc = new ServiceController(Name(dienst));
        if (sc.Status != ServiceControllerStatus.Running) return Nein(1062);   // ERROR_SERVICE_NOT_ACTIVE
        sc.Stop();
        return QueryServiceStatus(dienst, status);
    }

    public static bool QueryServiceStatus(IntPtr dienst, ServiceStatus status)
    {
        if (!Vorhanden(Name(dienst))) return Nein(ERROR_SERVICE_DOES_NOT_EXIST);
        using var sc = new ServiceController(Name(dienst));
        status.dwCurrentState = (ServiceState)sc.Status;
        return true;
    }

    /// <summary>Unter Windows verschwindet ein Dienst, sobald er steht und kein Handle mehr offen ist;
    /// DienstSteuerung stoppt ihn vorher, hier geht der Schluessel gleich.</summary>
    public static bool DeleteService(IntPtr dienst)
    {
        if (!Vorhanden(Name(dienst))) return Nein(ERROR_SERVICE_MARKED_FOR_DELETE);
        Registry.LocalMachine.DeleteSubKeyTree(Dienste + Name(dienst), false);
        return true;
    }

    public static bool CloseServiceHandle(IntPtr handle)
    {
        GCHandle.FromIntPtr(handle).Free();
        return true;
    }

    private static bool Vorhanden(string name)
    {
        using var k = Registry.LocalMachine.OpenSubKey(Dienste + name);
        return k?.GetValue("ImagePath") is not null;
    }

    private static bool Setzen(IntPtr dienst, string wert, object inhalt)
    {
        using var k = Registry.LocalMachine.CreateSubKey(Dienste + Name(dienst));
        k.SetValue(wert, inhalt);
        return true;
    }

    private static IntPtr Handle(string name) => GCHandle.ToIntPtr(GCHandle.Alloc(name));

    private static string Name(IntPtr handle) => (string)GCHandle.FromIntPtr(handle).Target!;

    private static IntPtr Fehler(int code)
    {
        Marshal.SetLastPInvokeError(code);
        return IntPtr.Zero;
    }

    private static bool Nein(int code) => Fehler(code) != IntPtr.Zero;
}
