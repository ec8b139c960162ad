/*
 * Dynamic, read-only view over a JToken for scripts. Member and index access wrap the child:
 * missing or JSON null gives null, a primitive gives its CLR value, and an object or array gives a
 * new JsonResolver. Enumerating an object yields its property names, and enumerating an array
 * yields its wrapped elements.
 */
using System.Collections;
using System.Dynamic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Kingdee.K3.BD.NewCode.Core.Internal
{
    /// <summary>
    /// 供脚本读取 JSON：req.name、req["name"]、req[0]；对象与数组仍为 JsonResolver，其余为值，没有的成员为 None。
    /// </summary>
    public class JsonResolver : DynamicObject, IEnumerable
    {
        private readonly JToken _token;

        public JsonResolver() : this(new JObject())
        {
        }

        public JsonResolver(JToken token)
        {
            // A null token is replaced by an empty object, so every lookup on it yields null.
            _token = token ?? new JObject();
        }

        private static object Wrap(JToken token)
        {
            if (token == null || token.Type == JTokenType.Null || token.Type == JTokenType.Undefined) return null;
            if (token is JValue) return ((JValue)token).Value;
            return new JsonResolver(token);
        }

        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            // Returning true with a null result makes a missing member read as null instead of a
            // binder error; on an array every member reads as null.
            result = Wrap((_token as JObject)?[binder.Name]);
            return true;
        }

        public override bool TryGetIndex(GetIndexBinder binder, object[] indexes, out object result)
        {
            var index = indexes[0];
            // A string key reads an object property and any other key is converted to an int array
            // index; a key of the wrong kind, such as req["a"] on an array, gives null.
            result = Wrap(index is string ? (_token as JObject)?[(string)index] : (_token as JArray)?[System.Convert.ToInt32(index)]);
            return true;
        }

        public IEnumerator GetEnumerator()
        {
            // A primitive token has no children, so enumerating it yields nothing; ToList takes a
            // snapshot.
            var items = _token is JObject ? ((JObject)_token).Properties().Select(p => (object)p.Name) : _token.Children().Select(Wrap);
            return items.ToList().GetEnumerator();
        }

        public override string ToString()
        {
            return _token.ToString(Newtonsoft.Json.Formatting.None);
        }
    }
}
