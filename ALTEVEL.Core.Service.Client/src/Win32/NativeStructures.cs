/*
 * Mirrors the native DNS_INTERFACE_SETTINGS structure and its flag bits for the Iphlpapi DNS
 * imports. Fields are laid out in declaration order. Strings marshal as wide-character pointers
 * and booleans as 4-byte BOOL values, so the field order and types must match the native layout.
 * Flags is a 64-bit mask of the settings a call applies.
 */
using System;
using System.Runtime.InteropServices;

using static System.Runtime.InteropServices.UnmanagedType;

namespace ALTEVEL.Core.Service.Client.Win32;

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
internal struct DNS_INTERFACE_SETTINGS
{
    public uint Version;
    /// <summary>
    /// Marshalled as an 8-byte value to match the ulong underlying type of the flags enum.
    /// </summary>
    [MarshalAs(U8)]
    public DnsInterfaceSettingFlags Flags;
    [MarshalAs(LPWStr)]
    public string Domain;
    [MarshalAs(LPWStr)]
    public string NameServer;
    [MarshalAs(LPWStr)]
    public string SearchList;
    [MarshalAs(Bool)]
    public bool RegistrationEnabled;
    [MarshalAs(Bool)]
    public bool RegisterAdapterName;
    [MarshalAs(Bool)]
    public bool EnableLLMNR;
    [MarshalAs(Bool)]
    public bool QueryAdapterName;
    [MarshalAs(LPWStr)]
    public string ProfileNameServer;
}

/// <summary>
/// Each value is a single bit, so settings combine with bitwise OR.
/// </summary>
[Flags]
internal enum DnsInterfaceSettingFlags : ulong
{
    DNS_SETTING_IPV6 = 0x0000000000000001,
    DNS_SETTING_NAMESERVER = 0x0000000000000002,
    DNS_SETTING_SEARCHLIST = 0x0000000000000004,
    DNS_SETTING_REGISTRATION_ENABLED = 0x0000000000000008,
    DNS_SETTING_DOMAIN = 0x0000000000000020,
    DNS_SETTINGS_ENABLE_LLMNR = 0x0000000000000080,
    DNS_SETTINGS_QUERY_ADAPTER_NAME = 0x0000000000000100,
    DNS_SETTING_PROFILE_NAMESERVER = 0x0000000000000200,
}
