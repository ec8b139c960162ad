/*
 * Script context that carries the BOS Context, and the place where the SQL pipeline is wired.
 * Configration registers MssqlCompiled as the TxtactCompiled, and PlaceHolderResolver,
 * DataContainerResolver and KSqlResolver both as themselves and as ITxtactResolver. It also
 * registers KSqlExecutor as the ITxtactExecutor, all as transient.
 */
using Kingdee.BOS;
using Kingdee.K3.BD.NewCode.Core.Cache;
using Kingdee.K3.BD.NewCode.Core.DependencyInjection;
using Kingdee.K3.BD.NewCode.Core.Txtact;
using Kingdee.K3.BD.NewCode.Core.Txtact.Internal;

namespace Kingdee.K3.BD.NewCode.Extension.Txtact
{
    /// <summary>
    /// 数据库操作上下文
    /// </summary>
    public class KSqlContext : TxtactContext
    {
        /// <summary>
        /// KSqlResolver and KSqlExecutor cast the script context back to KSqlContext to reach this
        /// Context for every database call.
        /// </summary>
        public Context Context { get; private set; }

        public KSqlContext(Context context)
        {
            this.Context = context;
        }

        protected override void Configration(TxtactScript script)
        {
            script.Dependencies.Add(DependencyDescriptor.Transient<TxtactCompiled, MssqlCompiled>());
            script.Dependencies.Add(DependencyDescriptor.Transient<PlaceHolderResolver>());
            script.Dependencies.Add(DependencyDescriptor.Transient<DataContainerResolver>());
            script.Dependencies.Add(DependencyDescriptor.Transient<KSqlResolver>());
            script.Dependencies.Add(DependencyDescriptor.Transient<ITxtactResolver, PlaceHolderResolver>());
            script.Dependencies.Add(DependencyDescriptor.Transient<ITxtactResolver, DataContainerResolver>());
            script.Dependencies.Add(DependencyDescriptor.Transient<ITxtactResolver, KSqlResolver>());
            script.Dependencies.Add(DependencyDescriptor.Transient<ITxtactExecutor, KSqlExecutor>());
        }
    }
}
