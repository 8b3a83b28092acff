namespace ALTEVEL.Core.Models
{
    /// <summary>
    /// ログ収集のオプション
    /// </summary>
    public interface IOptionSetting
    {
        /// <summary>
        /// システム情報をログに含めるか
        /// </summary>
        bool ContainsSystemInfo { get; }

        /// <summary>
        /// イベントログをログに含めるか
        /// </summary>
        bool ContainsSystemLogs { get; }
    }
}
