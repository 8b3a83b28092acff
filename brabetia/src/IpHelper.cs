/*
 * Wraps Windows IP Helper functions to read the route and neighbor tables, watch route changes and
 * resolve an IPv4 address to a MAC with ARP. Each table reader calls the native function, copies
 * the header and every row into managed structs, then releases the native buffer with
 * FreeMibTable. Route notification bundles the caller's callback and context into a
 * NotificationHandle held by a GCHandle. That handle's pointer is the native context, which the
 * static trampoline turns back into the handle, and CancelNotify releases it afterwards. Native
 * failures return their status code, while SendARP logs a warning and returns null.
 */
using System;
using NLog;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
namespace brabetia {
        public class IpHelper
        {
                /// <summary>
                /// Shared by all the static methods; only SendARP logs through it.
                /// </summary>
                protected static Loggable logger = new Loggable();
                // https://docs.microsoft.com/en-us/windows/win32/api/iphlpapi/nf-iphlpapi-freemibtable
                [System.Runtime.InteropServices.DllImport("Iphlpapi.dll", EntryPoint = "FreeMibTable", SetLastError = true)]
                static extern Int32 _FreeMibTable(IntPtr mem);

                // https://docs.microsoft.com/en-us/windows/win32/api/netioapi/nf-netioapi-getipforwardtable2
                [System.Runtime.InteropServices.DllImport("Iphlpapi.dll", EntryPoint = "GetIpForwardTable2", SetLastError = true)]
                static extern Int32 _GetIpForwardTable2(AddressFamily Family, ref IntPtr Table);

                // https://docs.microsoft.com/en-us/windows/win32/api/netioapi/nf-netioapi-notifyrouteschange2
                [System.Runtime.InteropServices.DllImport("Iphlpapi.dll", EntryPoint = "NotifyRouteChange2", SetLastError = true)]
                static extern Int32 _NotifyRouteChange2(AddressFamily AddressFamily, _IpForwardChangeCallback Callback, IntPtr CallerContext, byte InitialNotification, ref IntPtr NotificationHandle);

                // https://docs.microsoft.com/en-us/windows/win32/api/netioapi/nf-netioapi-cancelmibchangenotify2
                [System.Runtime.InteropServices.DllImport("Iphlpapi.dll", EntryPoint = "CancelMibChangeNotify2", SetLastError = true)]
                static extern Int32 _CancelMibChangeNotify2(IntPtr NotificationHandle);

                // https://docs.microsoft.com/en-us/windows/win32/api/netioapi/nf-netioapi-getipnettable2
                [System.Runtime.InteropServices.DllImport("Iphlpapi.dll", EntryPoint = "GetIpNetTable2", SetLastError = true)]
                static extern Int32 _GetIpNetTable2(AddressFamily Family, ref IntPtr Table);

                // https://docs.microsoft.com/en-us/windows/win32/api/iphlpapi/nf-iphlpapi-sendarp
                [System.Runtime.InteropServices.DllImport("Iphlpapi.dll", EntryPoint = "SendARP", SetLastError = true)]
                static extern uint _SendARP(uint DestIP, uint SrcIP, IntPtr pMacAddr, IntPtr PhyAddrLen);

                /// <summary>
                /// Copies a native route table into managed memory. Row 0 comes from the header's
                /// marshalled Table field, and the pointer then advances by the header struct's
                /// size, so that size must cover the count plus the first row. Later rows are read
                /// from consecutive row-sized slots. For NumEntries 3, rows 1 and 2 sit at
                /// ptr+SizeOf(table) and one row further on. With zero entries the array is empty
                /// and the loop never runs.
                /// </summary>
                static MIB_IPFORWARD_TABLE2 _marshalIPForwardTable2(IntPtr ptr)
                {
                        IntPtr currentPtr = ptr;
                        MIB_IPFORWARD_TABLE2 table = (MIB_IPFORWARD_TABLE2)System.Runtime.InteropServices.Marshal.PtrToStructure(currentPtr, typeof(MIB_IPFORWARD_TABLE2));
                        MIB_IPFORWARD_ROW2[] cells = new MIB_IPFORWARD_ROW2[table.NumEntries];
                        // Indexing cells[0] of an empty array would throw, hence the guard.
                        if (cells.Length > 0) cells[0] = table.Table[0];
                        currentPtr = currentPtr + System.Runtime.InteropServices.Marshal.SizeOf(table);
                        for (uint i = 1; i < table.NumEntries; i++)
                        {
                                MIB_IPFORWARD_ROW2 cell = (MIB_IPFORWARD_ROW2)System.Runtime.InteropServices.Marshal.PtrToStructure(currentPtr, typeof(MIB_IPFORWARD_ROW2));
                                cells[i] = cell;
                                currentPtr = currentPtr + System.Runtime.InteropServices.Marshal.SizeOf(cell);
                        }
                        // Replaces the inline row array from the header with the full managed
                        // array, so callers see every row.
                        table.Table = cells;
                        return table;
                }

                /// <summary>
                /// Returns the native status; Table is written only when that status is 0 and is
                /// otherwise left as passed in.
                /// </summary>
                public static Int32 GetIpForwardTable2(AddressFamily Family, [System.Runtime.InteropServices.In, System.Runtime.InteropServices.Out] ref MIB_IPFORWARD_TABLE2 Table)
                {
                        IntPtr ptr = IntPtr.Zero;
                        var ret = _GetIpForwardTable2(Family, ref ptr);
                        if (ret != 0)
                        {
                                return ret;
                        }

                        // The copy must finish before _FreeMibTable, because every row is read
                        // straight from the buffer that call releases.
                        Table = _marshalIPForwardTable2(ptr);
                        _FreeMibTable(ptr);

                        return ret;
                }

                /// <summary>
                /// Registers Callback for route changes. A GCHandle on the NotificationHandle keeps
                /// its callback, context and trampoline delegate reachable while native code holds
                /// only the raw context pointer. Without it the delegate could be collected while
                /// still registered. On a nonzero return the GCHandle is freed here.
                /// </summary>
                public static Int32 NotifyRouteChange2(AddressFamily AddressFamily, IpForwardChangeCallback Callback, object CallerContext, byte InitialNotification, ref NotificationHandle notificationHandle)
                {
                        notificationHandle = new NotificationHandle();
                        notificationHandle.callback = Callback;
                        notificationHandle.context = CallerContext;
                        notificationHandle.internalcb = _ipForwardChangeDelegate;
                        notificationHandle.gcHandle = System.Runtime.InteropServices.GCHandle.Alloc(notificationHandle);
                        IntPtr context = System.Runtime.InteropServices.GCHandle.ToIntPtr(notificationHandle.gcHandle);

                        // The native call fills nativeHandle, which CancelNotify later uses to
                        // stop the notifications.
                        var ret = _NotifyRouteChange2(AddressFamily, notificationHandle.internalcb, context, 0, ref notificationHandle.nativeHandle);
                        if (ret != 0) notificationHandle.gcHandle.Free();
                        return ret;
                }

                /// <summary>
                /// Stops notifications and frees the GCHandle taken in NotifyRouteChange2. A zero
                /// nativeHandle makes the call a no-op that returns 0. Clearing the handle after
                /// cancelling means a second call does nothing instead of freeing the GCHandle
                /// twice.
                /// </summary>
                public static Int32 CancelNotify(ref NotificationHandle handle)
                {
                        if (handle.nativeHandle == IntPtr.Zero)
                        {
                                return 0;
                        }
                        var ret = _CancelMibChangeNotify2(handle.nativeHandle);
                        handle.nativeHandle = IntPtr.Zero;
                        handle.gcHandle.Free();

                        return ret;
                }

                /// <summary>
                /// Native callback target. Context is the GCHandle pointer from NotifyRouteChange2,
                /// so Target recovers the NotificationHandle. The changed row is copied into a
                /// managed struct and passed by ref to the caller's callback, together with the
                /// handle so the caller can reach its own context.
                /// </summary>
                private static void _ipForwardChangeDelegate(IntPtr context, IntPtr rawRow, MIB_NOTIFICATION_TYPE notificationType)
                {
                        NotificationHandle h = (NotificationHandle)System.Runtime.InteropServices.GCHandle.FromIntPtr(context).Target;
                        MIB_IPFORWARD_ROW2 row = (MIB_IPFORWARD_ROW2)System.Runtime.InteropServices.Marshal.PtrToStructure(rawRow, typeof(MIB_IPFORWARD_ROW2));

                        h.callback(h, ref row, notificationType);
                }

                /// <summary>
                /// Follows the same copy pattern as _marshalIPForwardTable2, but for the neighbor
                /// table. It fills Table only on success and copies every row before _FreeMibTable
                /// releases the buffer.
                /// </summary>
                public static Int32 GetIpNetTable2(AddressFamily Family, [System.Runtime.InteropServices.In, System.Runtime.InteropServices.Out] ref MIB_IPNET_TABLE2 Table)
                {
                        IntPtr ptr = IntPtr.Zero;
                        var ret = _GetIpNetTable2(Family, ref ptr);
                        if (ret != 0)
                        {
                                return ret;
                        }

                        IntPtr currentPtr = ptr;
                        Table = (MIB_IPNET_TABLE2)System.Runtime.InteropServices.Marshal.PtrToStructure(currentPtr, typeof(MIB_IPNET_TABLE2));

                        MIB_IPNET_ROW2[] cells = new MIB_IPNET_ROW2[Table.NumEntries];
                        if (cells.Length > 0) cells[0] = Table.Table[0];
                        currentPtr = currentPtr + System.Runtime.InteropServices.Marshal.SizeOf(Table);
                        for (uint i = 1; i < Table.NumEntries; i++)
                        {
                                MIB_IPNET_ROW2 cell = (MIB_IPNET_ROW2)System.Runtime.InteropServices.Marshal.PtrToStructure(currentPtr, typeof(MIB_IPNET_ROW2));
                                cells[i] = cell;
                                currentPtr = currentPtr + System.Runtime.InteropServices.Marshal.SizeOf(cell);
                        }
                        Table.Table = cells;
                        _FreeMibTable(ptr);

                        return ret;
                }

                /// <summary>
                /// Resolves an IPv4 address to a link-layer address. Returns null and logs a
                /// warning for null or non-IPv4 arguments, a nonzero native result, or a reported
                /// length other than 6 bytes.
                /// </summary>
                public static PhysicalAddress SendARP(IPAddress DestIP, IPAddress SrcIP)
                {
                        if (DestIP == null || SrcIP == null)
                        {
                                logger.log("SendARP: Invalid argument dstip or srcip is null.", LogLevel.Warn);
                                return null;
                        }

                        if (DestIP.AddressFamily != AddressFamily.InterNetwork || SrcIP.AddressFamily != AddressFamily.InterNetwork)
                        {
                                logger.log($"SendARP: Invalid argument dstip: {DestIP.ToString()}, srcip: {SrcIP.ToString()}.", LogLevel.Warn);
                                return null;
                        }

                        // The length slot gives the native call the buffer size, 8 bytes, and
                        // receives the length actually written.
                        int PhyAddrLen = 8;
                        IntPtr PhyAddrLenPtr = System.Runtime.InteropServices.Marshal.AllocHGlobal(4);
                        System.Runtime.InteropServices.Marshal.WriteInt32(PhyAddrLenPtr, PhyAddrLen);
                        IntPtr MacAddrPtr = System.Runtime.InteropServices.Marshal.AllocHGlobal(PhyAddrLen);

                        uint uintDestIP = BitConverter.ToUInt32(DestIP.GetAddressBytes(), 0);
                        uint uintSrcIP = BitConverter.ToUInt32(SrcIP.GetAddressBytes(), 0);

                        var ret = _SendARP(uintDestIP, uintSrcIP, MacAddrPtr, PhyAddrLenPtr);

                        PhysicalAddress phyAddr = null;
                        if (ret == 0)
                        {
                                PhyAddrLen = System.Runtime.InteropServices.Marshal.ReadInt32(PhyAddrLenPtr);
                                if (PhyAddrLen == 6)
                                {
                                        byte[] _macAddr = new byte[PhyAddrLen];
                                        System.Runtime.InteropServices.Marshal.Copy(MacAddrPtr, _macAddr, 0, PhyAddrLen);
                                        phyAddr = new System.Net.NetworkInformation.PhysicalAddress(_macAddr);
                                }
                                else
                                {
                                        logger.log($"SendARP: len {PhyAddrLen}.", LogLevel.Warn);
                                }
                        }
                        else
                        {
                                logger.log($"SendARP: ret {ret}.", LogLevel.Warn);
                        }

                        // Both buffers are freed after the native call on every path, whether it
                        // succeeded or failed.
                        System.Runtime.InteropServices.Marshal.FreeHGlobal(MacAddrPtr);
                        System.Runtime.InteropServices.Marshal.FreeHGlobal(PhyAddrLenPtr);
                        return (phyAddr);
                }
        }
}
