using System;
using System.Runtime.InteropServices;

namespace brabetia
{
    // https://docs.microsoft.com/en-us/windows/win32/api/netioapi/ne-netioapi-mib_notification_type
    public enum MIB_NOTIFICATION_TYPE : int
    {
        MibParameterNotification = 0,
        MibAddInstance = 1,
        MibDeleteInstance = 2,
        MibInitialNotification = 3,
    }

    /// <summary>
    /// The managed callback that IpHelper.NotifyRouteChange2 calls with the row copied out of
    /// native memory.
    /// </summary>
    public delegate void IpForwardChangeCallback(NotificationHandle context, ref MIB_IPFORWARD_ROW2 row, MIB_NOTIFICATION_TYPE notificationType);

    /// <summary>
    /// The native PIPFORWARD_CHANGE_CALLBACK given to NotifyRouteChange2.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    public delegate void _IpForwardChangeCallback(IntPtr callerContext, IntPtr row, MIB_NOTIFICATION_TYPE notificationType);

    /// <summary>
    /// A route-change registration. nativeHandle is the handle NotifyRouteChange2 returns;
    /// gcHandle holds the boxed copy whose address is the native caller context.
    /// </summary>
    public struct NotificationHandle
    {
        public IpForwardChangeCallback callback;
        public object context;
        public _IpForwardChangeCallback internalcb;
        public IntPtr nativeHandle;
        public GCHandle gcHandle;
    }
}
