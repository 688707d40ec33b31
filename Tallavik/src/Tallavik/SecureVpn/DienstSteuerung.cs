using System.ComponentModel;
using System.Runtime.InteropServices;
using Tunnel;

namespace Tallavik.SecureVpn;

/// <summary>
/// Windows-Dienste direkt über die Service-Control-Manager-API (advapi32) anlegen und entfernen.
/// </summary>
internal static class DienstSteuerung
{
    /// <summary>
    /// Creates a Win32 own-process service. A null abhaengig leaves it without dependencies. The
    /// handles are closed in reverse order of opening, even when a step throws.
    /// </summary>
    public static void Anlegen(string dienst, string anzeige, string beschreibung, string aufruf,
                               Win32.ServiceStartType start, string? abhaengig, bool unrestrictedSid)
    {
        var scm = Win32.OpenSCManager(null, null, Win32.ScmAccessRights.AllAccess);
        if (scm == IntPtr.Zero)
            throw new Win32Exception(Marshal.GetLastWin32Error());
        try
        {
            var svc = Win32.CreateService(scm, dienst, anzeige, Win32.ServiceAccessRights.AllAccess,
                Win32.ServiceType.Win32OwnProcess, start, Win32.ServiceError.Normal, aufruf,
                null, IntPtr.Zero, abhaengig, null, null);
            if (svc == IntPtr.Zero)
                throw new Win32Exception(Marshal.GetLastWin32Error(), $"Dienst {dienst} anlegen");
            try
            {
                // The unrestricted SID type is set right after creation. If this fails, the
                // service stays registered and the exception propagates.
                if (unrestrictedSid)
                {
                    var sid = Win32.ServiceSidType.Unrestricted;
                    if (!Win32.ChangeServiceConfig2(svc, Win32.ServiceConfigType.SidInfo, ref sid))
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                var desc = new Win32.ServiceDescription { lpDescription = beschreibung };
                // The return value is ignored, so a failed description does not stop creation.
                Win32.ChangeServiceConfig2(svc, Win32.ServiceConfigType.Description, ref desc);
            }
            finally { Win32.CloseServiceHandle(svc); }
        }
        finally { Win32.CloseServiceHandle(scm); }
    }

    /// <summary>
    /// A service that cannot be opened counts as already removed.
    /// </summary>
    public static void Entfernen(string dienst)
    {
        var scm = Win32.OpenSCManager(null, null, Win32.ScmAccessRights.AllAccess);
        if (scm == IntPtr.Zero)
            throw new Win32Exception(Marshal.GetLastWin32Error());
        try
        {
            var svc = Win32.OpenService(scm, dienst, Win32.ServiceAccessRights.AllAccess);
            if (svc == IntPtr.Zero)
                return;
            try
            {
                var status = new Win32.ServiceStatus();
                // The stop result is not checked, so a service that is already stopped still gets
                // deleted.
                Win32.ControlService(svc, Win32.ServiceControl.Stop, status);
                // The loop polls for at most 60 × 500 ms = 30 s and ends early once the status can
                // no longer be queried.
                for (int i = 0; i < 60 && Win32.QueryServiceStatus(svc, status) && status.dwCurrentState != Win32.ServiceState.Stopped; i++)
                    Thread.Sleep(500);
                // ERROR_SERVICE_MARKED_FOR_DELETE counts as success, so repeated calls do not
                // throw.
                if (!Win32.DeleteService(svc) && Marshal.GetLastWin32Error() != Win32.ERROR_SERVICE_MARKED_FOR_DELETE)
                    throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            finally { Win32.CloseServiceHandle(svc); }
        }
        finally { Win32.CloseServiceHandle(scm); }
    }
}
