/*
 * Wraps Newtonsoft.Json with one shared settings object: dates written as "yyyy-MM-dd HH:mm:ss",
 * reference loops skipped, and a converter for two kinds of value. Here DynamicObject is the
 * Kingdee ORM type, written by serializing the result of kv(). JsonResolver derives from the
 * System.Dynamic DynamicObject instead, so it is matched by its own type and written as raw JSON.
 * The converter cannot read, so deserialization never reaches ReadJson.
 */
using System;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.K3.BD.NewCode.Core.Utils;
using Newtonsoft.Json;

namespace Kingdee.K3.BD.NewCode.Core.Internal
{
    /// <summary>
    /// JSON 序列化：DynamicObject 按其属性写出，集合写成列表，JsonResolver 写出其 JSON。
    /// </summary>
    public static class JsonConvert
    {
        private static readonly JsonSerializerSettings _settings = new JsonSerializerSettings
        {
            Converters = { new DynamicObjectConverter() },
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            DateFormatString = "yyyy-MM-dd HH:mm:ss",
        };

        public static string Serialize(object value)
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(value, _settings);
        }

        public static T Deserialize<T>(string json)
        {
            return Newtonsoft.Json.JsonConvert.DeserializeObject<T>(json, _settings);
        }

        private class DynamicObjectConverter : JsonConverter
        {
            public override bool CanRead => false;

            public override bool CanConvert(Type objectType)
            {
                // The JsonResolver test is exact, so subclasses of it are not handled by this
                // converter.
                return typeof(DynamicObject).IsAssignableFrom(objectType) || objectType == typeof(JsonResolver);
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                // WriteRawValue inserts the resolver's compact JSON text as-is instead of escaping
                // it as a string.
                if (value is JsonResolver) writer.WriteRawValue(value.ToString());
                else serializer.Serialize(writer, (value as DynamicObject).kv());
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                throw new NotSupportedException();
            }
        }
    }
}
