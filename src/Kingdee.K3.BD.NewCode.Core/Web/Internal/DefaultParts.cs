/*
 * Default request parts registered by HttpService. The provider wraps the host context and JSON in
 * a DefaultRequestContext and leaves User null unless a subclass's ParserUser sets it. The
 * selector looks the action up in the service's registered methods. With these defaults alone,
 * only PUBLIC methods pass the role check.
 */
namespace Kingdee.K3.BD.NewCode.Core.Web.Internal
{
    public class DefaultRequestContext : IRequestContext
    {
        public object Context { get; set; }

        public string Params { get; set; }

        public IRequestUser User { get; set; }
    }

    /// <summary>
    /// 请求上下文：宿主上下文、请求 JSON 与用户。
    /// </summary>
    public class DefaultRequestContextProvider : IRequestContextProvider
    {
        public virtual IRequestContext Create(HttpService service, object context, string action, string param)
        {
            var request = new DefaultRequestContext { Context = context, Params = param };
            // Runs before the context is returned, so a subclass's ParserUser sets the user before
            // HttpService checks roles.
            ParserUser(service, request);
            return request;
        }

        /// <summary>
        /// 解析请求用户，默认没有用户。
        /// </summary>
        protected virtual void ParserUser(HttpService service, IRequestContext request)
        {
        }
    }

    /// <summary>
    /// 按名称（忽略大小写）在已注册的方法中查找。
    /// </summary>
    public class DefaultMethodSelector : IMethodSelector
    {
        protected HttpService Service { get; private set; }

        public DefaultMethodSelector(HttpService service)
        {
            Service = service;
        }

        public HttpMethod Select(string action)
        {
            return FindMethod(action);
        }

        /// <summary>
        /// Subclasses can override this to change how an action name is resolved.
        /// </summary>
        protected virtual HttpMethod FindMethod(string action)
        {
            return Service.Actions.Find(action);
        }
    }
}
