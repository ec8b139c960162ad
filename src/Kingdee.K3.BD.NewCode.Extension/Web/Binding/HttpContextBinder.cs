/*
 * Exposes the current HttpRequest to script code through lowercase members. params, query, form
 * and headers each wrap a request collection in a NameValueBinder. Each binder is created on first
 * access and reused for the life of this object. NameValueBinder gives read-only access by name or
 * index, plus a count.
 */
using System.Collections.Specialized;
using System.Web;

namespace Kingdee.K3.BD.NewCode.Extension.Web.Binding
{
    public class HttpContextBinder
    {
        /// <summary>
        /// Every property reads its collection from this context's Request. A binder built with
        /// null throws on first access.
        /// </summary>
        protected HttpContext Current { get; private set; }

        public HttpContextBinder(HttpContext current)
        {
            Current = current;
        }

        /// <summary>
        /// Lazily created cache behind params. It stays null until the getter is first read.
        /// </summary>
        NameValueBinder _params;
        /// <summary>
        /// 包含是Cookie
        /// </summary>
        public virtual NameValueBinder @params
        {
            get
            {
                if (_params == null)
                {
                    var req = Current.Request;
                    // HttpRequest.Params merges the query string, form, cookies and server
                    // variables into one collection.
                    _params = new NameValueBinder(req.Params);
                }
                return _params;
            }
        }

        NameValueBinder _query;
        /// <summary>
        /// 包含在URL中的QueryString集合。
        /// </summary>
        public virtual NameValueBinder query
        {
            get
            {
                if (_query == null)
                {
                    var req = Current.Request;
                    // Wrapping is done once; later reads return the same binder over the same
                    // collection.
                    _query = new NameValueBinder(req.QueryString);
                }
                return _query;
            }
        }

        NameValueBinder _form;
        /// <summary>
        /// 包含从HTTP实体窗体页发布中检索的窗体变量的集合。
        /// </summary>
        public virtual NameValueBinder form
        {
            get
            {
                if (_form == null)
                {
                    var req = Current.Request;
                    _form = new NameValueBinder(req.Form);
                }
                return _form;
            }
        }

        NameValueBinder _headers;
        /// <summary>
        /// 从HTTP请求中检索请求头。
        /// </summary>
        public virtual NameValueBinder headers
        {
            get
            {
                if (_headers == null)
                {
                    var req = Current.Request;
                    // Header names are looked up through the NameValueCollection indexer, which
                    // ignores case.
                    _headers = new NameValueBinder(req.Headers);
                }
                return _headers;
            }
        }
    }

    /// <summary>
    /// Read-only view over a NameValueCollection with lowercase members that script code can call.
    /// </summary>
    public class NameValueBinder
    {
        protected NameValueCollection Current { get; private set; }

        public string this[string name] => get(name);

        public string this[int index] => get(index);

        public int count => Current.Count;

        public NameValueBinder(NameValueCollection current)
        {
            Current = current;
        }

        public string get(string name)
        {
            // A missing name returns null. A name with several values returns them joined by
            // commas.
            return Current[name];
        }

        public string get(int index)
        {
            // An index outside 0 to count minus 1 throws ArgumentOutOfRangeException.
            return Current[index];
        }
    }
}
