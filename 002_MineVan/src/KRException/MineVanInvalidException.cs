/*
 * Exception types that carry a numeric error code: KRUnknownException stores the code in HResult,
 * and MineVanInvalidException passes its code, message and inner exception straight through to it.
 */
using System;

namespace KRException
{
    /// <summary>
    /// 启动器错误
    /// </summary>
    public class MineVanInvalidException : KRUnknownException
    {
        public MineVanInvalidException(int code, string message, Exception inner = null) : base(code, message, inner)
        {
        }
    }

    /// <summary>
    /// 未知错误异常，错误码保存在 HResult 中
    /// </summary>
    public class KRUnknownException : Exception
    {
        public KRUnknownException(int code, string message, Exception inner = null) : base(message, inner)
        {
            HResult = code;
        }
    }
}
