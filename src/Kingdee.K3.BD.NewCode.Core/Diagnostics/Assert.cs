/*
 * Argument guards: each throws on a null value, on a null, empty or whitespace string, or on zero,
 * and passes the given name as the exception's parameter name.
 */
using System;

namespace Kingdee.K3.BD.NewCode.Core.Diagnostics
{
    /// <summary>
    /// 参数校验
    /// </summary>
    public static class Assert
    {
        public static void ArgumentNotNull(object value, string name)
        {
            if (value == null) throw new ArgumentNullException(name);
        }

        public static void ArgumentNotNullOrWhiteSpace(string value, string name)
        {
            if (string.IsNullOrWhiteSpace(value)) throw new ArgumentException(name + " is null or white space", name);
        }

        public static void ArgumentNotZero(long value, string name)
        {
            // Only exactly zero is rejected; negative values pass.
            if (value == 0) throw new ArgumentException(name + " is zero", name);
        }
    }
}
