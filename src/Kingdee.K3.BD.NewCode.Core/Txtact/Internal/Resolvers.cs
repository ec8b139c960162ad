/*
 * Three resolver stages share one MssqlCompiled.Variables list. PlaceHolderResolver collects
 * #placeholders outside quotes. A placeholder whose longest path prefix resolves to a JSON array
 * in scope becomes a data container, and any other placeholder becomes a temporary table named by
 * its first segment. DataContainerResolver turns each container's rows into a DataTable with
 * inferred column types. MssqlResolver is abstract; subclasses supply table names, drop text,
 * commands and parameters. It emits items into the translater at three levels: table creation and
 * loading, one command per statement with @paths bound as numbered parameters, and table drops. It
 * loads a table only when Data is set, so DataContainerResolver must run before it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Kingdee.K3.BD.NewCode.Core.Txtact.Internal
{
    /// <summary>
    /// 找出脚本中的 #占位符：作用域中指向行的最长前缀为数据容器，否则 #name 为临时表。
    /// </summary>
    public class PlaceHolderResolver : ITxtactResolver
    {
        public void Resolver(TxtactCompiled compile)
        {
            var compiled = compile as MssqlCompiled;
            var tokens = new List<string>();
            // The evaluator returns each match unchanged; it only records the tokens outside
            // quotes in the order they appear.
            MssqlCompiled.ReplaceOutsideQuotes(compile.Context.Content ?? "", MssqlCompiled.PLACEHOLDER, m => { tokens.Add(m.Groups[1].Value); return m.Value; });
            foreach (var token in tokens)
            {
                var parts = token.Split('.');
                var variable = new PlaceHolderVariable { Name = parts[0] };
                // Longest prefix first: for "#req.items.qty" with req.items an array,
                // "req.items.qty" is tried, then "req.items", which becomes the container; with no
                // array at any length the variable is the temporary table "req".
                for (int n = parts.Length; n >= 1; n--)
                {
                    var rows = MssqlCompiled.Resolve(compile.Scope, parts.Take(n).ToList());
                    if (rows is JArray)
                    {
                        variable = new PlaceHolderVariable { Name = string.Join(".", parts.Take(n)), Rows = (JArray)rows };
                        break;
                    }
                }
                // Names compare case-insensitively, so "#T" and "#t" share one variable, and the
                // first one seen is kept.
                if (!compiled.Variables.Any(p => string.Equals(p.Name, variable.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    compiled.Variables.Add(variable);
                }
            }
        }

        /// <summary>
        /// 占位符对应的变量：名称为其最长前缀者。
        /// </summary>
        internal static PlaceHolderVariable Find(MssqlCompiled compiled, string token)
        {
            // The longest matching name wins: token "req.items.qty" matches both "req" and
            // "req.items" and gets "req.items"; the "." boundary keeps "reqx" from matching "req".
            return compiled.Variables
                .Where(p => string.Equals(p.Name, token, StringComparison.OrdinalIgnoreCase) || token.StartsWith(p.Name + ".", StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(p => p.Name.Length).FirstOrDefault();
        }
    }

    /// <summary>
    /// 把数据容器的行变成 DataTable（列取各行字段的并集，各行值的类型不一时为文本）。
    /// </summary>
    public class DataContainerResolver : ITxtactResolver
    {
        public void Resolver(TxtactCompiled compile)
        {
            foreach (var variable in (compile as MssqlCompiled).Variables.Where(p => p.IsContainer))
            {
                variable.Data = ToTable(variable.Rows);
            }
        }

        private static DataTable ToTable(JArray rows)
        {
            var table = new DataTable();
            // The first pass only infers column types; array elements that are not objects are
            // skipped in both passes.
            foreach (var row in rows.OfType<JObject>())
            {
                foreach (var property in row.Properties())
                {
                    var column = table.Columns[property.Name];
                    // A new column starts as object, meaning no type is known yet.
                    if (column == null) column = table.Columns.Add(property.Name, typeof(object));
                    // Null values never affect a column's type.
                    if (property.Value is JValue && ((JValue)property.Value).Value == null) continue;
                    // Nested objects and arrays make the column text, since they are stored as
                    // JSON.
                    var type = property.Value is JValue ? ColumnType(property.Value.Type) : typeof(string);
                    // An integer column widens to decimal when a float arrives: values 1 then 2.5
                    // give decimal.
                    var widen = column.DataType == typeof(long) && type == typeof(decimal);
                    if (column.DataType == typeof(object) || widen) column.DataType = type;
                    else if (column.DataType != type && !(column.DataType == typeof(decimal) && type == typeof(long))) column.DataType = typeof(string);
                }
            }
            // Types are settled before rows are added because DataTable does not allow DataType to
            // change once a column holds data.
            foreach (DataColumn column in table.Columns)
            {
                // Columns whose values were all null become text.
                if (column.DataType == typeof(object)) column.DataType = typeof(string);
            }
            foreach (var row in rows.OfType<JObject>())
            {
                var data = table.NewRow();
                foreach (var property in row.Properties())
                {
                    // Nested values are stored as compact JSON text.
                    var value = property.Value is JValue ? ((JValue)property.Value).Value : property.Value.ToString(Newtonsoft.Json.Formatting.None);
                    // ChangeType fits each value to its column, for example long 1 to decimal 1,
                    // or true to "True" in a text column; properties a row lacks stay DBNull.
                    data[property.Name] = value == null ? DBNull.Value : Convert.ChangeType(value, table.Columns[property.Name].DataType);
                }
                table.Rows.Add(data);
            }
            return table;
        }

        private static Type ColumnType(JTokenType type)
        {
            switch (type)
            {
                case JTokenType.Integer: return typeof(long);
                case JTokenType.Float: return typeof(decimal);
                case JTokenType.Boolean: return typeof(bool);
                case JTokenType.Date: return typeof(DateTime);
                default: return typeof(string);
            }
        }
    }

    /// <summary>
    /// 生成执行项：临时表命名，数据容器建表并写入，拆分语句并生成参数，最后删除临时表。
    /// </summary>
    public abstract class MssqlResolver : ITxtactResolver
    {
        /// <summary>
        /// Level tags for the three phases: table creation and loading, statements, then drops.
        /// </summary>
        public const int LEVEL_CREATETABLE = 10, LEVEL_COMMAND = 20, LEVEL_DROPTABLE = 30;

        public virtual void Resolver(TxtactCompiled compile)
        {
            var compiled = compile as MssqlCompiled;
            var context = compile.Context;
            foreach (var variable in compiled.Variables)
            {
                // Every variable gets a table name, whether it is a temporary table or a
                // container.
                variable.TableName = TableNameGenerator(context, variable);
                if (variable.Data != null)
                {
                    variable.Data.TableName = variable.TableName;
                    compile.Translater.Add(LEVEL_CREATETABLE, DbCommandCreator(context, CreateTableScript(variable.Data)));
                    // The DataTable follows its CREATE TABLE command at the same level and carries
                    // the generated name.
                    compile.Translater.Add(LEVEL_CREATETABLE, variable.Data);
                }
            }
            var text = MssqlCompiled.ReplaceOutsideQuotes(context.Content ?? "", MssqlCompiled.PLACEHOLDER, m =>
            {
                var variable = PlaceHolderResolver.Find(compiled, m.Groups[1].Value);
                // The whole match, # included, is replaced by the table name plus any remaining
                // path: with "t" named X, "#t.col" becomes "X.col", so any prefix the database
                // needs must come from the generator.
                return variable == null ? m.Value : variable.TableName + m.Groups[1].Value.Substring(variable.Name.Length);
            });
            foreach (var statement in MssqlCompiled.SplitStatements(text))
            {
                var parms = new List<KeyValuePair<string, object>>();
                // Parameters are numbered per statement from @P0: "id=@req.id and n=@req.n"
                // becomes "id=@P0 and n=@P1".
                var sql = MssqlCompiled.ReplaceOutsideQuotes(statement, MssqlCompiled.PARAMETER, m =>
                {
                    var path = m.Groups[1].Value.Split('.');
                    // An @name whose root is not a scope variable, such as a SQL local variable,
                    // is left in the text.
                    if (!compile.Scope.ContainsVariable(path[0])) return m.Value;
                    var name = "@P" + parms.Count;
                    var value = MssqlCompiled.Resolve(compile.Scope, path);
                    // A primitive binds as its CLR value, an object or array as its JSON text, and
                    // an unresolved path as null.
                    parms.Add(new KeyValuePair<string, object>(name, value is JValue ? ((JValue)value).Value : value?.ToString()));
                    return name;
                });
                var cmd = DbCommandCreator(context, sql);
                parms.ForEach(p => DbParameterCreator(context, cmd, p.Key, p.Value));
                compile.Translater.Add(LEVEL_COMMAND, cmd);
            }
            foreach (var variable in compiled.Variables)
            {
                // A drop is requested for every variable, and an empty drop text adds no command.
                var drop = DropTableTranslate(context, variable.TableName);
                if (!string.IsNullOrWhiteSpace(drop)) compile.Translater.Add(LEVEL_DROPTABLE, DbCommandCreator(context, drop));
            }
        }

        private static string CreateTableScript(DataTable data)
        {
            var columns = data.Columns.Cast<DataColumn>().Select(p => p.ColumnName + " " + ColumnScript(p.DataType));
            // For example columns id (long) and name (string) give "CREATE TABLE X (id BIGINT,
            // name NVARCHAR(2000))".
            return string.Format("CREATE TABLE {0} ({1})", data.TableName, string.Join(", ", columns));
        }

        private static string ColumnScript(Type type)
        {
            // Booleans are stored as BIGINT.
            if (type == typeof(long) || type == typeof(int) || type == typeof(bool)) return "BIGINT";
            if (type == typeof(decimal) || type == typeof(double)) return "DECIMAL(23,10)";
            if (type == typeof(DateTime)) return "DATETIME";
            return "NVARCHAR(2000)";
        }

        protected abstract string TableNameGenerator(TxtactContext context, PlaceHolderVariable variable);

        /// <summary>
        /// 删除临时表的语句，返回空串时由实现自行处理。
        /// </summary>
        protected abstract string DropTableTranslate(TxtactContext context, string name);

        /// <summary>
        /// The command object's type is left to the subclass, and the same object is passed back to
        /// DbParameterCreator.
        /// </summary>
        protected abstract object DbCommandCreator(TxtactContext context, string sql);

        protected abstract void DbParameterCreator(TxtactContext context, object cmd, string name, object value);
    }
}
