namespace ALTEVEL.Core.Enums
{
    /// <summary>
    /// ポータルへのログイン方法。NONE はログイン履歴なし。
    /// </summary>
    public enum LoginType
    {
        NONE,
        AzureAd,
        Custom,
    }
}
