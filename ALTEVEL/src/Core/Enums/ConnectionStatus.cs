namespace ALTEVEL.Core.Enums
{
    /// <summary>
    /// VPN 接続状態
    /// </summary>
    public enum ConnectionStatus
    {
        /// <summary>
        /// 切断済み（正常終了、初期状態）
        /// </summary>
        StoppedProperly,
        /// <summary>
        /// NOC に接続可否を確認中
        /// </summary>
        Checking,
        /// <summary>
        /// トンネル接続中
        /// </summary>
        Connecting,
        Connected,
        /// <summary>
        /// 切断を検知して再接続中
        /// </summary>
        Reconnecting,
        /// <summary>
        /// 接続に失敗した、または接続が切れた
        /// </summary>
        Failed,
        /// <summary>
        /// AG 配下で DNS フィルタリングの準備ができている（VPN は未接続）
        /// </summary>
        AgFilteringReady,
    }

    public static class ConnectionStatusExtensions
    {
        public static bool ConnectingOrConnected(this ConnectionStatus status)
        {
            return status is ConnectionStatus.Checking or ConnectionStatus.Connecting
                or ConnectionStatus.Connected or ConnectionStatus.Reconnecting;
        }

        public static bool DisconnctedOrFailed(this ConnectionStatus status)
        {
            return !status.ConnectingOrConnected();
        }
    }
}
