namespace ALTEVEL.Core.Models.Entity
{
    /// <summary>
    /// LBO (local breakout) 設定。 Kept per key in "&lt;seq&gt;.LboSetting".
    /// </summary>
    public class LboSetting : BaseSetting
    {
    }
}
