/*
 * Hosts a named web service. HttpActionContainer holds the registered methods, and HttpService
 * runs each request through its dependency container. Invoke binds the service and a request
 * context as scoped values and swaps in a logger. It then selects the method, checks its role,
 * runs it through SynchronizationActuator, and lets every HttpEvent observe or replace the result.
 * Scoped values and the request cache are cleared in a finally block after each request. Start
 * runs the events' startup hooks once per instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.K3.BD.NewCode.Core.Cache;
using Kingdee.K3.BD.NewCode.Core.DependencyInjection;
using Kingdee.K3.BD.NewCode.Core.Diagnostics;
using Kingdee.K3.BD.NewCode.Core.Web.Actuators;
using Kingdee.K3.BD.NewCode.Core.Web.Internal;

namespace Kingdee.K3.BD.NewCode.Core.Web
{
    /// <summary>
    /// 已注册的方法
    /// </summary>
    public class HttpActionContainer
    {
        /// <summary>
        /// Guarded by locking on itself. Names are kept unique ignoring case.
        /// </summary>
        private readonly List<HttpMethod> _items = new List<HttpMethod>();

        /// <summary>
        /// 按类型的 [HttpAction] 与 [HttpAccess] 注册方法。
        /// </summary>
        public HttpMethod Register(Component component)
        {
            var type = component.Prototype;
            // A type without its own HttpAction attribute cannot be registered and throws
            // InvalidOperationException.
            var action = type.GetCustomAttributes(typeof(HttpActionAttribute), false).Cast<HttpActionAttribute>().FirstOrDefault()
                ?? throw new InvalidOperationException("HttpAction is not declared: " + type.FullName);
            var access = type.GetCustomAttributes(typeof(HttpAccessAttribute), false).Cast<HttpAccessAttribute>().FirstOrDefault();
            var method = new HttpMethod
            {
                Name = action.Name,
                Descriptor = action.Desc,
                Prototype = type,
                Role = access != null ? access.Role : HttpRoles.DEFAULT,
            };
            lock (_items)
            {
                // Re-registering replaces any entry whose name differs only in case. Example:
                // "Foo" and then "FOO" leaves only the "FOO" method, now at the end of the list.
                _items.RemoveAll(p => string.Equals(p.Name, method.Name, StringComparison.OrdinalIgnoreCase));
                _items.Add(method);
            }
            return method;
        }

        public HttpMethod Find(string name)
        {
            // A null name matches only a method whose Name is null.
            lock (_items) return _items.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// Web 服务：注册方法，按请求选出方法、校验权限并执行。
    /// </summary>
    public class HttpService
    {
        private static readonly Log log = new Log("HttpService");

        /// <summary>
        /// _started is read and written only under this lock, so concurrent Start calls run the
        /// OnStart hooks once.
        /// </summary>
        private readonly object _lock = new object();
        private bool _started;

        public string Name { get; private set; }

        public HttpActionContainer Actions { get; } = new HttpActionContainer();

        public DependencyContainer Dependencies { get; } = new DependencyContainer();

        public HttpEnvironments Environments { get; } = new HttpEnvironments();

        public List<HttpEvent> Events { get; } = new List<HttpEvent>();

        public HttpService(string name)
        {
            Name = name;
            // The scoped entries are slots filled per request by Dependencies.Scoped<T>(value).
            // The transient entries name the default method selector, request-context provider and
            // logger.
            Dependencies.Add(DependencyDescriptor.Scoped<HttpService>());
            Dependencies.Add(DependencyDescriptor.Scoped<HttpMethod>());
            Dependencies.Add(DependencyDescriptor.Scoped<IRequestContext>());
            Dependencies.Add(DependencyDescriptor.Scoped<ReturnResult>());
            Dependencies.Add(DependencyDescriptor.Transient<IMethodSelector, DefaultMethodSelector>());
            Dependencies.Add(DependencyDescriptor.Transient<IRequestContextProvider, DefaultRequestContextProvider>());
            Dependencies.Add(DependencyDescriptor.Transient<ILogger, Logger>());
        }

        /// <summary>
        /// 启动服务：各事件的 OnStart 只执行一次。
        /// </summary>
        public void Start()
        {
            lock (_lock)
            {
                if (_started) return;
                // Binds the service so parts that need HttpService, such as DefaultMethodSelector,
                // can be resolved during OnStart.
                Dependencies.Scoped<HttpService>(this);
                foreach (var evt in Events) evt.OnStart(this);
                // Set only after every hook returns. If one throws, _started stays false and the
                // next Start reruns all the hooks.
                _started = true;
            }
        }

        /// <summary>
        /// 处理一个请求；请求范围的值与线程缓存在请求结束时清除。
        /// </summary>
        /// <param name="context">宿主的请求上下文</param>
        /// <param name="action">方法名</param>
        /// <param name="param">请求的 JSON</param>
        public ReturnResult Invoke(object context, string action, string param)
        {
            ILogger outer = null;
            try
            {
                // Rebound on every request because ClearScoped at the end of the previous request
                // also removes the binding made in Start.
                Dependencies.Scoped<HttpService>(this);
                var req = Dependencies.GetRequiredService<IRequestContextProvider>().Create(this, context, action, param);
                Dependencies.Scoped<IRequestContext>(req);
                // Keeps whatever Log.Use returns, so the finally block can hand it back to Log.Use
                // when the request ends.
                outer = Log.Use(Dependencies.GetService<ILogger>());
                return Invoke(req, action);
            }
            finally
            {
                // Cleanup runs even if the provider throws; outer is then still null.
                Log.Use(outer);
                Dependencies.ClearScoped();
                CacheContainer.ClearRequest();
            }
        }

        /// <summary>
        /// Exceptions from the selector, the BeforeInvokeScoped hooks or Execute are logged and
        /// turned into a failure result. AfterInvokeScoped still runs afterwards, with method
        /// possibly null. Exceptions thrown by AfterInvokeScoped propagate to the caller.
        /// </summary>
        private ReturnResult Invoke(IRequestContext req, string action)
        {
            HttpMethod method = null;
            ReturnResult result;
            try
            {
                method = Dependencies.GetRequiredService<IMethodSelector>().Select(action);
                Dependencies.Scoped<HttpMethod>(method);
                Events.ForEach(p => p.BeforeInvokeScoped(this, method, req));
                result = Execute(req, action, method);
            }
            catch (Exception ex)
            {
                log.e(ex);
                result = SynchronizationActuator.ToResult(ex);
            }
            Events.ForEach(p => p.AfterInvokeScoped(this, method, req, result));
            return result;
        }

        private ReturnResult Execute(IRequestContext req, string action, HttpMethod method)
        {
            if (method == null)
            {
                return ReturnResult.Fail(ReturnResult.NOTFOUND, "未找到方法【" + action + "】");
            }
            if (!Allow(method.Role, req.User))
            {
                // No user gives 401, and a user lacking the role gives 403. Example: an ADMIN
                // method called by a user with Role DEFAULT returns 403.
                return ReturnResult.Fail(req.User == null ? ReturnResult.UNAUTHORIZED : ReturnResult.FORBIDDEN, "无权访问方法【" + action + "】");
            }
            Events.ForEach(p => p.BeforeInvokeActuator(this, method, req));
            // The actuator converts exceptions raised by the method into failure results, so those
            // failures reach the AfterInvokeActuator hooks below instead of the catch in Invoke.
            var result = Dependencies.GetRequiredService<SynchronizationActuator>().Execute(method);
            // Rebinding after each event keeps the scoped ReturnResult slot equal to the latest
            // result.
            Dependencies.Scoped<ReturnResult>(result);
            foreach (var evt in Events)
            {
                result = evt.AfterInvokeActuator(this, method, req, result);
                Dependencies.Scoped<ReturnResult>(result);
            }
            return result;
        }

        private static bool Allow(HttpRoles role, IRequestUser user)
        {
            switch (role)
            {
                // Example: a PUBLIC method passes even with no user; a DEFAULT, LOGIN or APP
                // method passes for any user; an ADMIN method passes only for a user whose Role is
                // ADMIN.
                case HttpRoles.PUBLIC: return true;
                case HttpRoles.ADMIN:
                case HttpRoles.Debug: return user != null && user.Role == HttpRoles.ADMIN;
                default: return user != null;
            }
        }
    }
}
