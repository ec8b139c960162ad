/*
 * Holds the compiled form of a KSQL text script: a list of placeholder variables and the helpers
 * the resolvers share. Compile runs every ITxtactResolver registered in the script's dependency
 * container in registration order. Each resolver reads and extends the same Variables list, so
 * later stages depend on earlier ones having run. Execute hands the result to the registered
 * ITxtactExecutor. The helpers split text into quoted and unquoted segments, so #placeholder and
 * @parameter rewriting and splitting on semicolons never touch string literals. Resolve walks a
 * dotted path through a scope variable as JSON.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Kingdee.K3.BD.NewCode.Core.Internal;
using Newtonsoft.Json.Linq;

namespace Kingdee.K3.BD.NewCode.Core.Txtact.Internal
{
    /// <summary>
    /// 占位符变量：#name 为临时表，#name.path 指向作用域中的行时为数据容器。
    /// </summary>
    public class PlaceHolderVariable
    {
        /// <summary>
        /// 去掉 # 的名称，如 t 或 req.items。
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Set by MssqlResolver, which rewrites each matching placeholder to this name.
        /// </summary>
        public string TableName { get; set; }

        /// <summary>
        /// 作用域中的行，临时表为 null。
        /// </summary>
        public JArray Rows { get; set; }

        /// <summary>
        /// 数据容器要写入的数据。
        /// </summary>
        public DataTable Data { get; set; }

        /// <summary>
        /// A variable is a container exactly when its path resolved to a JSON array.
        /// </summary>
        public bool IsContainer => Rows != null;
    }

    /// <summary>
    /// KSQL 编译结果：依次执行注册的 ITxtactResolver，由 ITxtactExecutor 执行。
    /// </summary>
    public class MssqlCompiled : TxtactCompiled
    {
        public List<PlaceHolderVariable> Variables { get; } = new List<PlaceHolderVariable>();

        protected internal override void Compile()
        {
            foreach (var resolver in Script.Dependencies.GetServices<ITxtactResolver>())
            {
                resolver.Resolver(this);
            }
        }

        public override object Execute()
        {
            return Script.Dependencies.GetRequiredService<ITxtactExecutor>().Execute(this);
        }

        /// <summary>
        /// # must not follow a word character, # or @, so "##tmp", "a#b" and "@#x" are skipped;
        /// "#req.items" captures "req.items".
        /// </summary>
        internal static readonly Regex PLACEHOLDER = new Regex(@"(?<![\w#@])#(\w+(?:\.\w+)*)");

        internal static readonly Regex PARAMETER = new Regex(@"(?<![\w@])@(\w+(?:\.\w+)*)");

        /// <summary>
        /// 只在引号外替换。
        /// </summary>
        internal static string ReplaceOutsideQuotes(string text, Regex regex, MatchEvaluator evaluator)
        {
            var builder = new StringBuilder();
            foreach (var part in Segments(text))
            {
                // Quoted segments, quotes included, are appended unchanged.
                builder.Append(part.Item2 ? part.Item1 : regex.Replace(part.Item1, evaluator));
            }
            return builder.ToString();
        }

        /// <summary>
        /// 在引号外的分号处拆分语句。
        /// </summary>
        internal static List<string> SplitStatements(string text)
        {
            var result = new List<string>();
            var current = new StringBuilder();
            foreach (var part in Segments(text))
            {
                if (part.Item2) { current.Append(part.Item1); continue; }
                var pieces = part.Item1.Split(';');
                for (int i = 0; i < pieces.Length; i++)
                {
                    // Each unquoted semicolon closes the current statement: "a;'x;y';b" gives "a",
                    // "'x;y'" and "b".
                    if (i > 0) { result.Add(current.ToString()); current.Clear(); }
                    current.Append(pieces[i]);
                }
            }
            result.Add(current.ToString());
            // Empty pieces from ";;" or a trailing semicolon are dropped.
            return result.Select(p => p.Trim()).Where(p => p.Length > 0).ToList();
        }

        private static IEnumerable<Tuple<string, bool>> Segments(string text)
        {
            int start = 0;
            bool quoted = false;
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] != '\'') continue;
                // A quoted segment starts at its opening quote; a doubled quote such as 'it''s'
                // becomes two adjacent quoted segments with an empty one between them, so the text
                // is unchanged.
                if (!quoted) { yield return Tuple.Create(text.Substring(start, i - start), false); start = i; quoted = true; }
                else { yield return Tuple.Create(text.Substring(start, i + 1 - start), true); start = i + 1; quoted = false; }
            }
            // After an unclosed quote the rest of the text is flagged as quoted and left
            // untouched.
            yield return Tuple.Create(text.Substring(start), quoted);
        }

        /// <summary>
        /// 从作用域变量沿点分路径取值；非 JSON 的值先转换为 JSON。
        /// </summary>
        internal static object Resolve(TxtactScope scope, IList<string> path)
        {
            // An empty path or an unknown root variable resolves to null.
            if (path.Count == 0 || !scope.ContainsVariable(path[0])) return null;
            object value = scope.GetVariable(path[0]);
            if (value == null) return null;
            // A value that is not already JSON is round-tripped through JsonConvert so the path
            // can be walked.
            var token = value as JToken ?? JToken.Parse(JsonConvert.Serialize(value));
            foreach (var name in path.Skip(1))
            {
                // Property names match case-insensitively; a numeric segment indexes an array, as
                // in "items.0.qty".
                if (token is JObject) token = ((JObject)token).GetValue(name, StringComparison.OrdinalIgnoreCase);
                else if (token is JArray && int.TryParse(name, out int index) && index < ((JArray)token).Count) token = token[index];
                else token = null;
                if (token == null) return null;
            }
            // The result can be a JValue, JObject or JArray, and callers tell them apart.
            return token;
        }
    }
}
