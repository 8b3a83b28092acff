/*
 * Fixed Japanese labels, one per event kind. Being const, their values are compiled into every
 * caller.
 */
namespace ALTEVEL.Core.Const
{
    /// <summary>
    /// 接続履歴のイベント名
    /// </summary>
    public static class HistoryEvents
    {
        public const string Connect = "接続";
        public const string Disconnect = "切断";
        public const string Reconnect = "再接続";
        public const string Failure = "接続失敗";
    }
}
