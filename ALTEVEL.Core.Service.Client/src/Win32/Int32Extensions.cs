using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ALTEVEL.Core.Service.Client.Win32;

internal static class Int32Extensions
{
    #region ThrowWin32ExceptionIfNotZero
    /// <summary>
    /// 引数 returnCode が 0 以外の場合、returnCode を内部の Win32 エラーコードとする
    /// Win32Exception(Int32) オブジェクトをスローする。
    /// </summary>
    /// <param name="returnCode"> 0 は正常終了を意味する。 </param>
    /// <exception cref="Win32Exception">エラーの詳細は、
    /// Win32Exception.NativeErrorCode プロパティで得ることができる。</exception>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void ThrowWin32ExceptionIfNotZero(this int returnCode)
    {
        // Zero means success; any other value becomes the Win32 error code of the exception.
        if (returnCode != 0)
        {
            throw new Win32Exception(returnCode);
        }
    }
    #endregion

    /// <summary>
    /// 引数にて指定されたエラーコード以外であれば、引数 returnCode を内部の Win32 エラーコードとする
    /// Win32Exception(Int32) オブジェクトをスローする。
    /// </summary>
    /// <param name="allowedErrorCodes">許可するエラーコード</param>
    /// <param name="returnCode"> 0 は正常終了を意味する。 </param>
    /// <exception cref="Win32Exception">エラーの詳細は、
    /// Win32Exception.NativeErrorCode プロパティで得ることができる。</exception>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static int /*throw*/ ThrowWin32ExceptionIfNotAllowed(
        this int returnCode,
        ReadOnlySpan<int> allowedErrorCodes)
    {
        // Returns the code so that the caller can tell success (0) from an allowed error.
        if (returnCode == 0 || allowedErrorCodes.Contains(returnCode))
        {
            return returnCode;
        }
        throw new Win32Exception(returnCode);
    }
}
