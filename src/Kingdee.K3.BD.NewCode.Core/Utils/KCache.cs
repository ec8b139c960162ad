/*
 * Returns two named cache containers from CacheContainer under fixed names: one isolated per
 * thread and one per request scope. Repeated calls ask for the same names.
 */
using Kingdee.K3.BD.NewCode.Core.Cache;

namespace Kingdee.K3.BD.NewCode.Core.Utils
{
    /// <summary>
    /// 常用缓存
    /// </summary>
    public static class KCache
    {
        /// <summary>
        /// 线程缓存
        /// </summary>
        public static CacheContainer Thread()
        {
            return CacheContainer.GetContainer("$$Thread", CacheIsolations.Thread);
        }

        /// <summary>
        /// 请求缓存
        /// </summary>
        public static CacheContainer Scoped()
        {
            return CacheContainer.GetContainer("$$Scoped", CacheIsolations.Scoped);
        }
    }
}
