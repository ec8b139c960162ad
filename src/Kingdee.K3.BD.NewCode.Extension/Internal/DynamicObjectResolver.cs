/*
 * Wraps one BOS DynamicObject for C# dynamic access. Reading o["F"] returns nested objects and
 * collections wrapped in resolvers, so chains like o["Entry"][0]["Qty"] stay dynamic. Writes by
 * index or by member name unwrap any resolver back to the BOS data it holds. Member reads such as
 * o.F return the stored value without wrapping, and method calls are forwarded to the object by
 * reflection.
 */
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.K3.BD.NewCode.Core.Utils;
using System;
using System.Dynamic;
using DynamicObject = Kingdee.BOS.Orm.DataEntity.DynamicObject;

namespace Kingdee.K3.BD.NewCode.Extension.Internal
{
    internal class DynamicObjectResolver : System.Dynamic.DynamicObject
    {
        private DynamicObject _data;
        internal DynamicObject _self { get { return _data; } }
        public DynamicObjectResolver(DynamicObject data)
        {
            _data = data;
        }

        public override bool TryGetIndex(GetIndexBinder binder, object[] indexes, out object result)
        {
            if (indexes == null || indexes.Length == 0 || indexes.Length > 1)
            {
                throw new InvalidOperationException();
            }
            // The single index is turned into a property key with ToString, so o[5] looks up the
            // key "5".
            var index = indexes[0].ToString();
            var value = _data[index];
            // Wrapping applies only to BOS DynamicObject and DynamicObjectCollection values; other
            // values such as strings or numbers are returned as stored.
            if (value is DynamicObject)
            {
                value = new DynamicObjectResolver(value as DynamicObject);
            }
            else if (value is DynamicObjectCollection)
            {
                value = new DynamicObjectCollectionResolver(value as DynamicObjectCollection);
            }
            result = value;
            return true;
        }
        public override bool TrySetIndex(SetIndexBinder binder, object[] indexes, object value)
        {
            if (indexes == null || indexes.Length == 0 || indexes.Length > 1)
            {
                throw new InvalidOperationException();
            }
            var index = indexes[0].ToString();
            // Unwrapping stores the underlying BOS object rather than the wrapper, so a value read
            // from one row can be assigned into another.
            if (value is DynamicObjectResolver)
            {
                value = (value as DynamicObjectResolver)._self;
            }
            else if (value is DynamicObjectCollectionResolver)
            {
                value = (value as DynamicObjectCollectionResolver)._self;
            }
            _data[index] = value;
            return true;
        }
        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            // The value is returned without wrapping, so o.Entry gives the raw collection, while
            // o["Entry"] gives a DynamicObjectCollectionResolver.
            result = _data[binder.Name];
            return true;
        }
        public override bool TrySetMember(SetMemberBinder binder, object value)
        {
            if (value is DynamicObjectResolver) value = (value as DynamicObjectResolver)._self;
            else if (value is DynamicObjectCollectionResolver) value = (value as DynamicObjectCollectionResolver)._self;
            _data[binder.Name] = value;
            return true;
        }
        public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
        {
            // Arguments are passed through unchanged, so a resolver given as an argument reaches
            // the BOS method as the wrapper, not as its data. Overloaded names make GetMethod
            // throw AmbiguousMatchException.
            var methodInfo = _data.GetType().GetMethod(binder.Name);
            if (methodInfo == null)
            {
                throw new InvalidOperationException();
            }
            result = methodInfo.Invoke(_data, args);
            return true;
        }
    }
}
