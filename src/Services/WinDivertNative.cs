/*
 * Mirrors the native WinDivert interface: enums and explicit-layout structs reproduce its layer,
 * event, flag and address layouts byte for byte, and the imported functions pass them straight to
 * the DLL. A caller opens a handle with a filter, layer and flags, then calls Recv or Send with an
 * Address that the driver fills or reads, and closes the handle to end the session. StopService
 * works apart from any handle, going through the Tunnel.Win32 service-control wrappers to stop the
 * driver's service and then delete it.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Tunnel;

namespace PriveVex.Services;

/// <summary>
/// P/Invoke do WinDivert.dll. Só declarações — a lógica de quando/como usar
/// fica em WinDivertProcessMonitor.
/// </summary>
internal static class WinDivertNative
{
    private const string Dll = "WinDivert.dll";
    private const string ServiceName = "WinDivert";

    public static readonly IntPtr InvalidHandleValue = new IntPtr(-1);

    public enum Layer : uint
    {
        Network = 0,
        NetworkForward = 1,
        Flow = 2,
        Socket = 3,
        Reflect = 4,
    }

    public enum EventType : byte
    {
        NetworkPacket = 0,
        FlowEstablished = 1,
        FlowDeleted = 2,
        SocketBind = 3,
        SocketConnect = 4,
        SocketListen = 5,
        SocketAccept = 6,
        SocketClose = 7,
        ReflectOpen = 8,
        ReflectClose = 9,
    }

    public enum Param : uint
    {
        QueueLength = 0,
        QueueTime = 1,
        QueueSize = 2,
    }

    /// <summary>Limites máximos de fila do WinDivert.</summary>
    public const ulong QueueLengthMax = 16384;
    public const ulong QueueTimeMaxMs = 8000;
    public const ulong QueueSizeMax = 33554432;

    // WINDIVERT_ADDRESS — 80 bytes.
    [StructLayout(LayoutKind.Explicit, Size = 80)]
    public struct Address
    {
        [FieldOffset(0)] public long Timestamp;
        /// <summary>
        /// Packs several fields into one word. As the accessors below read them, bits 0–7 hold the
        /// layer, bits 8–15 the event type, bit 17 the outbound flag, bit 18 loopback and bit 20
        /// IPv6.
        /// </summary>
        [FieldOffset(8)] public uint Bitfields;
        [FieldOffset(12)] public uint Reserved2;
        /// <summary>
        /// Network and Socket share offset 16, so they are two views of the same 64 bytes. Which
        /// view holds valid data depends on the layer the handle was opened at.
        /// </summary>
        [FieldOffset(16)] public DataNetwork Network;
        [FieldOffset(16)] public DataSocket Socket;

        public Layer GetLayer() => (Layer)(Bitfields & 0xFF);
        public EventType GetEventType() => (EventType)((Bitfields >> 8) & 0xFF);
        public bool Outbound => ((Bitfields >> 17) & 0x1) != 0;
        public bool Loopback => ((Bitfields >> 18) & 0x1) != 0;
        public bool IsIPv6 => ((Bitfields >> 20) & 0x1) != 0;

        /// <summary>
        /// Sets only the network layer bits and, if requested, the outbound bit, leaving the
        /// interface indexes at zero. Example: outbound true gives Bitfields 0 | (1 &lt;&lt; 17) =
        /// 0x20000.
        /// </summary>
        public static Address ForNetworkSend(bool outbound)
        {
            var a = new Address();
            uint bf = 0;
            bf |= (uint)Layer.Network;
            if (outbound)
                bf |= 0x1u << 17;
            a.Bitfields = bf;
            return a;
        }
    }

    [StructLayout(LayoutKind.Explicit, Size = 64)]
    public struct DataNetwork
    {
        [FieldOffset(0)] public uint IfIdx;
        [FieldOffset(4)] public uint SubIfIdx;
    }

    [StructLayout(LayoutKind.Explicit, Size = 64)]
    public unsafe struct DataSocket
    {
        [FieldOffset(0)] public ulong EndpointId;
        [FieldOffset(8)] public ulong ParentEndpointId;
        [FieldOffset(16)] public uint ProcessId;
        [FieldOffset(20)] public fixed byte LocalAddr[16];
        [FieldOffset(36)] public fixed byte RemoteAddr[16];
        [FieldOffset(52)] public ushort LocalPort;
        [FieldOffset(54)] public ushort RemotePort;
        [FieldOffset(56)] public byte Protocol;
    }

    [Flags]
    public enum OpenFlags : ulong
    {
        Default = 0,
        Sniff = 0x0001,
        Drop = 0x0002,
        RecvOnly = 0x0004,
        SendOnly = 0x0008,
        NoInstall = 0x0010,
        Fragments = 0x0020,
    }

    /// <summary>
    /// The filter string is marshalled as ANSI. SetLastError lets callers read the failure reason
    /// through Marshal.GetLastWin32Error after a zero or all-ones handle.
    /// </summary>
    [DllImport(Dll, EntryPoint = "WinDivertOpen", CharSet = CharSet.Ansi, SetLastError = true)]
    public static extern IntPtr Open(string filter, Layer layer, short priority, OpenFlags flags);

    [DllImport(Dll, EntryPoint = "WinDivertRecv", SetLastError = true)]
    public static extern bool Recv(IntPtr handle, byte[] pPacket, uint packetLen, out uint pRecvLen, ref Address pAddr);

    [DllImport(Dll, EntryPoint = "WinDivertSend", SetLastError = true)]
    public static extern bool Send(IntPtr handle, byte[] pPacket, uint packetLen, out uint pSendLen, ref Address pAddr);

    [DllImport(Dll, EntryPoint = "WinDivertClose", SetLastError = true)]
    public static extern bool Close(IntPtr handle);

    [Flags]
    public enum ChecksumFlags : ulong
    {
        /// <summary>
        /// Zero skips nothing, so every checksum is recomputed; each other bit excludes one kind.
        /// </summary>
        All = 0,
        NoIpChecksum = 1UL << 0,
        NoIcmpChecksum = 1UL << 1,
        NoIcmpv6Checksum = 1UL << 2,
        NoTcpChecksum = 1UL << 3,
        NoUdpChecksum = 1UL << 4,
    }

    /// <summary>
    /// Recalcula checksums IP/TCP/UDP depois de alterar o pacote.
    /// `flags` vai por valor.
    /// </summary>
    [DllImport(Dll, EntryPoint = "WinDivertHelperCalcChecksums", SetLastError = true)]
    public static extern bool HelperCalcChecksums(byte[] pPacket, uint packetLen, ref Address pAddr, ChecksumFlags flags);

    /// <summary>Define os limites de fila do handle (ver QueueLengthMax etc.).</summary>
    [DllImport(Dll, EntryPoint = "WinDivertSetParam", SetLastError = true)]
    public static extern bool SetParam(IntPtr handle, Param param, ulong value);

    // ---- Controle do serviço do driver kernel ----

    public static bool StopService(int waitForStopSeconds = 3)
    {
        // Failing to reach the service manager throws. Failing to open the service returns false,
        // for example when it is not installed. The method returns true once DeleteService
        // succeeds or fails with error 1072; any other delete failure throws with the last Win32
        // error.
        var scm = Tunnel.Win32.OpenSCManager(null, null, Tunnel.Win32.ScmAccessRights.AllAccess);
        if (scm == IntPtr.Zero)
            throw new Win32Exception(Marshal.GetLastWin32Error());

        try
        {
            var service = Tunnel.Win32.OpenService(
                scm,
                ServiceName,
                Tunnel.Win32.ServiceAccessRights.AllAccess
            );

            if (service == IntPtr.Zero)
                return false;

            try
            {
                // A failed status query is treated like a service that is not stopped, so a stop
                // is still requested.
                var serviceStatus = new Tunnel.Win32.ServiceStatus();
                if (
                    !Tunnel.Win32.QueryServiceStatus(service, serviceStatus)
                    || serviceStatus.dwCurrentState != Tunnel.Win32.ServiceState.Stopped
                )
                {
                    Tunnel.Win32.ControlService(service, Tunnel.Win32.ServiceControl.Stop, serviceStatus);

                    // Polls every 100 ms for up to waitForStopSeconds * 10 rounds, so the default
                    // of 3 gives at most 30 polls, about 3 s. A value of 0 or less skips the wait,
                    // and a failed query ends it early. Deletion is attempted whether or not the
                    // service reached Stopped.
                    for (int i = 0; i < waitForStopSeconds * 10; i++)
                    {
                        if (
                            !Tunnel.Win32.QueryServiceStatus(service, serviceStatus)
                            || serviceStatus.dwCurrentState == Tunnel.Win32.ServiceState.Stopped
                        )
                            break;

                        Thread.Sleep(100);
                    }
                }

                if (
                    !Tunnel.Win32.DeleteService(service)
                    && Marshal.GetLastWin32Error() != 1072
                )
                    throw new Win32Exception(Marshal.GetLastWin32Error());

                return true;
            }
            finally
            {
                // The service and manager handles are closed in reverse order of opening, in
                // finally blocks, so both are released even when a Win32Exception is thrown.
                Tunnel.Win32.CloseServiceHandle(service);
            }
        }
        finally
        {
            Tunnel.Win32.CloseServiceHandle(scm);
        }
    }
}
