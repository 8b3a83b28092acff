/*
 * Turns JSON request payloads into typed ActionRequest objects. A caller either supplies the
 * ActionType, whose switch picks the concrete request class to deserialize into, or calls the
 * overloads without a type. Those overloads first parse the payload into the private Req shape
 * just to read its Action value, then pass the same bytes or string to the type-driven overload.
 * The byte and string overloads mirror each other case for case, so a new action type has to be
 * added to both switches.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ALTEVEL.Core.Service.Client
{
    // ファクトリークラス
    public static class ActionFactory
    {
        /// <summary>
        /// Minimal shape used only to read the Action property in a first pass; other properties in
        /// the payload are ignored by the serializer here.
        /// </summary>
        private class Req
        {
            public ActionType Action { get; }

            /// <summary>
            /// Marks the constructor the serializer calls, which is how the get-only Action
            /// receives its value from the JSON.
            /// </summary>
            [JsonConstructor]
            public Req(ActionType action) { Action = action; }
        }
        /// <summary>
        /// Each listed action maps to exactly one request class; the result is null when the
        /// payload is the JSON literal null, and any action value not listed throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public static ActionRequest DeserializeAction(ActionType action, byte[] jsonBytes)
        {
            return action switch
            {
                ActionType.Command => JsonSerializer.Deserialize<CommandRequest>(jsonBytes),
                ActionType.Kill => JsonSerializer.Deserialize<KillRequest>(jsonBytes),
                ActionType.GetOwner => JsonSerializer.Deserialize<GetOwnerRequest>(jsonBytes),
                ActionType.Ovpn => JsonSerializer.Deserialize<OvpnRequest>(jsonBytes),
                ActionType.AddHost => JsonSerializer.Deserialize<AddHostRequest>(jsonBytes),
                ActionType.RemoveHost => JsonSerializer.Deserialize<RemoveHostRequest>(jsonBytes),
                ActionType.AddPkcs12 => JsonSerializer.Deserialize<AddPkcs12Request>(jsonBytes),
                ActionType.RemovePkcs12 => JsonSerializer.Deserialize<RemovePkcs12Request>(jsonBytes),
                ActionType.RemovePrivateCerts => JsonSerializer.Deserialize<RemovePrivateCertsRequest>(jsonBytes),
                ActionType.WgConnect => JsonSerializer.Deserialize<WgConnectRequest>(jsonBytes),
                ActionType.WgDisconnect => JsonSerializer.Deserialize<WgDisconnectRequest>(jsonBytes),
                ActionType.WgGetStatus => JsonSerializer.Deserialize<WgGetStatusRequest>(jsonBytes),
                ActionType.DoHStart => JsonSerializer.Deserialize<DoHClientStartRequest>(jsonBytes),
                ActionType.DohErrorFix => JsonSerializer.Deserialize<DohErrorFixRequest>(jsonBytes),
                ActionType.PreferIPv4 => JsonSerializer.Deserialize<PreferIPv4Request>(jsonBytes),

                _ => throw new ArgumentOutOfRangeException($"無効または定義されていないアクションです。 Action:{(int)action}")
            };
        }
        /// <summary>
        /// Two-pass read over the same bytes. A null from either pass becomes an ArgumentException
        /// naming jsonBytes; malformed JSON surfaces as the serializer's own exception.
        /// </summary>
        public static ActionRequest DeserializeAction(byte[] jsonBytes)
        {
            var req = JsonSerializer.Deserialize<Req>(jsonBytes) ?? throw new ArgumentException(null, nameof(jsonBytes));
            return ActionFactory.DeserializeAction(req.Action, jsonBytes) ?? throw new ArgumentException(null, nameof(jsonBytes));
        }
        /// <summary>
        /// String counterpart of the byte overload; its case list must stay identical to that one.
        /// </summary>
        public static ActionRequest DeserializeAction(ActionType action, string jsonString)
        {
            return action switch
            {
                ActionType.Command => JsonSerializer.Deserialize<CommandRequest>(jsonString),
                ActionType.Kill => JsonSerializer.Deserialize<KillRequest>(jsonString),
                ActionType.GetOwner => JsonSerializer.Deserialize<GetOwnerRequest>(jsonString),
                ActionType.Ovpn => JsonSerializer.Deserialize<OvpnRequest>(jsonString),
                ActionType.AddHost => JsonSerializer.Deserialize<AddHostRequest>(jsonString),
                ActionType.RemoveHost => JsonSerializer.Deserialize<RemoveHostRequest>(jsonString),
                ActionType.AddPkcs12 => JsonSerializer.Deserialize<AddPkcs12Request>(jsonString),
                ActionType.RemovePkcs12 => JsonSerializer.Deserialize<RemovePkcs12Request>(jsonString),
                ActionType.RemovePrivateCerts => JsonSerializer.Deserialize<RemovePrivateCertsRequest>(jsonString),
                ActionType.WgConnect => JsonSerializer.Deserialize<WgConnectRequest>(jsonString),
                ActionType.WgDisconnect => JsonSerializer.Deserialize<WgDisconnectRequest>(jsonString),
                ActionType.WgGetStatus => JsonSerializer.Deserialize<WgGetStatusRequest>(jsonString),
                ActionType.DoHStart => JsonSerializer.Deserialize<DoHClientStartRequest>(jsonString),
                ActionType.DohErrorFix => JsonSerializer.Deserialize<DohErrorFixRequest>(jsonString),
                ActionType.PreferIPv4 => JsonSerializer.Deserialize<PreferIPv4Request>(jsonString),

                _ => throw new ArgumentOutOfRangeException($"無効または定義されていないアクションです。 Action:{(int)action}")
            };
        }

        /// <summary>
        /// Same two-pass read as the byte version, with null results reported against jsonString.
        /// </summary>
        public static ActionRequest DeserializeAction(string jsonString)
        {
            var req = JsonSerializer.Deserialize<Req>(jsonString) ?? throw new ArgumentException(null, nameof(jsonString));
            return DeserializeAction(req.Action, jsonString) ?? throw new ArgumentException(null, nameof(jsonString));
        }
    }
}
