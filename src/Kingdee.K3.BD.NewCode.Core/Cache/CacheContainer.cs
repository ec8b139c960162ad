/*
 * Hands out named key/value caches at three isolations. Service containers live in one
 * process-wide concurrent map that every thread shares. Thread and Scoped containers live in two
 * per-thread maps. GetContainer creates a container the first time a name is asked for and returns
 * that same container afterwards. ClearRequest drops both per-thread maps, so the next lookup on
 * that thread starts empty. Each container keeps its values in a concurrent dictionary.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Kingdee.K3.BD.NewCode.Core.Cache
{
    /// <summary>
    /// 缓存隔离级别
    /// </summary>
    public enum CacheIsolations
    {
        /// <summary>服务级（进程内共享）</summary>
        Service,
        /// <summary>线程级（每次请求结束时清空）</summary>
        Thread,
        /// <summary>请求级（每次请求结束时清空）</summary>
        Scoped,
    }

    /// <summary>
    /// 命名缓存容器
    /// </summary>
    public class CacheContainer
    {
        private static readonly ConcurrentDictionary<string, CacheContainer> _services = new ConcurrentDictionary<string, CacheContainer>();

        /// <summary>
        /// ThreadStatic gives each thread its own field, which starts as null on every thread and
        /// is created lazily in GetContainer.
        /// </summary>
        [ThreadStatic]
        private static Dictionary<string, CacheContainer> _threads;

        [ThreadStatic]
        private static Dictionary<string, CacheContainer> _scopeds;

        private readonly ConcurrentDictionary<string, object> _items = new ConcurrentDictionary<string, object>();

        private CacheContainer()
        {
        }

        public static CacheContainer GetContainer(string name)
        {
            return GetContainer(name, CacheIsolations.Service);
        }

        public static CacheContainer GetContainer(string name, CacheIsolations isolation)
        {
            if (isolation == CacheIsolations.Service)
            {
                return _services.GetOrAdd(name, p => new CacheContainer());
            }
            // Thread and Scoped behave the same here; they differ only in which per-thread map
            // they use.
            var map = isolation == CacheIsolations.Thread ? (_threads ?? (_threads = new Dictionary<string, CacheContainer>()))
                : (_scopeds ?? (_scopeds = new Dictionary<string, CacheContainer>()));
            // No lock is taken because the map is reachable only from the current thread.
            if (!map.TryGetValue(name, out CacheContainer container))
            {
                container = map[name] = new CacheContainer();
            }
            return container;
        }

        /// <summary>
        /// 清空当前线程的线程级与请求级缓存（请求边界调用）。
        /// </summary>
        public static void ClearRequest()
        {
            // Containers already handed out keep their items; they are just no longer returned for
            // their names.
            _threads = null;
            _scopeds = null;
        }

        public T Get<T>(string key)
        {
            // The is-test is exact for boxed values: an int 5 stored and read back as Get<long>
            // returns 0, not 5.
            if (key != null && _items.TryGetValue(key, out object value) && value is T)
            {
                return (T)value;
            }
            return default(T);
        }

        public void Set(string key, object value)
        {
            _items[key] = value;
        }

        public bool Contains(string key)
        {
            return key != null && _items.ContainsKey(key);
        }
    }
}
