using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace brabetia
{
    // The structs below have the native layout of the IP Helper API (netioapi.h, ws2ipdef.h), so
    // that Marshal.SizeOf of a row is the native row size and the rows can be stepped through.

    /// <summary>
    /// SOCKADDR_INET: the union of SOCKADDR_IN and SOCKADDR_IN6 (28 bytes).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct SOCKADDR_INET
    {
        public ushort si_family;            // AF_INET (2) or AF_INET6 (23)
        public ushort sin_port;
        public fixed byte sin_addr[4];      // SOCKADDR_IN.sin_addr; sin6_flowinfo for IPv6
        public fixed byte sin6_addr[16];    // SOCKADDR_IN6.sin6_addr; sin_zero for IPv4
        public uint sin6_scope_id;

        public IPAddress addr
        {
            get
            {
                if ((AddressFamily)si_family == AddressFamily.InterNetworkV6)
                {
                    byte[] v6 = new byte[16];
                    for (int i = 0; i < 16; i++)
                    {
                        v6[i] = sin6_addr[i];
                    }
                    return new IPAddress(v6, sin6_scope_id);
                }

                byte[] v4 = new byte[4];
                for (int i = 0; i < 4; i++)
                {
                    v4[i] = sin_addr[i];
                }
                return new IPAddress(v4);
            }
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct IP_ADDRESS_PREFIX
    {
        public SOCKADDR_INET Prefix;
        public byte PrefixLength;
    }

    // https://docs.microsoft.com/en-us/windows/win32/api/nldef/ne-nldef-nl_route_origin
    public enum NL_ROUTE_ORIGIN : int
    {
        NlroManual = 0,
        NlroWellKnown = 1,
        NlroDHCP = 2,
        NlroRouterAdvertisement = 3,
        Nlro6to4 = 4,
    }

    // https://docs.microsoft.com/en-us/windows/win32/api/netioapi/ns-netioapi-mib_ipforward_row2
    [StructLayout(LayoutKind.Sequential)]
    public struct MIB_IPFORWARD_ROW2
    {
        public ulong InterfaceLuid;
        public uint InterfaceIndex;
        public IP_ADDRESS_PREFIX DestinationPrefix;
        public SOCKADDR_INET NextHop;
        public byte SitePrefixLength;
        public uint ValidLifetime;
        public uint PreferredLifetime;
        public uint Metric;
        public uint Protocol;               // NL_ROUTE_PROTOCOL
        public byte Loopback;
        public byte AutoconfigureAddress;
        public byte Publish;
        public byte Immortal;
        public uint Age;
        public NL_ROUTE_ORIGIN Origin;
    }

    // https://docs.microsoft.com/en-us/windows/win32/api/netioapi/ns-netioapi-mib_ipforward_table2
    [StructLayout(LayoutKind.Sequential)]
    public struct MIB_IPFORWARD_TABLE2
    {
        public uint NumEntries;
        // Native Table[ANY_SIZE]: only row 0 lies inside the struct; IpHelper reads the rest.
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)]
        public MIB_IPFORWARD_ROW2[] Table;
    }

    // https://docs.microsoft.com/en-us/windows/win32/api/netioapi/ns-netioapi-mib_ipnet_row2
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct MIB_IPNET_ROW2
    {
        public SOCKADDR_INET Address;
        public uint InterfaceIndex;
        public ulong InterfaceLuid;
        public fixed byte PhysicalAddress[32];  // IF_MAX_PHYS_ADDRESS_LENGTH
        public uint PhysicalAddressLength;
        public int State;                       // NL_NEIGHBOR_STATE
        public byte Flags;                      // IsRouter, IsUnreachable
        public uint ReachabilityTime;

        public PhysicalAddress physaddr
        {
            get
            {
                byte[] mac = new byte[Math.Min(PhysicalAddressLength, 32u)];
                for (int i = 0; i < mac.Length; i++)
                {
                    mac[i] = PhysicalAddress[i];
                }
                return new PhysicalAddress(mac);
            }
        }
    }

    // https://docs.microsoft.com/en-us/windows/win32/api/netioapi/ns-netioapi-mib_ipnet_table2
    [StructLayout(LayoutKind.Sequential)]
    public struct MIB_IPNET_TABLE2
    {
        public uint NumEntries;
        // Native Table[ANY_SIZE]: only row 0 lies inside the struct; IpHelper reads the rest.
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)]
        public MIB_IPNET_ROW2[] Table;
    }
}
