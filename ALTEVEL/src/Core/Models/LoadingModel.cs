/*
 * Data for one loading dialog. LoadingService fills it with an action whose exceptions are caught
 * inside it, then waits on Tcs until the dialog completes it.
 */
namespace ALTEVEL.Core.Models
{
    /// <summary>
    /// ローディングダイアログ1件分の内容。ダイアログが Action を実行し、終わると Tcs に結果を入れる。
    /// </summary>
    public class LoadingModel
    {
        public string Title { get; init; } = string.Empty;
        public string Message { get; init; } = string.Empty;
        public bool UseCancel { get; init; }
        public bool ShouldStack { get; init; }
        /// <summary>
        /// 経過時間を表示するか
        /// </summary>
        public bool DisplayTime { get; init; }
        /// <summary>
        /// When this is null, nothing waits for the dialog to finish.
        /// </summary>
        public TaskCompletionSource<bool>? Tcs { get; init; }
        public required Func<Task> Action { get; init; }
    }
}
