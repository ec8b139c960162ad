/*
 * Declarations shared by the web layer. They include the role enum, the class attributes that
 * HttpActionContainer.Register reads to build an HttpMethod, the HttpMethod descriptor, and the
 * request interfaces that HttpService resolves from its container. HttpEvent hooks are called by
 * HttpService in this order: BeforeInvokeScoped, BeforeInvokeActuator, AfterInvokeActuator, then
 * AfterInvokeScoped. AfterInvokeActuator may replace the result. HttpEnvironments holds named
 * on-only flags.
 */
using System;
using System.Collections.Generic;

namespace Kingdee.K3.BD.NewCode.Core.Web
{
    /// <summary>
    /// 访问角色：PUBLIC 任何人；LOGIN、APP、DEFAULT 需要请求用户；ADMIN、Debug 需要管理员。
    /// </summary>
    public enum HttpRoles
    {
        PUBLIC,
        LOGIN,
        APP,
        DEFAULT,
        /// <summary>
        /// ADMIN and Debug methods admit only users whose own Role is ADMIN. A user whose Role is
        /// Debug passes like any logged-in user, but not into ADMIN or Debug methods.
        /// </summary>
        ADMIN,
        Debug,
    }

    public enum HttpCacheIsolations
    {
        None,
        Locale,
        User,
    }

    /// <summary>
    /// Inherited = false, and Register also reads attributes without inheritance, so a subclass
    /// must declare its own HttpAction to be registered.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public class HttpActionAttribute : Attribute
    {
        public string Name { get; private set; }

        public string Desc { get; private set; }

        /// <summary>
        /// Name is the lookup key, matched ignoring case. Registering another type under the same
        /// name replaces the earlier one.
        /// </summary>
        public HttpActionAttribute(string name, string desc = null)
        {
            Name = name;
            Desc = desc;
        }
    }

    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public class HttpAccessAttribute : Attribute
    {
        public HttpRoles Role { get; private set; }

        /// <summary>
        /// A type without this attribute gets HttpRoles.DEFAULT at registration.
        /// </summary>
        public HttpAccessAttribute(HttpRoles role)
        {
            Role = role;
        }
    }

    /// <summary>
    /// 结果缓存声明（仅声明）。
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public class HttpCacheAttribute : Attribute
    {
        public HttpCacheIsolations Isolation { get; private set; }

        public HttpCacheAttribute(HttpCacheIsolations isolation)
        {
            Isolation = isolation;
        }
    }

    public class HttpMethod
    {
        public string Name { get; set; }

        public string Version { get; set; }

        /// <summary>
        /// 执行类型，其 Invoke 方法处理请求。
        /// </summary>
        public Type Prototype { get; set; }

        /// <summary>
        /// 事件：INVOKE、BEFORE_INVOKE、AFTER_INVOKE。
        /// </summary>
        public string Event { get; set; } = "INVOKE";

        public string Descriptor { get; set; }

        /// <summary>
        /// DEFAULT requires a request user in HttpService.Allow.
        /// </summary>
        public HttpRoles Role { get; set; } = HttpRoles.DEFAULT;

        public long Timestamp { get; set; }
    }

    public class HttpScriptMethod : HttpMethod
    {
        public string Script { get; set; }
    }

    public interface IRequestUser
    {
        long ID { get; }

        string Name { get; }

        HttpRoles Role { get; }
    }

    public interface IRequestContext
    {
        /// <summary>
        /// 宿主的请求上下文。
        /// </summary>
        object Context { get; }

        /// <summary>
        /// 请求的 JSON。
        /// </summary>
        string Params { get; }

        /// <summary>
        /// Settable so a provider can attach the user after creating the context.
        /// </summary>
        IRequestUser User { get; set; }
    }

    public interface ITransactionScope : IDisposable
    {
        /// <summary>
        /// SynchronizationActuator calls Complete only after Invoke returns normally, before the
        /// scope is disposed.
        /// </summary>
        void Complete();
    }

    public interface IMethodSelector
    {
        /// <summary>
        /// A null result makes HttpService answer 404.
        /// </summary>
        HttpMethod Select(string action);
    }

    public interface IRequestContextProvider
    {
        IRequestContext Create(HttpService service, object context, string action, string param);
    }

    /// <summary>
    /// 服务事件
    /// </summary>
    public abstract class HttpEvent
    {
        public virtual void OnStart(HttpService service) { }

        public virtual void BeforeInvokeScoped(HttpService service, HttpMethod action, IRequestContext req) { }

        public virtual void AfterInvokeScoped(HttpService service, HttpMethod action, IRequestContext req, ReturnResult result) { }

        public virtual void BeforeInvokeActuator(HttpService service, HttpMethod action, IRequestContext req) { }

        /// <summary>
        /// The return value replaces the result. Events are chained in list order, each receiving
        /// the previous event's output.
        /// </summary>
        public virtual ReturnResult AfterInvokeActuator(HttpService service, HttpMethod action, IRequestContext req, ReturnResult result)
        {
            return result;
        }
    }

    /// <summary>
    /// 服务环境开关
    /// </summary>
    public class HttpEnvironments
    {
        /// <summary>
        /// Flags can only be added, so each Use call is idempotent and never undone.
        /// </summary>
        private readonly HashSet<string> _flags = new HashSet<string>();

        public void UseKingdeeExtension() => _flags.Add("KingdeeExtension");

        public bool IsUseKingdeeExtension() => _flags.Contains("KingdeeExtension");

        public void UseKingdeeLicense() => _flags.Add("KingdeeLicense");

        public bool IsUseKingdeeLicense() => _flags.Contains("KingdeeLicense");
    }
}
