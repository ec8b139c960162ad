/*
 * Script built-ins. TOINT and TODECIMAL trim plain strings and STRING wrappers before converting
 * through TypeConvert, so " 12 " gives 12 and blank text gives 0. IIF returns one of two values.
 */
using System.Globalization;
using Kingdee.K3.BD.NewCode.Core.Internal;

namespace Kingdee.K3.BD.NewCode.Core.Scriptics.Modules
{
    /// <summary>
    /// 基础内置函数
    /// </summary>
    public static class BASIC
    {
        public static int TOINT(object value) => TypeConvert.Converter<int>(Text(value));

        public static decimal TODECIMAL(object value) => TypeConvert.Converter<decimal>(Text(value));

        public static object IIF(bool condition, object whenTrue, object whenFalse) => condition ? whenTrue : whenFalse;

        private static object Text(object value) => value is STRING ? value.ToString().Trim() : (value is string ? ((string)value).Trim() : value);
    }
}
