/*
 * Declares action kinds, DoH error statuses and WireGuard connection states as enums.
 */
using System.Text.Json.Serialization;

namespace ALTEVEL.Core.Service.Client;

/// <summary>
/// Members here are numbered by position, so inserting one shifts every later value.
/// </summary>
public enum ActionType
{
    Command,
    Kill,
    GetOwner,
    Ovpn,
    AddHost,
    RemoveHost,
    AddPkcs12,
    RemovePkcs12,
    RemovePrivateCerts,
    WgConnect,
    WgDisconnect,
    WgGetStatus,
    DoHStart,
    DohErrorFix,
    PreferIPv4
}

public enum DohErrorStatus
{
    Unexpected = 0,
    Availalble = 1,
    InvalidDns = 2,
    DohServiceStop = 5,
}

public enum WgConnectionStatus
{
    Disconnected = 18,
    Connected = 33,

    ConnectingOrConnected = 1,
    DisconnctedOrFailed = 2,
}
