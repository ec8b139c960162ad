/*
 * Default action for KSQL methods built by KDMethodCreator. It compiles the method's script in a
 * KSqlContext bound to the platform Context, with the request JSON and the previous result as
 * variables. It then executes the script and wraps the raw value in a ReturnResult chosen by the
 * method's event. Errors are unwrapped the same way as in KScriptRunAction.
 */
using Kingdee.BOS;
using Kingdee.K3.BD.NewCode.Core.Txtact;
using Kingdee.K3.BD.NewCode.Core.Web;
using Kingdee.K3.BD.NewCode.Extension.Txtact;
using Newtonsoft.Json.Linq;
using System;
using System.Reflection;

namespace Kingdee.K3.BD.NewCode.Extension.Web
{
    public class KSqlRunAction
    {
        private readonly Context Context;
        private readonly HttpScriptMethod Method;
        private readonly IRequestContext Request;
        private readonly ReturnResult Result;

        /// <summary>
        /// Context, method and request are required; result is the preceding method's result and
        /// may be null.
        /// </summary>
        public KSqlRunAction(Context context, HttpMethod method, IRequestContext request, ReturnResult result)
        {
            Context = context ?? throw new ArgumentNullException(nameof(context));
            Method = method as HttpScriptMethod ?? throw new ArgumentNullException(nameof(method));
            Request = request ?? throw new ArgumentNullException(nameof(request));
            Result = result;
        }

        public ReturnResult Invoke()
        {
            if (string.IsNullOrWhiteSpace(Method.Script))
                return ReturnResult.Successful();
            try
            {
                // Compiling inside the try means compile errors get the same unwrapping as runtime
                // errors.
                var raw = Compiled().Execute();
                return Returned(raw);
            }
            catch (Exception ex)
            {
                // Unwraps reflection's TargetInvocationException, and reduces a KDException to a
                // plain Exception with its message.
                if (ex is TargetInvocationException tie)
                    ex = tie.InnerException;
                if (ex is KDException)
                    throw new Exception(ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// Unlike the Python action, "req" is a raw JToken and is left undefined when params are
        /// blank, and "rep" is the ReturnResult object itself.
        /// </summary>
        private TxtactCompiled Compiled()
        {
            var script = new TxtactScript(new KSqlContext(Context) { Content = Method.Script });
            if (!string.IsNullOrWhiteSpace(Request.Params))
            {
                var jtoken = JToken.Parse(Request.Params);
                script.Scope.SetVariable("req", jtoken);
            }
            //上一个方法结果
            if (Result != null)
                script.Scope.SetVariable("rep", Result);
            return script.Compile();
        }

        /// <summary>
        /// A non-null raw value is wrapped with ReturnResult.Return; null gives success for INVOKE
        /// and the previous result for AFTER_INVOKE. For any other event the value is ignored and
        /// success is returned.
        /// </summary>
        private ReturnResult Returned(object result)
        {
            if (Method.Event == "INVOKE")
            {
                if (result != null)
                    return ReturnResult.Return(result);
                return ReturnResult.Successful();
            }
            else if (Method.Event == "AFTER_INVOKE")
            {
                if (result != null)
                    return ReturnResult.Return(result);
                return Result;
            }
            else
                return ReturnResult.Successful();
        }
    }
}
