/*
 * Defines the result shape every request returns, serialized by Newtonsoft.Json under lowercase
 * names. The factory methods pair Result with a Code: the success factories set 200, and the
 * failure factories set the caller's code, or 500 when none is given. Loc returns its text
 * unchanged.
 */
using Kingdee.K3.BD.NewCode.Core.Web.Exceptions;
using Newtonsoft.Json;

namespace Kingdee.K3.BD.NewCode.Core.Web
{
    public interface IStandardResult
    {
        bool Result { get; }

        string Message { get; }
    }

    /// <summary>
    /// 返回结果：客户端读到的 JSON 为 result、code、message、data。
    /// </summary>
    public class ReturnResult : IStandardResult
    {
        /// <summary>
        /// The codes follow HTTP status numbers; INTERACTION marks a result that asks the client to
        /// respond.
        /// </summary>
        public const int SUCCESS = 200, INTERACTION = 300, UNAUTHORIZED = 401, FORBIDDEN = 403, NOTFOUND = 404, ERROR = 500;

        [JsonProperty("result")]
        public bool Result { get; set; }

        [JsonProperty("code")]
        public int Code { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }

        [JsonProperty("data")]
        public object Data { get; set; }

        public static ReturnResult Return(object data)
        {
            return new ReturnResult { Result = true, Code = SUCCESS, Data = data };
        }

        public static ReturnResult Successful()
        {
            return new ReturnResult { Result = true, Code = SUCCESS };
        }

        public static ReturnResult Successful(string message)
        {
            return new ReturnResult { Result = true, Code = SUCCESS, Message = message };
        }

        public static ReturnResult Fail(string message)
        {
            // A failure given only a message gets code 500.
            return Fail(ERROR, message);
        }

        public static ReturnResult Fail(int code, string message)
        {
            return new ReturnResult { Result = false, Code = code, Message = message };
        }

        public static ReturnResult Interaction(HttpInteractionException ex)
        {
            // Result is false, yet the code is 300 rather than an error, and Data carries the
            // exception's Value.
            return new ReturnResult { Result = false, Code = INTERACTION, Message = ex.Message, Data = ex.Value };
        }
    }
}

namespace Kingdee.K3.BD.NewCode.Core.Web
{
    public static class HttpTextExtensions
    {
        /// <summary>
        /// 本地化文本（当前只有中文）。
        /// </summary>
        public static string Loc(this string text)
        {
            // Returns the input unchanged; null stays null.
            return text;
        }
    }
}
