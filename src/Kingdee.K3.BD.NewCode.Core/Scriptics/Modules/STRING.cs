/*
 * Wraps source text for IronPython scripts through the Python protocol methods __len__ and
 * __getitem__, with either an integer index or a slice. The static LEFT, RIGHT, MID and SPLIT
 * helpers turn any input into text and clamp out-of-range positions instead of throwing.
 */
using System;
using System.Linq;
using System.Numerics;
using IronPython.Runtime;

namespace Kingdee.K3.BD.NewCode.Core.Scriptics.Modules
{
    /// <summary>
    /// 条码源文本：脚本通过它读取源（str(x)、len(x)、x[i]、切片）；静态方法为内置函数。
    /// </summary>
    public class STRING
    {
        private readonly string _source;

        public STRING(string source)
        {
            // A null source becomes empty, so len() is 0.
            _source = source ?? string.Empty;
        }

        public override string ToString() => _source;

        public int __len__() => _source.Length;

        /// <summary>
        /// A negative index counts from the end, so -1 is the last character; an index still
        /// outside the text throws IndexOutOfRangeException.
        /// </summary>
        public string __getitem__(int index) => _source[index < 0 ? _source.Length + index : index].ToString();

        public string __getitem__(Slice slice)
        {
            // Slice.indices turns missing or negative bounds into concrete positions for this
            // length, following Python rules.
            slice.indices(new BigInteger(_source.Length), out BigInteger start0, out BigInteger stop0, out BigInteger step0);
            int start = (int)start0, stop = (int)stop0, step = (int)step0;
            // Count of taken characters: "abcdef"[1:5:2] gives (5-1+2-1)/2 = 2, indices 1 and 3,
            // "bd"; [::-1] gives start 5, stop -1, step -1, so (5+1+1-1)/1 = 6 and "fedcba".
            var chars = Enumerable.Range(0, Math.Max(0, step > 0 ? (stop - start + step - 1) / step : (start - stop - step - 1) / -step))
                .Select(i => _source[start + i * step]);
            return new string(chars.ToArray());
        }

        /// <summary>
        /// 按分隔符拆分，取第 index 段（从 0 开始，负数从末尾数），没有时为空串。
        /// </summary>
        public static string SPLIT(object source, string separator, int index)
        {
            // For example SPLIT("a-b-c", "-", -1) turns -1 into index 2 and returns "c".
            var parts = Convert.ToString(source).Split(new[] { separator }, StringSplitOptions.None);
            if (index < 0) index += parts.Length;
            return index >= 0 && index < parts.Length ? parts[index] : string.Empty;
        }

        public static string LEFT(object source, int length)
        {
            var text = Convert.ToString(source);
            // The length is clamped to 0..text length: LEFT("abc", 5) is "abc" and a negative
            // length gives "".
            return text.Substring(0, Math.Min(Math.Max(length, 0), text.Length));
        }

        public static string RIGHT(object source, int length)
        {
            var text = Convert.ToString(source);
            length = Math.Min(Math.Max(length, 0), text.Length);
            // RIGHT("abcdef", 2) keeps the last 2 characters, "ef".
            return text.Substring(text.Length - length);
        }

        /// <summary>
        /// 从 start（从 1 开始）取 length 个字符。
        /// </summary>
        public static string MID(object source, int start, int length)
        {
            var text = Convert.ToString(source);
            // MID("abcdef", 2, 3) starts at index 1 and returns "bcd"; a start of 0 or less is
            // treated as 1, and a start past the end gives "".
            var begin = Math.Min(Math.Max(start - 1, 0), text.Length);
            return text.Substring(begin, Math.Min(Math.Max(length, 0), text.Length - begin));
        }
    }
}
