namespace ALTEVEL.Core.Models
{
    /// <summary>
    /// 入力ダイアログ1件分の要求。Type はダイアログのビューモデルの型で、ダイアログは閉じるときに Tcs に結果を入れる。
    /// </summary>
    public class PromptModel
    {
        public required Type Type { get; init; }
        public required TaskCompletionSource<bool> Tcs { get; init; }
    }
}
