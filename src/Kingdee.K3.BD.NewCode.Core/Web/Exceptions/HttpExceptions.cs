/*
 * Two exceptions that SynchronizationActuator.ToResult turns into distinct results:
 * HttpStatusException keeps its Code, and HttpInteractionException becomes code 300 with Value
 * carried as the data.
 */
using System;

namespace Kingdee.K3.BD.NewCode.Core.Web.Exceptions
{
    /// <summary>
    /// 带状态码的异常，结果保留其状态码。
    /// </summary>
    public class HttpStatusException : Exception
    {
        public int Code { get; private set; }

        public HttpStatusException(int code, string message) : base(message)
        {
            Code = code;
        }
    }

    /// <summary>
    /// 需要与客户端交互的异常。
    /// </summary>
    public class HttpInteractionException : Exception
    {
        public object Value { get; private set; }

        public HttpInteractionException(string message, object value = null) : base(message)
        {
            Value = value;
        }
    }
}
