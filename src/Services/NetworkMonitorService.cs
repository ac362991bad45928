using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using SysSignInspectorPro.Helpers;
using SysSignInspectorPro.Models;

namespace SysSignInspectorPro.Services;

/// <summary>
/// Live socket table (the netstat -ano view) and machine-wide throughput for the Network Monitor.
/// </summary>
public sealed class NetworkMonitorService
{
    private const int AF_INET = 2;
    private const int AF_INET6 = 23;
    private const int TCP_TABLE_OWNER_PID_ALL = 5;
    private const int UDP_TABLE_OWNER_PID = 1;
    private const uint NO_ERROR = 0;
    private const uint ERROR_INSUFFICIENT_BUFFER = 122;
    private const int MIB_TCP_STATE_LISTEN = 2;

    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern uint GetExtendedTcpTable(IntPtr pTcpTable, ref int pdwSize, bool bOrder,
        int ulAf, int tableClass, uint reserved);

    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern uint GetExtendedUdpTable(IntPtr pUdpTable, ref int pdwSize, bool bOrder,
        int ulAf, int tableClass, uint reserved);

    private Dictionary<string, (long Sent, long Received)> _lastByAdapter = new();
    private readonly Stopwatch _sinceLast = new();

    public List<NetworkConnection> GetConnections()
    {
        var rows = new List<NetworkConnection>();
        ReadTcp(AF_INET, rows);
        ReadTcp(AF_INET6, rows);
        ReadUdp(AF_INET, rows);
        ReadUdp(AF_INET6, rows);

        // A TCP socket on a port its own process listens on was accepted by that listener, so it
        // is the server side of the connection.
        var listening = rows.Where(r => r.Direction == ConnectionDirection.Listening)
                            .Select(r => (r.Pid, r.LocalPort)).ToHashSet();
        var owners = new Dictionary<int, (string Name, string? Path)>();
        foreach (var c in rows)
        {
            if (c.Protocol == "TCP" && c.Direction != ConnectionDirection.Listening &&
                listening.Contains((c.Pid, c.LocalPort)))
                c.Direction = ConnectionDirection.Inbound;
            if (!owners.TryGetValue(c.Pid, out var owner))
                owners[c.Pid] = owner = Owner(c.Pid);
            c.ProcessName = owner.Name;
            c.Path = owner.Path;
        }
        return rows;
    }

    /// <summary>
    /// Bytes per second over all adapters that are up since the previous call; the first call
    /// has no previous total and returns 0, 0.
    /// </summary>
    public (double UpBytesPerSec, double DownBytesPerSec) SampleThroughput()
    {
        long up = 0, down = 0;
        var current = new Dictionary<string, (long Sent, long Received)>();
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up ||
                nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
            try
            {
                // GetIPStatistics covers IPv4 and IPv6 together.
                var s = nic.GetIPStatistics();
                current[nic.Id] = (s.BytesSent, s.BytesReceived);
                // Deltas are taken per adapter, and only for adapters in the previous sample, so
                // one that comes back up does not add its lifetime counters in a single tick.
                if (_lastByAdapter.TryGetValue(nic.Id, out var prev))
                {
                    up += Math.Max(0, s.BytesSent - prev.Sent);
                    down += Math.Max(0, s.BytesReceived - prev.Received);
                }
            }
            catch { }
        }

        bool first = !_sinceLast.IsRunning;
        double seconds = _sinceLast.Elapsed.TotalSeconds;
        _lastByAdapter = current;
        _sinceLast.Restart();
        if (first || seconds <= 0) return (0, 0);
        return (up / seconds, down / seconds);
    }

    private static void ReadTcp(int af, List<NetworkConnection> rows)
    {
        var table = ReadTable(af, isTcp: true);
        if (table == IntPtr.Zero) return;
        try
        {
            int count = Marshal.ReadInt32(table);
            // MIB_TCPROW_OWNER_PID is 6 DWORDs; MIB_TCP6ROW_OWNER_PID is 56 bytes with the state
            // and PID at the end.
            int rowSize = af == AF_INET ? 24 : 56;
            for (int i = 0; i < count; i++)
            {
                IntPtr row = table + 4 + i * rowSize;
                int state, localPort, remotePort, pid;
                IPAddress local, remote;
                if (af == AF_INET)
                {
                    state = Marshal.ReadInt32(row);
                    local = V4(Marshal.ReadInt32(row, 4));
                    localPort = Port(Marshal.ReadInt32(row, 8));
                    remote = V4(Marshal.ReadInt32(row, 12));
                    remotePort = Port(Marshal.ReadInt32(row, 16));
                    pid = Marshal.ReadInt32(row, 20);
                }
                else
                {
                    local = V6(row);
                    localPort = Port(Marshal.ReadInt32(row, 20));
                    remote = V6(row + 24);
                    remotePort = Port(Marshal.ReadInt32(row, 44));
                    state = Marshal.ReadInt32(row, 48);
                    pid = Marshal.ReadInt32(row, 52);
                }
                rows.Add(new NetworkConnection
                {
                    Pid = pid,
                    Protocol = "TCP",
                    LocalAddress = local.ToString(),
                    LocalPort = localPort,
                    RemoteAddress = remote.ToString(),
                    RemotePort = remotePort,
                    State = StateName(state),
                    Direction = state == MIB_TCP_STATE_LISTEN ? ConnectionDirection.Listening : ConnectionDirection.Outbound
                });
            }
        }
        finally { Marshal.FreeHGlobal(table); }
    }

    private static void ReadUdp(int af, List<NetworkConnection> rows)
    {
        var table = ReadTable(af, isTcp: false);
        if (table == IntPtr.Zero) return;
        try
        {
            int count = Marshal.ReadInt32(table);
            // MIB_UDPROW_OWNER_PID: addr, port, pid; MIB_UDP6ROW_OWNER_PID: addr[16], scope, port, pid.
            int rowSize = af == AF_INET ? 12 : 28;
            for (int i = 0; i < count; i++)
            {
                IntPtr row = table + 4 + i * rowSize;
                bool v4 = af == AF_INET;
                rows.Add(new NetworkConnection
                {
                    Pid = Marshal.ReadInt32(row, v4 ? 8 : 24),
                    Protocol = "UDP",
                    LocalAddress = (v4 ? V4(Marshal.ReadInt32(row)) : V6(row)).ToString(),
                    LocalPort = Port(Marshal.ReadInt32(row, v4 ? 4 : 20)),
                    // UDP has no peer and no state; netstat leaves the state blank too.
                    State = "",
                    Direction = ConnectionDirection.Outbound
                });
            }
        }
        finally { Marshal.FreeHGlobal(table); }
    }

    /// <summary>
    /// The table grows between the size query and the read when sockets open meanwhile, so the
    /// call is retried with the size the failed call reports. The caller frees the buffer.
    /// </summary>
    internal static IntPtr ReadTable(int af, bool isTcp)
    {
        int size = 0;
        for (int attempt = 0; attempt < 5; attempt++)
        {
            IntPtr buffer = size > 0 ? Marshal.AllocHGlobal(size) : IntPtr.Zero;
            uint rc = isTcp
                ? GetExtendedTcpTable(buffer, ref size, true, af, TCP_TABLE_OWNER_PID_ALL, 0)
                : GetExtendedUdpTable(buffer, ref size, true, af, UDP_TABLE_OWNER_PID, 0);
            if (rc == NO_ERROR && buffer != IntPtr.Zero) return buffer;
            if (buffer != IntPtr.Zero) Marshal.FreeHGlobal(buffer);
            if (rc != ERROR_INSUFFICIENT_BUFFER && rc != NO_ERROR) return IntPtr.Zero;
        }
        return IntPtr.Zero;
    }

    /// <summary>
    /// The low 16 bits of the DWORD hold the port in network byte order.
    /// </summary>
    private static int Port(int raw) => ((raw & 0xFF) << 8) | ((raw >> 8) & 0xFF);

    private static IPAddress V4(int raw) => new(BitConverter.GetBytes(raw));

    private static IPAddress V6(IntPtr p)
    {
        var bytes = new byte[16];
        Marshal.Copy(p, bytes, 0, 16);
        return new IPAddress(bytes);
    }

    private static string StateName(int state) => state switch
    {
        1 => "CLOSED",
        2 => "LISTEN",
        3 => "SYN_SENT",
        4 => "SYN_RECEIVED",
        5 => "ESTABLISHED",
        6 => "FIN_WAIT_1",
        7 => "FIN_WAIT_2",
        8 => "CLOSE_WAIT",
        9 => "CLOSING",
        10 => "LAST_ACK",
        11 => "TIME_WAIT",
        12 => "DELETE_TCB",
        _ => "UNKNOWN"
    };

    internal static (string Name, string? Path) Owner(int pid)
    {
        // PID 0 and 4 cannot be opened; name them as Task Manager does.
        if (pid == 0) return ("System Idle Process", null);
        if (pid == 4) return ("System", null);
        string name = "-";
        try { using var p = Process.GetProcessById(pid); name = p.ProcessName; } catch { }
        return (name, NativeMethods.GetProcessImagePath(pid));
    }
}
