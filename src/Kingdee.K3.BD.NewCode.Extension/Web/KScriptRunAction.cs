/*
 * Default action for PYTHON methods built by KDMethodCreator. It runs the method's script through
 * TxtactScript with a PythonContext. Before running, it exposes the platform context, an
 * application binder, the HTTP context, the request parameters and the previous result as script
 * variables. After the script finishes, it reads the result the script left on the binder and
 * turns it into a ReturnResult according to the method's event.
 */
using Kingdee.BOS;
using Kingdee.K3.BD.NewCode.Core;
using Kingdee.K3.BD.NewCode.Core.Internal;
using Kingdee.K3.BD.NewCode.Core.Txtact;
using Kingdee.K3.BD.NewCode.Core.Web;
using Kingdee.K3.BD.NewCode.Extension.Web.Binding;
using Newtonsoft.Json.Linq;
using System;
using System.Reflection;

namespace Kingdee.K3.BD.NewCode.Extension.Web
{
    public class KScriptRunAction
    {
        private readonly HttpService Service;
        private readonly HttpScriptMethod Method;
        private readonly IRequestContext Request;
        /// <summary>
        /// Result of the preceding method, possibly null; exposed as "rep" and returned for
        /// AFTER_INVOKE when the script sets nothing.
        /// </summary>
        private readonly ReturnResult Result;

        public KScriptRunAction(HttpService service, HttpMethod method, IRequestContext request, ReturnResult result)
        {
            Service = service ?? throw new ArgumentNullException(nameof(service));
            // Any HttpMethod that is not an HttpScriptMethod also fails here with
            // ArgumentNullException.
            Method = method as HttpScriptMethod ?? throw new ArgumentNullException(nameof(method));
            Request = request ?? throw new ArgumentNullException(nameof(request));
            Result = result;
        }

        public ReturnResult Invoke()
        {
            // An empty script succeeds without creating a script engine.
            if (string.IsNullOrWhiteSpace(Method.Script))
                return ReturnResult.Successful();
            TxtactScript script = new TxtactScript(new PythonContext
            {
                Section = "KdMethod",
                Name = Method.Name,
                Content = Method.Script,
                Timestamp = Method.Timestamp
            });
            // Variables must be in the scope before Execute so the script can read them.
            Scoped(script);
            try
            {
                script.Execute();
            }
            catch (Exception ex)
            {
                // Reflection wraps script errors in TargetInvocationException, so the inner
                // exception is unwrapped; a KDException is rethrown as a plain Exception carrying
                // only its message.
                if (ex is TargetInvocationException tie)
                    ex = tie.InnerException;
                if (ex is KDException)
                    throw new Exception(ex.Message);
                throw ex;
            }
            return ReturnScoped(script);
        }

        /// <summary>
        /// "req" is always defined, as an empty resolver when there are no params, while "http" and
        /// "rep" exist only when their sources do, so scripts must check them.
        /// </summary>
        private void Scoped(TxtactScript script)
        {
            //平台接口
            script.Scope.SetVariable("context", (Request.Context as Kingdee.BOS.ServiceFacade.KDServiceFx.KDServiceContext).Session.AppContext);
            //应用接口
            script.Scope.SetVariable("app", new HttpApplicationBinder(Service));
            //请求上下文
            if (System.Web.HttpContext.Current != null)
                script.Scope.SetVariable("http", new HttpContextBinder(System.Web.HttpContext.Current));
            //传入参数
            if (!string.IsNullOrWhiteSpace(Request.Params))
            {
                var jtoken = JToken.Parse(Request.Params);
                script.Scope.SetVariable("req", new JsonResolver(jtoken));
            }
            else
            {
                var jtoken = new JsonResolver();
                script.Scope.SetVariable("req", jtoken);
            }
            //上一个方法结果
            if (Result != null)
            {
                // Round-tripping through JSON lets the script read the previous result through the
                // same JsonResolver as "req".
                var jstr = JsonConvert.Serialize(Result);
                var jtoen = JToken.Parse(jstr);
                script.Scope.SetVariable("rep", new JsonResolver(jtoen));
            }
        }

        private ReturnResult ReturnScoped(TxtactScript script)
        {
            // Reads back the binder set in Scoped; its Result is whatever the script assigned.
            ReturnResult result = script.Scope.GetVariable<HttpApplicationBinder>("app").Result;
            // Events are compared as exact upper-case strings: INVOKE falls back to success,
            // AFTER_INVOKE to the previous result (possibly null), and any other event always
            // returns success.
            if (Method.Event == "INVOKE")
            {
                if (result != null)
                    return result;
                return ReturnResult.Successful();
            }
            else if (Method.Event == "AFTER_INVOKE")
            {
                if (result != null)
                    return result;
                return Result;
            }
            else
                return ReturnResult.Successful();
        }
    }
}
