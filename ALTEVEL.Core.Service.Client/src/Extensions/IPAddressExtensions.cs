/*
 * Tests whether an IP address is link-local by writing its bytes into a stack buffer and comparing
 * the leading bytes with a fixed prefix. The prefix is 169.254 for IPv4 and the first eight bytes
 * of fe80:: for IPv6. IsApipa picks the helper by address family and throws ArgumentException for
 * any other family.
 */
using System;
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

namespace ALTEVEL.Core.Service.Client.Extensions;

public static class IPAddressExtensions
{
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool IsApipa(this IPAddress address)
    {
        return address.AddressFamily switch
        {
            AddressFamily.InterNetwork => IsApipaV4(address),
            AddressFamily.InterNetworkV6 => IsApipaV6(address),
            _ => throw new ArgumentException(null, nameof(address))
        };
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool IsApipaV4(IPAddress address)
    {
        ReadOnlySpan<byte> apipa = stackalloc byte[] { 169, 254 };
        Span<byte> bytes = stackalloc byte[4];
        // A 4-byte buffer holds a whole IPv4 address, so the write fills it and its result can be
        // ignored.
        address.TryWriteBytes(bytes, out _);
        return bytes[..2].SequenceEqual(apipa);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool IsApipaV6(IPAddress address)
    {
        ReadOnlySpan<byte> apipa = stackalloc byte[] { 254, 128, 0, 0, 0, 0, 0, 0 };
        Span<byte> bytes = stackalloc byte[16];
        address.TryWriteBytes(bytes, out _);
        // Only the first 8 bytes are compared, so fe80::1 matches while fe80:1::1 does not.
        return bytes[..8].SequenceEqual(apipa);
    }
}
