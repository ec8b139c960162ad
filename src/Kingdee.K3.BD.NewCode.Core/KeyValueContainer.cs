/*
 * Case-insensitive bag keyed by string. The indexer returns null for a missing key, and Get<T>
 * converts through TypeConvert, so missing or blank entries give default(T). BaseContainer keeps a
 * protected list that subclasses fill and exposes a count and enumeration over it.
 */
using System;
using System.Collections.Generic;
using Kingdee.K3.BD.NewCode.Core.Internal;

namespace Kingdee.K3.BD.NewCode.Core
{
    /// <summary>
    /// 键值容器（键忽略大小写）
    /// </summary>
    public class KeyValueContainer
    {
        private readonly Dictionary<string, object> _items = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public KeyValueContainer()
        {
        }

        public KeyValueContainer(IDictionary<string, object> items)
        {
            if (items != null)
            {
                // Source keys that differ only in case collapse to one entry, and the last one
                // enumerated wins.
                foreach (var item in items) _items[item.Key] = item.Value;
            }
        }

        public object this[string key]
        {
            get { return _items.TryGetValue(key, out object value) ? value : null; }
            set { _items[key] = value; }
        }

        public T Get<T>(string key) => TypeConvert.Converter<T>(this[key]);
    }

    /// <summary>
    /// 列表容器
    /// </summary>
    public class BaseContainer<T> : IEnumerable<T>
    {
        protected List<T> Items { get; } = new List<T>();

        public int Count => Items.Count;

        public IEnumerator<T> GetEnumerator() => Items.GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => Items.GetEnumerator();
    }
}
