/*
 * Runs a registered method for HttpService. It resolves an instance of the method's Prototype from
 * the service container, finds its public instance Invoke, and builds every argument from the
 * request JSON. It then calls Invoke inside an ITransactionScope when the container supplies one.
 * A returned ReturnResult passes through unchanged, any other value is wrapped as success, and any
 * exception becomes a failure result instead of propagating.
 */
using System;
using System.Linq;
using System.Reflection;
using Kingdee.K3.BD.NewCode.Core.Internal;
using Kingdee.K3.BD.NewCode.Core.Web.Exceptions;

namespace Kingdee.K3.BD.NewCode.Core.Web.Actuators
{
    /// <summary>
    /// 同步执行方法：通过依赖容器创建 Prototype，在事务范围内调用其 Invoke。
    /// </summary>
    public class SynchronizationActuator
    {
        private readonly HttpService Service;

        public SynchronizationActuator(HttpService service)
        {
            Service = service ?? throw new ArgumentNullException(nameof(service));
        }

        public ReturnResult Execute(HttpMethod method)
        {
            try
            {
                var instance = Service.Dependencies.GetRequiredService(method.Prototype);
                var invoke = method.Prototype.GetMethod("Invoke", BindingFlags.Public | BindingFlags.Instance)
                    ?? throw new MissingMethodException(method.Prototype.FullName, "Invoke");
                // Every parameter is deserialized from the same whole request JSON. Example:
                // Invoke(Foo a, Bar b) reads both a and b from one JSON text.
                var args = invoke.GetParameters().Select(p => Argument(p.ParameterType)).ToArray();
                object value;
                // When no scope is registered, the using block disposes nothing and Complete is
                // skipped. When Invoke throws, the scope is disposed without Complete.
                using (var scope = Service.Dependencies.GetService<ITransactionScope>())
                {
                    value = invoke.Invoke(instance, args);
                    scope?.Complete();
                }
                // Any non-ReturnResult value, null included, is wrapped by Return as a success
                // with that data.
                return value as ReturnResult ?? ReturnResult.Return(value);
            }
            catch (Exception ex)
            {
                return ToResult(ex);
            }
        }

        private object Argument(Type type)
        {
            var json = Service.Dependencies.GetService<IRequestContext>()?.Params;
            // Blank or absent params give null for every parameter.
            if (string.IsNullOrWhiteSpace(json)) return null;
            return Newtonsoft.Json.JsonConvert.DeserializeObject(json, type);
        }

        /// <summary>
        /// 异常转换为失败结果。
        /// </summary>
        public static ReturnResult ToResult(Exception ex)
        {
            while (ex is TargetInvocationException && ex.InnerException != null) ex = ex.InnerException;
            // Once reflection's TargetInvocationException wrappers are stripped, interaction
            // exceptions map to code 300 with their value, status exceptions keep their own code,
            // and every other exception becomes 500 with its message.
            if (ex is HttpInteractionException) return ReturnResult.Interaction(ex as HttpInteractionException);
            if (ex is HttpStatusException) return ReturnResult.Fail((ex as HttpStatusException).Code, ex.Message);
            return ReturnResult.Fail(ex.Message);
        }
    }
}
