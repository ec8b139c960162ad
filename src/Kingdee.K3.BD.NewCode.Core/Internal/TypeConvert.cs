/*
 * Converts loosely typed values. A JValue is unwrapped, null and DBNull become null, and a value
 * already of the target type is returned as is. String targets use invariant formatting with dates
 * as "yyyy-MM-dd HH:mm:ss", and blank strings become null for other targets. Enums are parsed
 * case-insensitively and bool text accepts "1" or "true". Guids are parsed and everything else
 * goes through Convert.ChangeType.
 */
using System;
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace Kingdee.K3.BD.NewCode.Core.Internal
{
    /// <summary>
    /// 类型转换：null、DBNull 与空串转换为默认值。
    /// </summary>
    public static class TypeConvert
    {
        public static T Converter<T>(object value)
        {
            var result = Converter(value, typeof(T));
            // A null result becomes default(T), for example 0 for int.
            return result == null ? default(T) : (T)result;
        }

        public static object Converter(object value, Type type)
        {
            if (value is JValue) value = ((JValue)value).Value;
            if (value == null || value is DBNull) return null;
            if (type.IsInstanceOfType(value)) return value;
            // A Nullable<int> target converts to int, and the boxed int unboxes as int? in
            // Converter<T>.
            var target = Nullable.GetUnderlyingType(type) ?? type;
            if (target == typeof(string)) return value is DateTime ? ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss") : Convert.ToString(value, CultureInfo.InvariantCulture);
            if (value is string && string.IsNullOrWhiteSpace((string)value)) return null;
            if (target.IsEnum) return value is string ? Enum.Parse(target, (string)value, true) : Enum.ToObject(target, value);
            if (target == typeof(bool) && value is string)
            {
                var text = ((string)value).Trim();
                // Any other text, such as "yes", gives false instead of an error.
                return text == "1" || string.Equals(text, "true", StringComparison.OrdinalIgnoreCase);
            }
            if (target == typeof(Guid)) return Guid.Parse(value.ToString());
            // For example "12.5" to decimal gives 12.5m under the invariant culture, while "abc"
            // to int throws FormatException.
            if (value is IConvertible) return Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
            throw new InvalidCastException(string.Format("Cannot convert {0} to {1}", value.GetType().FullName, type.FullName));
        }
    }
}
