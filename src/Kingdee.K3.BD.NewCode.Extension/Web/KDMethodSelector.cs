/*
 * Resolves an action name to an HttpMethod. When the Kingdee extension is enabled and a Context
 * can be resolved, it tries the name directly, then an alias from the database table. Otherwise,
 * or when neither is found, it falls back to the default selector. For example, with an enabled
 * row FNAME "getOrders", FALIAS "orders", a request for "ORDERS" matches no method directly. The
 * alias lookup returns "getOrders", which is then looked up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS;
using Kingdee.K3.BD.NewCode.Core.DependencyInjection;
using Kingdee.K3.BD.NewCode.Core.Utils;
using Kingdee.K3.BD.NewCode.Core.Web;
using Kingdee.K3.BD.NewCode.Core.Web.Internal;

namespace Kingdee.K3.BD.NewCode.Extension.Web
{
    public class KDMethodSelector : DefaultMethodSelector
    {
        public KDMethodSelector(HttpService service)
            : base(service)
        {
        }

        protected override HttpMethod FindMethod(string action)
        {
            if (Service.Environments.IsUseKingdeeExtension())
            {
                // GetService returns null when no Context is registered, and that case goes
                // straight to the default lookup.
                var context = Service.Dependencies.GetService<Context>();
                if (context != null)
                {
                    var method = GetMethod(context, action);
                    if (method != null) return method;

                    var alias = GetAlias(context, action);

                    if (!string.IsNullOrWhiteSpace(alias))
                    {
                        method = GetMethod(context, alias);
                        if (method != null) return method;
                    }
                }
            }
            return base.FindMethod(action);
        }

        private HttpMethod GetMethod(Context context, string action)
        {
            // Methods built from the Context for kind "INVOKE" come first. Only the first match is
            // used.
            var methods = KDMethodCreator.GetMethod(context, "INVOKE", action);

            if (methods != null && methods.Count > 0) return methods[0];

            // When nothing is built from the Context, the default selector is tried here too. So a
            // name it knows is found before any alias lookup.
            var method = base.FindMethod(action);

            if (method != null) return method;

            return null;
        }

        private string GetAlias(Context context, string alias)
        {
            // The alias map is cached under a fixed key in the scoped cache, so the table is
            // queried only when the entry is absent. The map is stored even when it is empty.
            var cache = KCache.Scoped();

            var lists = cache.Get<Dictionary<string, string>>("KDMethodSelector/Alias");

            if (lists == null)
            {
                lists = new Dictionary<string, string>();

                var script = "SELECT * FROM T_FENNORO_NCGD_WEBAPIALIAS";

                var dyn = KSql.ExecuteDynamicObject(context, script);

                if (dyn != null && dyn.Count > 0)
                {
                    foreach (var item in dyn)
                    {
                        if (KUtil.Get<string>(item, "FENABLE") == "1")
                        {
                            // Only rows whose FENABLE reads "1" are kept. The map goes from FNAME
                            // to FALIAS, and a later row with the same FNAME overwrites an earlier
                            // one.
                            lists[Util.NoneStr(KUtil.Get<string>(item, "FNAME"))] = Util.NoneStr(KUtil.Get<string>(item, "FALIAS"));
                        }
                    }
                }

                cache.Set("KDMethodSelector/Alias", lists);
            }

            // The incoming action is compared with the alias values, ignoring case, and the
            // matching FNAME is returned. With no match, the default pair's key is null, and
            // FindMethod then skips the alias step.
            var output = lists.LastOrDefault(p => string.Equals(p.Value, alias,
                StringComparison.OrdinalIgnoreCase));
            return output.Key;
        }
    }
}
