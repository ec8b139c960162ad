/*
 * Holds one process-wide DependencyContainer. In it, ILogger resolves to a new Logger on each
 * request and kd.Context is registered as scoped. Current stores a given Context in that scope,
 * and Dependencies hands the container to callers.
 */
using Kingdee.K3.BD.NewCode.Core.Diagnostics;
using Kingdee.K3.BD.NewCode.Core.DependencyInjection;
using kd = Kingdee.BOS;

namespace Kingdee.K3.BD.NewCode.Core.Rivulet
{
    public static class KDRvltServiceExtensions
    {
        private static DependencyContainer _container;
        static KDRvltServiceExtensions()
        {
            // The static constructor runs once, before the first use of any member, so the
            // container exists before Current or Dependencies is reached.
            if(null == _container)
            {
                _container = new DependencyContainer();
                _container.Add(DependencyDescriptor.Transient<ILogger, Logger>());
                _container.Add(DependencyDescriptor.Scoped<kd.Context>());
            }
        }   

        public static void Current( kd.Context context)
        {
            _container.Scoped<kd.Context>(context);
        }            

        public static DependencyContainer Dependencies
        {
            get { return _container; }
        }
    }

}
