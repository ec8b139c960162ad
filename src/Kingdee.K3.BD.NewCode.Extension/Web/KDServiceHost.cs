/*
 * Dispatches each host call to an HttpService chosen by service name, building one per name on
 * first use and keeping it for the life of the process. That first build runs under a lock and
 * registers the Kingdee add-in, a scoped Context, the Kingdee method selector, request context,
 * transaction scope and logger, and the extension and license environments, then calls Start.
 * Every call then gives the session's AppContext to the scoped Context and passes the action and
 * request JSON to the service.
 */
using System.Collections.Generic;
using Kingdee.BOS;
using Kingdee.BOS.ServiceFacade.KDServiceFx;
using Kingdee.K3.BD.NewCode.Core.DependencyInjection;
using Kingdee.K3.BD.NewCode.Core.Diagnostics;
using Kingdee.K3.BD.NewCode.Core.Web;

namespace Kingdee.K3.BD.NewCode.Extension.Web
{
    /// <summary>
    /// 服务入口：宿主以其 KDServiceContext、服务名、方法名与请求 JSON 调用，每个服务名一个 HttpService。
    /// </summary>
    public static class KDServiceHost
    {
        private static readonly Dictionary<string, HttpService> _services = new Dictionary<string, HttpService>();

        public static ReturnResult Invoke(KDServiceContext context, string name, string action, string json)
        {
            HttpService service;
            lock (_services)
            {
                if (!_services.TryGetValue(name, out service))
                {
                    // Create returns before the dictionary is written, so other callers only ever
                    // see a started service.
                    service = _services[name] = Create(name);
                }
            }
            service.Dependencies.Scoped<Context>(context.Session.AppContext);
            return service.Invoke(context, action, json);
        }

        private static HttpService Create(string name)
        {
            var service = new HttpService(name);
            service.Events.Add(new KDAddIn());
            service.Dependencies.Add(DependencyDescriptor.Scoped<Context>());
            service.Dependencies.Add(DependencyDescriptor.Transient<IMethodSelector, KDMethodSelector>());
            service.Dependencies.Add(DependencyDescriptor.Transient<IRequestContextProvider, KDRequestContextProvider>());
            service.Dependencies.Add(DependencyDescriptor.Transient<ITransactionScope, KDTransactionScope>());
            service.Dependencies.Add(DependencyDescriptor.Transient<ILogger, KDLogger>());
            service.Environments.UseKingdeeExtension();
            service.Environments.UseKingdeeLicense();
            service.Start();
            return service;
        }
    }
}
