namespace ALTEVEL.Core.Models.Entity
{
    /// <summary>
    /// The LBO (local breakout) setting. Kept per key in "&lt;seq&gt;.LboSetting".
    /// </summary>
    public class LboSetting : BaseSetting
    {
    }
}
