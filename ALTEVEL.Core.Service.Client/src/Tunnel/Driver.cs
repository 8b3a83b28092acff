/*
 * Thin P/Invoke layer over wireguard.dll. GetAdapter opens an adapter by name and wraps the native
 * handle in an AdapterHandle, which owns it until Dispose. AdapterHandle.GetConfiguration copies
 * the driver's configuration blob into a managed buffer and walks it by fixed offsets to read each
 * peer's last handshake. CloseExistingAdapter opens an adapter named after a config file, brings
 * it down and closes it again. Failures surface as a Win32Exception built from the call's last
 * error.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Tunnel;

/// <summary>
/// Adapter API of wireguard.dll (WireGuardNT).
/// </summary>
public static class Driver
{
    /// <summary>
    /// Win32 error codes. CloseExistingAdapter treats the first two as "no such adapter", and
    /// ERROR_MORE_DATA means the configuration buffer was too small.
    /// </summary>
    private const int ERROR_FILE_NOT_FOUND = 2;
    private const int ERROR_MORE_DATA = 234;
    private const int ERROR_NOT_FOUND = 1168;

    [DllImport("wireguard.dll", EntryPoint = "WireGuardOpenAdapter", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr OpenAdapter([MarshalAs(UnmanagedType.LPWStr)] string name);

    [DllImport("wireguard.dll", EntryPoint = "WireGuardCloseAdapter", SetLastError = false)]
    private static extern void CloseAdapter(IntPtr adapter);

    [DllImport("wireguard.dll", EntryPoint = "WireGuardGetConfiguration", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern unsafe bool GetConfiguration(IntPtr adapter, byte* config, ref uint bytes);

    [DllImport("wireguard.dll", EntryPoint = "WireGuardSetAdapterState", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetAdapterState(IntPtr adapter, uint state);

    private const uint WIREGUARD_ADAPTER_STATE_DOWN = 0;

    // WIREGUARD_INTERFACE / WIREGUARD_PEER / WIREGUARD_ALLOWED_IP (wireguard.h, all 8-byte aligned)
    private const int InterfaceSize = 80;
    /// <summary>
    /// The peer count is a 32-bit value at byte 72 of the interface record, and the first peer
    /// record starts right after that record, at byte 80.
    /// </summary>
    private const int InterfacePeersCountOffset = 72;
    private const int PeerSize = 136;
    private const int PeerLastHandshakeOffset = 120;
    private const int PeerAllowedIPsCountOffset = 128;
    private const int AllowedIPSize = 24;

    /// <summary>
    /// Opens the adapter by name. Throws Win32Exception if there is none.
    /// </summary>
    public static AdapterHandle GetAdapter(string adapterName)
    {
        var handle = OpenAdapter(adapterName);
        if (handle == IntPtr.Zero)
        {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }
        return new AdapterHandle(handle);
    }

    /// <summary>
    /// If an adapter named after the config file (without extension) remains, stops and closes it.
    /// </summary>
    public static void CloseExistingAdapter(string configFilePath)
    {
        var handle = OpenAdapter(Path.GetFileNameWithoutExtension(configFilePath));
        if (handle == IntPtr.Zero)
        {
            var error = Marshal.GetLastWin32Error();
            // For an adapter that is already gone, WireGuardOpenAdapter fails with ERROR_NOT_FOUND.
            if (error == ERROR_FILE_NOT_FOUND || error == ERROR_NOT_FOUND) return;
            throw new Win32Exception(error);
        }
        try
        {
            // The finally closes the opened handle whether or not bringing the adapter down
            // succeeds.
            SetAdapterState(handle, WIREGUARD_ADAPTER_STATE_DOWN);
        }
        finally
        {
            CloseAdapter(handle);
        }
    }

    public class AdapterHandle : IDisposable
    {
        private IntPtr _handle;
        /// <summary>
        /// Starting size of the read buffer. The driver overwrites it with the size it needs, and
        /// the value is kept for later calls on this handle.
        /// </summary>
        private uint _lastGetGuess = 1024;

        internal AdapterHandle(IntPtr handle)
        {
            _handle = handle;
        }

        public class Interface
        {
            public Peer[] Peers { get; init; } = [];
        }

        public class Peer
        {
            /// <summary>
            /// Last handshake (UTC); 1601-01-01 if there has been none yet.
            /// </summary>
            public DateTime LastHandshake { get; init; }
        }

        public unsafe Interface GetConfiguration()
        {
            byte[] bytes;
            while (true)
            {
                bytes = new byte[_lastGetGuess];
                fixed (byte* p = bytes)
                {
                    // fixed pins the array while the driver writes into it. On failure the loop
                    // retries with a new buffer of the updated size.
                    if (Driver.GetConfiguration(_handle, p, ref _lastGetGuess))
                    {
                        break;
                    }
                }
                var error = Marshal.GetLastWin32Error();
                // Only a too-small buffer is retried; any other error ends the read with an
                // exception.
                if (error != ERROR_MORE_DATA)
                {
                    throw new Win32Exception(error);
                }
            }

            var peersCount = BitConverter.ToUInt32(bytes, InterfacePeersCountOffset);
            var peers = new Peer[peersCount];
            var offset = InterfaceSize;
            for (var i = 0; i < peersCount; i++)
            {
                // A FILETIME value: 100-nanosecond ticks since 1601, in UTC.
                var lastHandshake = BitConverter.ToInt64(bytes, offset + PeerLastHandshakeOffset);
                var allowedIPsCount = BitConverter.ToUInt32(bytes, offset + PeerAllowedIPsCountOffset);
                peers[i] = new Peer { LastHandshake = DateTime.FromFileTimeUtc(lastHandshake) };
                // Each peer record is followed by its allowed-IP records, so the next peer starts
                // after them. A first peer with 2 allowed IPs sits at 80, so the next peer is at
                // 80 + 136 + 2 × 24 = 264.
                offset += PeerSize + (int)allowedIPsCount * AllowedIPSize;
            }
            return new Interface { Peers = peers };
        }

        public void Dispose()
        {
            // Clearing the handle makes a second Dispose do nothing instead of closing the handle
            // twice.
            if (_handle != IntPtr.Zero)
            {
                CloseAdapter(_handle);
                _handle = IntPtr.Zero;
            }
            GC.SuppressFinalize(this);
        }
    }
}
