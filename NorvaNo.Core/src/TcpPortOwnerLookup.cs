/*
 * Finds the process IDs listening on a given local TCP port. On Windows it reads the IPv4 and IPv6
 * owner-PID listener tables through GetExtendedTcpTable and parses rows at fixed byte offsets.
 * Elsewhere it runs lsof and parses the PIDs it prints. Results are de-duplicated, and failures
 * yield an empty or partial list rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace NorvaNo.Core;

internal static class TcpPortOwnerLookup
{
    private const int AF_INET = 2;
    private const int AF_INET6 = 23;
    private const int TCP_TABLE_OWNER_PID_LISTENER = 3;
    private const int MIB_TCP_STATE_LISTEN = 2;

    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern uint GetExtendedTcpTable(
        IntPtr pTcpTable,
        ref int dwOutBufLen,
        bool sort,
        int ipVersion,
        int tblClass,
        int reserved);

    public static IReadOnlyList<int> FindListenerPids(int port)
    {
        if (!OperatingSystem.IsWindows())
        {
            return FindUnix(port);
        }

        return FindWindows(port);
    }

    private static List<int> FindWindows(int port)
    {
        var pids = new List<int>();
        // Offsets follow the IPv4 and IPv6 owner-PID row layouts. Both calls share one list, so a
        // process listening on both families appears only once.
        CollectWindows(port, AF_INET, rowSize: 24, stateOffset: 0, portOffset: 8, pidOffset: 20, pids);
        CollectWindows(port, AF_INET6, rowSize: 56, stateOffset: 48, portOffset: 20, pidOffset: 52, pids);
        return pids;
    }

    private static void CollectWindows(
        int port,
        int family,
        int rowSize,
        int stateOffset,
        int portOffset,
        int pidOffset,
        List<int> pids)
    {
        var bufferSize = 0;
        // The first call passes no buffer and only learns the required size, so its return code is
        // ignored.
        _ = GetExtendedTcpTable(IntPtr.Zero, ref bufferSize, false, family, TCP_TABLE_OWNER_PID_LISTENER, 0);
        // A size of 4 bytes or less leaves no room for any row after the leading count, so the
        // family is skipped.
        if (bufferSize <= 4)
        {
            return;
        }

        var buffer = Marshal.AllocHGlobal(bufferSize);
        try
        {
            // Any nonzero result is treated as failure, and the whole family is skipped.
            if (GetExtendedTcpTable(buffer, ref bufferSize, false, family, TCP_TABLE_OWNER_PID_LISTENER, 0) != 0)
            {
                return;
            }

            // The table starts with a 32-bit row count, and fixed-size rows follow it.
            var count = Marshal.ReadInt32(buffer);
            var rowPtr = IntPtr.Add(buffer, 4);
            for (var i = 0; i < count; i++)
            {
                var row = IntPtr.Add(rowPtr, i * rowSize);
                var state = Marshal.ReadInt32(row, stateOffset);
                if (state != MIB_TCP_STATE_LISTEN)
                {
                    continue;
                }

                var localPort = ReadPort(row, portOffset);
                if (localPort != port)
                {
                    continue;
                }

                var pid = Marshal.ReadInt32(row, pidOffset);
                // PID 0 is ignored, and duplicates are skipped.
                if (pid > 0 && !pids.Contains(pid))
                {
                    pids.Add(pid);
                }
            }
        }
        finally
        {
            // Runs on the early return as well, so the unmanaged buffer is always released.
            Marshal.FreeHGlobal(buffer);
        }

        static int ReadPort(IntPtr row, int offset)
        {
            var raw = (uint)Marshal.ReadInt32(row, offset);
            // The port sits in network byte order in the low 16 bits. Port 5100 (0x13EC) is read
            // as raw 0xEC13, and the swap gives (0x13 << 8) | 0xEC = 5100.
            return (int)(((raw & 0xFF) << 8) | ((raw >> 8) & 0xFF));
        }
    }

    private static List<int> FindUnix(int port)
    {
        var pids = new List<int>();
        try
        {
            // With -t, lsof prints only PIDs, one per line. -nP skips host and port name lookups,
            // and the filter keeps only TCP sockets on this port in LISTEN state.
            var psi = new ProcessStartInfo("lsof", $"-nP -iTCP:{port} -sTCP:LISTEN -t")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };
            using var proc = Process.Start(psi);
            if (proc == null)
            {
                return pids;
            }

            var stdout = proc.StandardOutput.ReadToEnd();
            // Output is read to the end first, then the method waits at most 3 seconds for exit.
            // Parsing proceeds whether or not the process has exited.
            proc.WaitForExit(3000);
            foreach (var line in stdout.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                if (int.TryParse(line, out var pid) && pid > 0 && !pids.Contains(pid))
                {
                    pids.Add(pid);
                }
            }
        }
        catch { }

        // Any exception, such as lsof not being installed, is swallowed, and whatever PIDs were
        // collected are returned.
        return pids;
    }
}
