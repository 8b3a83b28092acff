using System.Threading.Tasks;

namespace ALTEVEL.Win.Client.Views;

/// <summary>
/// Embedded browser that returns a result once navigation reaches endUrl.
/// </summary>
public interface IBrowser
{
    /// <summary>
    /// ブラウザ操作を実行する
    /// </summary>
    /// <param name="startUrl">処理開始URL</param>
    /// <param name="endUrl">処理終了URL</param>
    Task<string> InvokeAsync(string startUrl, string endUrl);
}
