/*
 * Declares Iphlpapi.dll imports that read and write an interface's DNS settings. Two further
 * imports turn an interface index into a LUID and a LUID into the GUID that the DNS calls take.
 * Settings filled by GetInterfaceDnsSettings hold native strings and are handed back to
 * FreeInterfaceDnsSettings.
 */
using System;
using System.Runtime.InteropServices;

namespace ALTEVEL.Core.Service.Client.Win32;

internal static class NativeMethods
{
    /// <summary>
    /// Each import reports its status through the int return value, so SetLastError is off.
    /// </summary>
    [DllImport("Iphlpapi.dll", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = false)]
    public static extern int GetInterfaceDnsSettings(Guid Interface, [In, Out] ref DNS_INTERFACE_SETTINGS Settings);

    [DllImport("Iphlpapi.dll", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = false)]
    public static extern int SetInterfaceDnsSettings(Guid Interface, in DNS_INTERFACE_SETTINGS Settings);

    [DllImport("Iphlpapi.dll", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = false)]
    public static extern void FreeInterfaceDnsSettings(ref DNS_INTERFACE_SETTINGS Settings);

    [DllImport("Iphlpapi.dll", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = false)]
    public static extern int ConvertInterfaceIndexToLuid(uint InterfaceIndex, out ulong InterfaceLuid);

    [DllImport("Iphlpapi.dll", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = false)]
    public static extern int ConvertInterfaceLuidToGuid(in ulong InterfaceLuid, out Guid InterfaceGuid);
}
