// STAND-IN das chamadas de controle de serviço (Service Control Manager) que o wrapper de túnel
// embutível do WireGuard expõe em Tunnel.Win32, para rodar no Linux, onde não há SCM nem serviço
// de driver. Comporta-se como um SCM sem nenhum serviço instalado: OpenSCManager dá um handle,
// OpenService falha com ERROR_SERVICE_DOES_NOT_EXIST (1060), chamadas com handle inválido falham
// com ERROR_INVALID_HANDLE (6). O código de erro vai pra Marshal.GetLastWin32Error, como faria
// uma chamada P/Invoke com SetLastError.

using System.Runtime.InteropServices;

namespace Tunnel;

public static class Win32
{
    private const int ErrorInvalidHandle = 6;
    private const int ErrorServiceDoesNotExist = 1060;

    private static readonly object handlesLock = new();
    private static readonly HashSet<IntPtr> managerHandles = new();
    private static long nextHandle = 0x1000;

    public enum ScmAccessRights : uint
    {
        AllAccess = 0xF003F,
    }

    public enum ServiceAccessRights : uint
    {
        AllAccess = 0xF01FF,
    }

    public enum ServiceState : uint
    {
        Stopped = 1,
    }

    public enum ServiceControl : uint
    {
        Stop = 1,
    }

    public class ServiceStatus
    {
        public ServiceState dwCurrentState;
    }

    public static IntPtr OpenSCManager(string? machineName, string? databaseName, ScmAccessRights desiredAccess)
    {
        lock (handlesLock)
        {
            nextHandle += 4;
            var handle = new IntPtr(nextHandle);
            managerHandles.Add(handle);
            Marshal.SetLastPInvokeError(0);
            return handle;
        }
    }

    public static IntPtr OpenService(IntPtr scManager, string serviceName, ServiceAccessRights desiredAccess)
    {
        lock (handlesLock)
        {
            // Nenhum serviço existe aqui, nem o do driver.
            Marshal.SetLastPInvokeError(managerHandles.Contains(scManager) ? ErrorServiceDoesNotExist : ErrorInvalidHandle);
            return IntPtr.Zero;
        }
    }

    // Sem serviços, nunca há handle de serviço válido para as três chamadas abaixo.

    public static bool QueryServiceStatus(IntPtr service, ServiceStatus serviceStatus)
    {
        Marshal.SetLastPInvokeError(ErrorInvalidHandle);
        return false;
    }

    public static bool ControlService(IntPtr service, ServiceControl control, ServiceStatus serviceStatus)
    {
        Marshal.SetLastPInvokeError(ErrorInvalidHandle);
        return false;
    }

    public static bool DeleteService(IntPtr service)
    {
        Marshal.SetLastPInvokeError(ErrorInvalidHandle);
        return false;
    }

    public static bool CloseServiceHandle(IntPtr handle)
    {
        lock (handlesLock)
        {
            if (managerHandles.Remove(handle))
            {
                Marshal.SetLastPInvokeError(0);
                return true;
            }
            Marshal.SetLastPInvokeError(ErrorInvalidHandle);
            return false;
        }
    }
}
