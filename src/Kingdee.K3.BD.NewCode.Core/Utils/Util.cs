/*
 * Helpers for converting values, testing for empty or numeric values, and reading DataRow columns,
 * mostly through TypeConvert.Converter. Convert turns the common conversion exceptions into
 * default(T), while Cast and Get let them propagate.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Kingdee.K3.BD.NewCode.Core.Internal;

namespace Kingdee.K3.BD.NewCode.Core.Utils
{
    /// <summary>
    /// 常用扩展
    /// </summary>
    public static class Util
    {
        /// <summary>
        /// 按值转换，不能转换时为类型默认值。
        /// </summary>
        public static T Convert<T>(this object value)
        {
            // Only format, cast, overflow and argument exceptions are swallowed; any other
            // exception from the converter still propagates.
            try { return TypeConvert.Converter<T>(value); }
            catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException || ex is ArgumentException) { return default(T); }
        }

        /// <summary>
        /// null 与 DBNull 为空串，其余为 ToString()。
        /// </summary>
        public static string NoneStr(this object value)
        {
            if (value == null || value is DBNull) return string.Empty;
            return value.ToString();
        }

        /// <summary>
        /// 是 T 时直接转换，否则按值转换。
        /// </summary>
        public static T Cast<T>(this object value)
        {
            if (value is T) return (T)value;
            return TypeConvert.Converter<T>(value);
        }

        /// <summary>
        /// 有效值：非空、非空白串、非零数值。
        /// </summary>
        public static bool IsEffectiveValue(object value)
        {
            if (value == null || value is DBNull) return false;
            if (value is string) return !string.IsNullOrWhiteSpace((string)value);
            // Strings have already returned above, so only numeric types reach this branch, and
            // zero of any numeric type counts as empty. Example: 0.0 gives false and 3 gives true.
            // Other types, such as false or a DateTime, fall through to true.
            if (IsNumeric(value) && !(value is string)) return System.Convert.ToDecimal(value) != 0;
            return true;
        }

        public static bool IsString(object value)
        {
            return value is string;
        }

        /// <summary>
        /// 数值类型，或可解析为数值的字符串。
        /// </summary>
        public static bool IsNumeric(object value)
        {
            // Null maps to TypeCode.Empty and DBNull to TypeCode.DBNull, so both return false, as
            // do char and bool.
            switch (System.Convert.GetTypeCode(value))
            {
                case TypeCode.SByte: case TypeCode.Byte: case TypeCode.Int16: case TypeCode.UInt16:
                case TypeCode.Int32: case TypeCode.UInt32: case TypeCode.Int64: case TypeCode.UInt64:
                case TypeCode.Single: case TypeCode.Double: case TypeCode.Decimal:
                    return true;
                case TypeCode.String:
                    // NumberStyles.Number with the invariant culture accepts a sign, thousands
                    // separators, a decimal point and surrounding whitespace, but no exponent.
                    // Example: "1,234.5" is true and "1e3" is false.
                    return decimal.TryParse((string)value, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal _);
                default:
                    return false;
            }
        }

        public static IEnumerable<T> Select<T>(IEnumerable source, Func<object, T> selector)
        {
            // Evaluation is deferred, so source is read and selector is called only as the result
            // is enumerated; Where below behaves the same way.
            foreach (var item in source) yield return selector(item);
        }

        public static IEnumerable<object> Where(IEnumerable source, Func<object, bool> predicate)
        {
            foreach (var item in source) if (predicate(item)) yield return item;
        }

        public static T FromJsonString<T>(this string json)
        {
            return JsonConvert.Deserialize<T>(json);
        }

        public static DataRow FristOrDefault(this DataRowCollection rows, Func<DataRow, bool> predicate)
        {
            // Returns the first row the predicate accepts, or null when none does.
            return Enumerable.Cast<DataRow>(rows).FirstOrDefault(predicate);
        }

        public static T Get<T>(this DataRow row, string column)
        {
            // A missing column passes null to the converter instead of throwing from the indexer.
            // A DBNull in an existing column is passed as it is.
            return TypeConvert.Converter<T>(row.Table.Columns.Contains(column) ? row[column] : null);
        }
    }
}
