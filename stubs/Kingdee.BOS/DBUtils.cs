// Stand-in for the Kingdee K3 Cloud host (Kingdee.BOS.App.Data): KSQL run on one SQLite file.
// The file is KINGDEE_DB (or DBUtils.DataSource); only what SQLite lacks is translated (SELECT TOP n).
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using System.Transactions;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Mono.Data.Sqlite;

namespace Kingdee.BOS.App.Data
{
    public static partial class DBUtils
    {
        private static readonly HashSet<string> _prepared = new HashSet<string>();
        private static readonly System.Threading.AsyncLocal<string> _dataSource = new System.Threading.AsyncLocal<string>();

        /// <summary>SQLite 文件路径，默认取环境变量 KINGDEE_DB；设定的值随调用链（含其启动的任务）流转。</summary>
        public static string DataSource
        {
            get { return _dataSource.Value ?? Environment.GetEnvironmentVariable("KINGDEE_DB"); }
            set { _dataSource.Value = value; }
        }

        private const string CATALOGUE = @"
CREATE VIEW IF NOT EXISTS KSQL_USERTABLES AS SELECT name AS TABLE_NAME, name AS KSQL_TABNAME FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite%';
CREATE VIEW IF NOT EXISTS KSQL_USERCOLUMNS AS SELECT m.name AS TABLE_NAME, p.name AS COLUMN_NAME, m.name AS KSQL_COL_TABNAME, p.name AS KSQL_COL_NAME,
  UPPER(CASE WHEN instr(p.type, '(') > 0 THEN substr(p.type, 1, instr(p.type, '(') - 1) ELSE p.type END) AS DATA_TYPE,
  CASE WHEN instr(p.type, '(') > 0 THEN CAST(substr(p.type, instr(p.type, '(') + 1) AS INTEGER) ELSE 0 END AS DATA_LENGTH,
  CASE WHEN instr(p.type, '(') > 0 THEN CAST(substr(p.type, instr(p.type, '(') + 1) AS INTEGER) ELSE 0 END AS DATA_PRECISION,
  CASE WHEN instr(p.type, ',') > 0 THEN CAST(substr(p.type, instr(p.type, ',') + 1) AS INTEGER) ELSE 0 END AS DATA_SCALE,
  CASE WHEN p.""notnull"" = 1 THEN 0 ELSE 1 END AS NULLABLE, p.dflt_value AS DATA_DEFAULT, p.cid AS COLUMN_ID
  FROM sqlite_master m JOIN pragma_table_info(m.name) p WHERE m.type = 'table' AND m.name NOT LIKE 'sqlite%';
CREATE VIEW IF NOT EXISTS KSQL_CONSTRAINTS AS SELECT m.name AS TABLE_NAME, 'PK' AS CONSTRAINT_TYPE, 'PK_' || m.name AS CONSTRAINT_NAME
  FROM sqlite_master m WHERE m.type = 'table' AND EXISTS (SELECT 1 FROM pragma_table_info(m.name) p WHERE p.pk > 0);
CREATE TABLE IF NOT EXISTS T_BAS_SEQUENCE (FKEY VARCHAR(100) PRIMARY KEY, FVALUE BIGINT);
CREATE TABLE IF NOT EXISTS T_BAS_TEMPORARYTABLENAME (FTABLENAME VARCHAR(50) PRIMARY KEY, FSESSIONID VARCHAR(100));";

        internal static SqliteConnection Open()
        {
            var path = DataSource;
            if (string.IsNullOrWhiteSpace(path)) throw new InvalidOperationException("KINGDEE_DB is not set");
            var conn = new SqliteConnection("Data Source=" + path + ";Version=3;Default Timeout=30");
            conn.Open();
            lock (_prepared)
            {
                if (_prepared.Add(path))
                {
                    using (var cmd = new SqliteCommand(CATALOGUE, conn)) cmd.ExecuteNonQuery();
                }
            }
            return conn;
        }

        /// <summary>在当前事务（如有）或新连接上执行。</summary>
        internal static T Run<T>(Func<SqliteConnection, SqliteTransaction, T> action)
        {
            var scope = KDTransactionScope.Ambient;
            if (scope != null) return action(scope.Connection, scope.Transaction);
            using (var conn = Open())
            {
                return action(conn, null);
            }
        }

        private static readonly Regex _top = new Regex(@"^(\s*SELECT\s+(?:DISTINCT\s+)?)TOP\s+(\d+)\s+", RegexOptions.IgnoreCase);
        private static readonly Regex _ts = new Regex(@"\{ts\s*'([^']*)'\}", RegexOptions.IgnoreCase);
        private static readonly Regex _n = new Regex(@"(?<![\w'])N'");
        private static readonly Regex _hex = new Regex(@"(?<![\w'])0x([0-9A-Fa-f]+)\b");
        private static readonly Regex _if = new Regex(@"^\s*IF\s+(NOT\s+)?EXISTS\s*\(", RegexOptions.IgnoreCase);

        /// <summary>KSQL 到 SQLite：只翻译 SQLite 没有的写法（SELECT TOP n、{ts'…'}、N'…'、0x…）。</summary>
        public static string Translate(string sql)
        {
            sql = _hex.Replace(_n.Replace(_ts.Replace(sql, "'$1'"), "'"), "X'$1'");
            var m = _top.Match(sql);
            if (m.Success)
            {
                sql = _top.Replace(sql, "$1", 1).TrimEnd().TrimEnd(';') + " LIMIT " + m.Groups[2].Value;
            }
            return sql;
        }

        internal static SqliteCommand Command(SqliteConnection conn, SqliteTransaction tran, string sql, IEnumerable<SqlParam> parms)
        {
            var cmd = new SqliteCommand(Translate(sql), conn, tran);
            if (parms != null)
            {
                foreach (var p in parms)
                {
                    var name = p.Name.StartsWith("@") ? p.Name : "@" + p.Name;
                    cmd.Parameters.Add(new SqliteParameter(name, ToDbValue(p.Value)));
                }
            }
            return cmd;
        }

        internal static object ToDbValue(object value)
        {
            if (value == null) return DBNull.Value;
            if (value is DateTime) return ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss.fff");
            if (value is bool) return (bool)value ? 1 : 0;
            if (value is Enum) return Convert.ToInt64(value);
            return value;
        }

        public static int Execute(Context ctx, string strSQL)
        {
            return Execute(ctx, strSQL, null);
        }

        public static int Execute(Context ctx, string strSQL, IEnumerable<SqlParam> paramList)
        {
            // SQLite has no IF statement, unlike SQL Server, which runs IF EXISTS itself, so this
            // stub checks the condition on its own: it accepts only a leading IF [NOT] EXISTS (…),
            // finds the matching close bracket by counting brackets, and runs the rest of the text
            // only when the condition holds.
            var m = _if.Match(strSQL);
            if (m.Success)
            {
                // IF [NOT] EXISTS (查询) 语句：条件成立才执行语句。
                int depth = 1, i = m.Length;
                for (; i < strSQL.Length && depth > 0; i++) depth += strSQL[i] == '(' ? 1 : strSQL[i] == ')' ? -1 : 0;
                var exists = ExecuteDynamicObject(ctx, strSQL.Substring(m.Length, i - 1 - m.Length), null, null, CommandType.Text, (paramList ?? new SqlParam[0]).ToArray()).Count > 0;
                if (exists == m.Groups[1].Success) return 0;
                strSQL = strSQL.Substring(i);
            }
            return Run((conn, tran) => { using (var cmd = Command(conn, tran, strSQL, paramList)) return cmd.ExecuteNonQuery(); });
        }

        public static T ExecuteScalar<T>(Context ctx, string strSQL, T defaultValue, params SqlParam[] paramList)
        {
            var value = Run((conn, tran) => { using (var cmd = Command(conn, tran, strSQL, paramList)) return cmd.ExecuteScalar(); });
            if (value == null || value is DBNull) return defaultValue;
            var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            if (type.IsInstanceOfType(value)) return (T)value;
            return (T)System.Convert.ChangeType(value, type);
        }

        /// <summary>
        /// This stub ignores batchSize, unlike the real method, which sends the statements in
        /// batches of that size: here every statement runs one after another inside a single
        /// transaction.
        /// </summary>
        public static int ExecuteBatch(Context ctx, List<string> sqlArray, int batchSize)
        {
            return ExecuteBatch(ctx, sqlArray.Select(p => new SqlObject(p, null)).ToList());
        }

        public static int ExecuteBatch(Context ctx, List<SqlObject> sqlArray)
        {
            using (var scope = new KDTransactionScope(TransactionScopeOption.Required))
            {
                int count = 0;
                foreach (var item in sqlArray) count += Execute(ctx, item.Sql, item.Param);
                scope.Complete();
                return count;
            }
        }

        /// <summary>
        /// This stub ignores type, colTypes and cmdtype, so the text always runs as plain SQL and
        /// columns take the reader's own types; the real method uses the given command type and
        /// column types.
        /// </summary>
        public static DynamicObjectCollection ExecuteDynamicObject(Context ctx, string strSQL, IDataEntityType type = null,
            IDictionary<string, Type> colTypes = null, CommandType cmdtype = CommandType.Text, params SqlParam[] paramList)
        {
            return Run((conn, tran) =>
            {
                using (var cmd = Command(conn, tran, strSQL, paramList))
                using (var reader = cmd.ExecuteReader())
                {
                    return ToDynamicObjects(reader);
                }
            });
        }

        internal static DynamicObjectCollection ToDynamicObjects(IDataReader reader)
        {
            var dt = new DynamicObjectType("QueryResult");
            for (int i = 0; i < reader.FieldCount; i++)
            {
                dt.RegisterSimpleProperty(reader.GetName(i), reader.GetFieldType(i) ?? typeof(object));
            }
            var rows = new DynamicObjectCollection(dt, null);
            while (reader.Read())
            {
                var row = new DynamicObject(dt);
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    row[dt.Properties[i]] = ReadValue(reader, i);
                }
                rows.Add(row);
            }
            return rows;
        }

        internal static object ReadValue(IDataReader reader, int i)
        {
            if (reader.IsDBNull(i)) return null;
            try { return reader.GetValue(i); }
            catch (FormatException) { return reader.GetString(i); }
        }

        public static DataSet ExecuteDataSet(Context ctx, string strSQL)
        {
            return ExecuteDataSet(ctx, strSQL, null);
        }

        public static DataSet ExecuteDataSet(Context ctx, string strSQL, List<SqlParam> paramList)
        {
            return Run((conn, tran) =>
            {
                using (var cmd = Command(conn, tran, strSQL, paramList))
                using (var adapter = new SqliteDataAdapter(cmd))
                {
                    var ds = new DataSet();
                    adapter.Fill(ds);
                    return ds;
                }
            });
        }

        public static IDataReader ExecuteReader(Context ctx, string strSQL)
        {
            return ExecuteReader(ctx, strSQL, null, CommandType.Text);
        }

        public static IDataReader ExecuteReader(Context ctx, string strSQL, List<SqlParam> paramList)
        {
            return ExecuteReader(ctx, strSQL, paramList, CommandType.Text);
        }

        /// <summary>
        /// This stub ignores cmdtype and always runs the text as SQL, unlike the real method, which
        /// passes the command type on to the command.
        /// </summary>
        public static IDataReader ExecuteReader(Context ctx, string strSQL, List<SqlParam> paramList, CommandType cmdtype)
        {
            var scope = KDTransactionScope.Ambient;
            if (scope != null) return Command(scope.Connection, scope.Transaction, strSQL, paramList).ExecuteReader();
            var conn = Open();
            return Command(conn, null, strSQL, paramList).ExecuteReader(CommandBehavior.CloseConnection);
        }

        /// <summary>把 DataTable 的行写入同名表（先执行建表语句）。</summary>
        public static void BulkCopy(Context ctx, string createSql, DataTable dt)
        {
            if (!string.IsNullOrWhiteSpace(createSql)) Execute(ctx, createSql);
            BulkCopy(ctx, dt);
        }

        public static void BulkCopy(Context ctx, DataTable dt)
        {
            var cols = dt.Columns.Cast<DataColumn>().ToList();
            var sql = string.Format("INSERT INTO {0} ({1}) VALUES ({2})", dt.TableName,
                string.Join(", ", cols.Select(c => c.ColumnName)), string.Join(", ", cols.Select((c, i) => "@p" + i)));
            var cmds = dt.Rows.Cast<DataRow>()
                .Select(r => new SqlObject(sql, cols.Select((c, i) => new SqlParam("@p" + i, KDDbType.Object, r[c] is DBNull ? null : r[c])).ToList()))
                .ToList();
            ExecuteBatch(ctx, cmds);
        }

        public static void BulkInserts(Context ctx, string insertSql, string createSql, DataTable dt)
        {
            if (!string.IsNullOrWhiteSpace(createSql)) Execute(ctx, createSql);
            if (!string.IsNullOrWhiteSpace(insertSql)) Execute(ctx, insertSql);
            if (dt != null) BulkCopy(ctx, dt);
        }

        public static void BulkInserts(Context ctx, DataTable dt)
        {
            BulkCopy(ctx, dt);
        }
    }

    /// <summary>事务范围：同一线程内的嵌套范围共用一个连接与事务，最外层 Complete 后提交。</summary>
    public class KDTransactionScope : IDisposable
    {
        [ThreadStatic]
        private static KDTransactionScope _ambient;

        internal static KDTransactionScope Ambient => _ambient;

        private readonly KDTransactionScope _outer;
        private readonly bool _owner;
        private bool _completed;

        internal SqliteConnection Connection { get; private set; }
        internal SqliteTransaction Transaction { get; private set; }

        public KDTransactionScope(TransactionScopeOption option)
        {
            _outer = _ambient;
            if (_outer != null && option == TransactionScopeOption.Required)
            {
                Connection = _outer.Connection;
                Transaction = _outer.Transaction;
            }
            else
            {
                _owner = true;
                Connection = DBUtils.Open();
                Transaction = Connection.BeginTransaction();
            }
            _ambient = this;
        }

        public void Complete()
        {
            _completed = true;
        }

        public void Dispose()
        {
            _ambient = _outer;
            if (_owner)
            {
                if (_completed && !_aborted) Transaction.Commit(); else Transaction.Rollback();
                Connection.Dispose();
            }
            else if (!_completed || _aborted)
            {
                _outer._aborted = true;
            }
        }

        private bool _aborted;
    }
}
