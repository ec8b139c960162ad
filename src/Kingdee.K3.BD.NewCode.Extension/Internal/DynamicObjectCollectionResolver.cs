/*
 * Wraps a BOS DynamicObjectCollection for C# dynamic access. Reading c[i] returns that row wrapped
 * in a DynamicObjectResolver, so field access stays dynamic, while assigning c[i] stores a BOS
 * DynamicObject directly. Method calls are forwarded to the collection by reflection, and foreach
 * yields the unwrapped rows. Any member get or set throws, so the collection is reached only
 * through indexes, method calls or enumeration.
 */
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.K3.BD.NewCode.Core.Cache;
using Kingdee.K3.BD.NewCode.Core.Utils;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using System.Text;
using DynamicObject = Kingdee.BOS.Orm.DataEntity.DynamicObject;

namespace Kingdee.K3.BD.NewCode.Extension.Internal
{
    internal class DynamicObjectCollectionResolver : System.Dynamic.DynamicObject, IEnumerable
    {
        private DynamicObjectCollection _data;
        /// <summary>
        /// Exposes the wrapped collection so that DynamicObjectResolver can unwrap it when the
        /// wrapper is assigned into a field.
        /// </summary>
        internal DynamicObjectCollection _self { get { return _data; } }
        public DynamicObjectCollectionResolver(DynamicObjectCollection data)
        {
            _data = data;
        }

        public override bool TryGetIndex(GetIndexBinder binder, object[] indexes, out object result)
        {
            // Exactly one index is required, so c[0, 1] and an empty index list both throw.
            if (indexes == null || indexes.Length == 0 || indexes.Length > 1)
            {
                throw new InvalidOperationException();
            }
            var index = indexes[0].Convert<int>();
            var value = _data[index];
            // A new wrapper is created on every read, so two reads of c[0] give different wrapper
            // objects over the same row.
            result = new DynamicObjectResolver(value);
            return true;
        }
        public override bool TrySetIndex(SetIndexBinder binder, object[] indexes, object value)
        {
            if (indexes == null || indexes.Length == 0 || indexes.Length > 1)
            {
                throw new InvalidOperationException();
            }
            var index = indexes[0].Convert<int>();
            // The value must already be a BOS DynamicObject, because the as cast turns anything
            // else, including a DynamicObjectResolver wrapper, into null before it is stored.
            var newValue = value as DynamicObject;
            _data[index] = newValue;
            return true;
        }
        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            throw new InvalidOperationException();
        }
        public override bool TrySetMember(SetMemberBinder binder, object value)
        {
            throw new InvalidOperationException();
        }
        public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
        {
            // Type.GetMethod(string) finds a public method by exact name and throws
            // AmbiguousMatchException for overloaded names. Arguments are passed as given, and the
            // return value comes back unwrapped.
            var methodInfo = _data.GetType().GetMethod(binder.Name);
            if (methodInfo == null)
            {
                throw new InvalidOperationException();
            }
            result = methodInfo.Invoke(_data, args);
            return true;
        }

        /// <summary>
        /// Enumeration yields the raw rows, unlike the indexer, which wraps each row.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            return _data.GetEnumerator();
        }
    }
}
