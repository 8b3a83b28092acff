/*
 * Members take implicit values counting from 0 at None in declaration order, so inserting one
 * renumbers all later members.
 */
namespace ALTEVEL.Core.Enums
{
    /// <summary>
    /// 画面遷移のアニメーション種別
    /// </summary>
    public enum TransitionType
    {
        None,
        FlyIn,
        ROLLBACK,
        Reverse,
        RightFade,
        SideMenu,
        Slide,
        SlideHorizontalRightFromLeft,
        slideLeft,
    }
}
