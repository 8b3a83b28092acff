/*
 * Data for one message dialog or toast, filled by NotifyService. A toast carries only Message and
 * no Tcs, so nothing waits for it.
 */
namespace ALTEVEL.Core.Models
{
    /// <summary>
    /// メッセージダイアログ（またはトースト）1件分の内容。ダイアログは閉じるときに Tcs に結果を入れる。
    /// </summary>
    public class NotifyModel
    {
        public string Title { get; init; } = string.Empty;
        public string Message { get; init; } = string.Empty;
        public bool UseCancel { get; init; }
        public bool ShouldStack { get; init; }
        public TaskCompletionSource<bool>? Tcs { get; init; }
        public CancellationToken CancellationToken { get; init; }
    }
}
