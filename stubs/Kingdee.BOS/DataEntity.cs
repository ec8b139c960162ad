// Stand-in for the Kingdee K3 Cloud host (Kingdee.BOS.Orm): dynamic data entities.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.BOS.Orm.Metadata.DataEntity
{
    using Kingdee.BOS.Orm.DataEntity;

    public interface IDataEntityType
    {
        string Name { get; }
    }

    public class DynamicProperty
    {
        public DynamicProperty(string name, Type propertyType)
        {
            Name = name; PropertyType = propertyType;
        }

        public string Name { get; private set; }
        public Type PropertyType { get; private set; }
        public bool IsReadOnly { get; set; }
        /// <summary>集合属性的元素类型。</summary>
        public DynamicObjectType ItemType { get; set; }

        public object GetValue(DynamicObject data) => data[this];
    }

    public class DynamicPropertyCollection : IEnumerable<DynamicProperty>
    {
        private readonly List<DynamicProperty> _items = new List<DynamicProperty>();

        public int Count => _items.Count;

        /// <summary>按名称（忽略大小写）取属性，没有时为 null。</summary>
        public DynamicProperty this[string name] => _items.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

        public DynamicProperty this[int index] => _items[index];

        public bool Contains(string name) => this[name] != null;

        internal void Add(DynamicProperty property) => _items.Add(property);

        public IEnumerator<DynamicProperty> GetEnumerator() => _items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }

    public class DynamicObjectType : IDataEntityType
    {
        public DynamicObjectType(string name)
        {
            Name = name;
            Properties = new DynamicPropertyCollection();
        }

        public string Name { get; private set; }
        public DynamicPropertyCollection Properties { get; private set; }

        /// <summary>表单元数据（BusinessInfo），非表单的类型为 null。</summary>
        internal object Metadata { get; set; }

        public DynamicProperty RegisterSimpleProperty(string name, Type type)
        {
            var property = new DynamicProperty(name, type);
            Properties.Add(property);
            return property;
        }

        public DynamicProperty RegisterComplexProperty(string name, DynamicObjectType type)
        {
            var property = RegisterSimpleProperty(name, typeof(DynamicObject));
            property.ItemType = type;
            return property;
        }

        public DynamicProperty RegisterCollectionProperty(string name, DynamicObjectType itemType)
        {
            var property = RegisterSimpleProperty(name, typeof(DynamicObjectCollection));
            property.ItemType = itemType;
            property.IsReadOnly = true;
            return property;
        }
    }
}

namespace Kingdee.BOS.Orm.DataEntity
{
    using Kingdee.BOS.Orm.Metadata.DataEntity;

    /// <summary>按属性保存值的数据包；按名称取值时忽略大小写，集合属性自动建好。</summary>
    public class DynamicObject
    {
        private readonly Dictionary<DynamicProperty, object> _values = new Dictionary<DynamicProperty, object>();

        public DynamicObject(DynamicObjectType type)
        {
            DynamicObjectType = type;
            foreach (var p in type.Properties.Where(p => p.PropertyType == typeof(DynamicObjectCollection)))
            {
                _values[p] = new DynamicObjectCollection(p.ItemType, this);
            }
        }

        public DynamicObjectType DynamicObjectType { get; private set; }

        public DynamicObject Parent { get; set; }

        public object this[string name]
        {
            get { return this[Find(name)]; }
            set { this[Find(name)] = value; }
        }

        public object this[DynamicProperty property]
        {
            get { return _values.TryGetValue(property, out object v) ? v : null; }
            set { _values[property] = value; }
        }

        private DynamicProperty Find(string name)
        {
            return DynamicObjectType.Properties[name]
                ?? throw new ArgumentException(string.Format("属性 {0} 不在 {1} 中", name, DynamicObjectType.Name));
        }
    }

    public class DynamicObjectCollection : Collection<DynamicObject>
    {
        public DynamicObjectCollection(DynamicObjectType dynamicItemPropertyType, object parent = null)
        {
            DynamicCollectionItemPropertyType = dynamicItemPropertyType;
            Parent = parent;
        }

        public DynamicObjectType DynamicCollectionItemPropertyType { get; private set; }

        public object Parent { get; private set; }

        public void ForEach(Action<DynamicObject> action)
        {
            foreach (var item in this.ToList()) action(item);
        }

        protected override void InsertItem(int index, DynamicObject item)
        {
            if (item != null && Parent is DynamicObject) item.Parent = (DynamicObject)Parent;
            base.InsertItem(index, item);
        }
    }
}

namespace Kingdee.BOS.Core.Metadata.FieldElement
{
    using Kingdee.BOS.Orm.Metadata.DataEntity;

    /// <summary>本地集合（多选基础资料等）。</summary>
    public partial class LocalDynamicObjectCollection : DynamicObjectCollection
    {
        public LocalDynamicObjectCollection(DynamicObjectType dynamicItemPropertyType, object parent) : base(dynamicItemPropertyType, parent) { }
    }
}
