/*
 * Flag set describing a RAS key's state, plus helpers that split out the system-error bits. State
 * flags use the low bits and the three error flags start at bit 8, so the two groups never
 * overlap. CanApply and IsSystemError test masks, and GetSystemError picks one error to report.
 * Display attributes tie each value to a resource string for its label.
 */
using System.ComponentModel.DataAnnotations;
using ALTEVEL.Core.Properties;

namespace ALTEVEL.Core.Enums
{
    /// <summary>
    /// ポータル（AOC）から配布される RAS キーの申請・導入状態。
    /// 状態フラグ（NotApplied, Applied, NotInstalled, Complete）と
    /// システムエラーのフラグ（ServerError 以降）を組み合わせて持つ。
    /// </summary>
    [Flags]
    public enum RaskeyApplicationStatus
    {
        [Display(Name = nameof(Resources.status_raskey_none), ResourceType = typeof(Resources))]
        None = 0,
        /// <summary>
        /// ポータルでキーが申請されていない
        /// </summary>
        [Display(Name = nameof(Resources.status_raskey_notapplied), ResourceType = typeof(Resources))]
        NotApplied = 1 << 0,
        /// <summary>
        /// 申請が承認され、このPCに導入できるキーがある
        /// </summary>
        [Display(Name = nameof(Resources.status_raskey_applied), ResourceType = typeof(Resources))]
        Applied = 1 << 1,
        /// <summary>
        /// 承認されたキーがこのPCにまだ導入されていない
        /// </summary>
        [Display(Name = nameof(Resources.status_raskey_notinstalled), ResourceType = typeof(Resources))]
        NotInstalled = 1 << 2,
        /// <summary>
        /// 今回の操作で導入が完了した
        /// </summary>
        [Display(Name = nameof(Resources.status_raskey_complete), ResourceType = typeof(Resources))]
        Complete = 1 << 4,

        [Display(Name = nameof(Resources.status_raskey_servererror), ResourceType = typeof(Resources))]
        ServerError = 1 << 8,
        [Display(Name = nameof(Resources.status_raskey_networkerror), ResourceType = typeof(Resources))]
        NetworkError = 1 << 9,
        [Display(Name = nameof(Resources.status_raskey_autherror), ResourceType = typeof(Resources))]
        AuthError = 1 << 10,
    }

    public static class RaskeyApplicationStatusExtensions
    {
        /// <summary>
        /// Mask of all three error bits: 256 | 512 | 1024 = 1792.
        /// </summary>
        private const RaskeyApplicationStatus SystemErrors =
            RaskeyApplicationStatus.ServerError | RaskeyApplicationStatus.NetworkError | RaskeyApplicationStatus.AuthError;

        /// <summary>
        /// 承認済みのキーがあり、システムエラーがない
        /// </summary>
        public static bool CanApply(this RaskeyApplicationStatus status)
        {
            // Applied may sit alongside other state bits: Applied | NotInstalled gives true, while
            // Applied | ServerError gives false.
            return status.HasFlag(RaskeyApplicationStatus.Applied) && !status.IsSystemError();
        }

        public static bool IsSystemError(this RaskeyApplicationStatus status)
        {
            // True when any of the three error bits is set, whatever state bits accompany it.
            return (status & SystemErrors) != 0;
        }

        /// <summary>
        /// Returns the first system error flag that is set, or None.
        /// </summary>
        public static RaskeyApplicationStatus GetSystemError(this RaskeyApplicationStatus status)
        {
            var errors = status & SystemErrors;
            // x & -x keeps the lowest set bit, so the earliest declared error wins. For
            // NetworkError | AuthError = 1536, 1536 & -1536 = 512, which is NetworkError.
            return errors == 0 ? RaskeyApplicationStatus.None : (RaskeyApplicationStatus)((int)errors & -(int)errors);
        }
    }
}
