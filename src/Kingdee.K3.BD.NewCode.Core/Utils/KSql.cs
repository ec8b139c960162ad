/*
 * Wraps DBUtils, DBServiceHelper and QueryServiceHelper calls so that each runs inside
 * Track.Tracket. The delegate fills the record's method name, command text and parameters only
 * when a record exists, then passes its arguments to the platform call and returns that call's
 * result unchanged. Calls that have no SQL text log a bracketed marker, such as <DropTable>,
 * followed by their arguments. Two paging helpers wrap a caller's query in a ROW_NUMBER window
 * before running it. Three *Cache helpers keep table, field and view existence results in the
 * KCache.Scoped container under prefixed keys, and reach the tracked check only on a miss.
 */
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.VerificationHelper;
using Kingdee.K3.BD.NewCode.Core.Cache;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;

namespace Kingdee.K3.BD.NewCode.Core.Utils
{
    /// <summary>
    /// 数据库常用操作
    /// </summary>
    public static partial class KSql
    {
        #region DBUtils

        /// <summary>
        /// 执行SQL命令
        /// </summary>
        /// <param name="context"></param>
        /// <param name="cmd">SQL命令</param>
        /// <returns></returns>
        public static int Execute(Context context, string cmd) => Track.Tracket(context, (Track track) =>
        {
            // The null check is needed because Track.Tracket passes null when no listener is
            // registered; the database call runs either way.
            if (track != null) { track.Method = "Execute"; track.Command = cmd; }
            return DBUtils.Execute(context, cmd);
        });

        /// <summary>
        /// 执行SQL命令
        /// </summary>
        /// <param name="context"></param>
        /// <param name="cmd">SQL命令</param>
        /// <param name="parms">SQL参数</param>
        /// <returns></returns>
        public static int Execute(Context context, string cmd, IEnumerable<SqlParam> parms) => Track.Tracket(context, (Track track) =>
        {
            // Parameters are written into the record before execution, so the PARAMS slot is
            // filled even if the call then throws.
            if (track != null) { track.Method = "Execute"; track.Command = cmd; track.Params = parms; }
            return DBUtils.Execute(context, cmd, parms);
        });

        /// <summary>
        /// 执行SQL命令，并返回第一行第一列的值
        /// </summary>
        /// <typeparam name="T">返回值类型</typeparam>
        /// <param name="context"></param>
        /// <param name="cmd">SQL命令</param>
        /// <param name="parms">SQL参数</param>
        /// <returns></returns>
        public static T ExecuteScalar<T>(Context context, string cmd, IEnumerable<SqlParam> parms) => Track.Tracket(context, (Track track) =>
        {
            if (track != null) { track.Method = "ExecuteScalar"; track.Command = cmd; track.Params = parms; }
            // With no defaultValue supplied, default(T) is passed, e.g. 0 for int or null for
            // string. parms must not be null, because ToArray throws ArgumentNullException on a
            // null sequence.
            return DBUtils.ExecuteScalar<T>(context, cmd, default(T), parms.ToArray());
        });

        /// <summary>
        /// 执行SQL命令，并返回第一行第一列的值
        /// </summary>
        /// <typeparam name="T">返回值类型</typeparam>
        /// <param name="context"></param>
        /// <param name="cmd">SQL命令</param>
        /// <param name="parms">SQL参数</param>
        /// <param name="defaultValue">默认返回值</param>
        /// <returns></returns>
        public static T ExecuteScalar<T>(Context context, string cmd, T defaultValue, IEnumerable<SqlParam> parms) => Track.Tracket(context, (Track track) =>
        {
            if (track != null) { track.Method = "ExecuteScalar"; track.Command = cmd; track.Params = parms; }
            // defaultValue is handed to DBUtils unchanged; it is not written into the record.
            return DBUtils.ExecuteScalar<T>(context, cmd, defaultValue, parms.ToArray());
        });

        /// <summary>
        /// 执行SQL命令，并返回第一行第一列的值
        /// </summary>
        /// <typeparam name="T">返回值类型</typeparam>
        /// <param name="context"></param>
        /// <param name="cmd">SQL命令</param>
        /// <returns></returns>
        public static T ExecuteScalar<T>(Context context, string cmd) => Track.Tracket(context, (Track track) =>
        {
            if (track != null) { track.Method = "ExecuteScalar"; track.Command = cmd; }
            // Uses the same default(T) fallback as the overload with parameters, and passes no
            // parameters.
            return DBUtils.ExecuteScalar<T>(context, cmd, default(T));
        });

        /// <summary>
        /// 执行SQL命令，并返回第一行第一列的值
        /// </summary>
        /// <typeparam name="T">返回值类型</typeparam>
        /// <param name="context"></param>
        /// <param name="cmd">SQL命令</param>
        /// <param name="defaultValue">默认返回值</param>
        /// <returns></returns>
        public static T ExecuteScalar<T>(Context context, string cmd, T defaultValue) => Track.Tracket(context, (Track track) =>
        {
            if (track != null) { track.Method = "ExecuteScalar"; track.Command = cmd; }
            return DBUtils.ExecuteScalar<T>(context, cmd, defaultValue);
        });

        /// <summary>
        /// 同步执行多条操作数据的SQL指令,使用事务执行数据库事务性操作。
        /// </summary>
        /// <param name="context"></param>
        /// <param name="cmds">要执行命令的数组，每一个数组代表一条命令</param>
        /// <returns></returns>
        public static int ExecuteBatch(Context context, List<string> cmds)
        {
            // Passes the list's own count as batchSize. A null list throws NullReferenceException
            // here, before any tracking starts.
            return ExecuteBatch(context, cmds, cmds.Count);
        }

        /// <summary>
        /// 同步执行多条操作数据的SQL指令,使用事务执行数据库事务性操作。
        /// </summary>
        /// <param name="context"></param>
        /// <param name="cmds">要执行命令的数组，每一个数组代表一条命令</param>
        /// <param name="batchSize"></param>
        /// <returns></returns>
        public static int ExecuteBatch(Context context, List<string> cmds, int batchSize) => Track.Tracket(context, (Track track) =>
        {
            // All statements are logged together as one block, separated by newlines.
            if (track != null) { track.Method = "ExecuteBatch"; track.Command = string.Join(Environment.NewLine, cmds); }
            return DBUtils.ExecuteBatch(context, cmds, batchSize);
        });

        /// <summary>
        /// 执行批量SQL
        /// </summary>
        /// <param name="context"></param>
        /// <param name="cmds"></param>
        /// <returns></returns>
        public static int ExecuteBatch(Context context, List<SqlObject> cmds) => Track.Tracket(context, (Track track) =>
        {
            if (track != null)
            {
                track.Method = "ExecuteBatch";
                if (cmds != null && cmds.Count > 0)
                {
                    // Each SqlObject goes through the appending Command and Params setters, so the
                    // record gathers one line per statement. A blank Sql or a null Param is
                    // skipped, so the n-th PARAMS line need not belong to the n-th command.
                    cmds.ForEach(p => { track.Command = p.Sql; track.Params = p.Param; });
                }
            }
            return DBUtils.ExecuteBatch(context, cmds);
        });

        /// <summary>
        /// 执行SQL命令
        /// </summary>
        /// <param name="context"></param>
        /// <param name="cmd">SQL命令</param>
        /// <returns></returns>
        public static DynamicObjectCollection ExecuteDynamicObject(Context context, string cmd) => Track.Tracket(context, (Track track) =>
        {
            if (track != null) { track.Method = "ExecuteDynamicObject"; track.Command = cmd; }
            // Rows come back as a DynamicObjectCollection, with no entity type or column type map
            // supplied.
            return DBUtils.ExecuteDynamicObject(context, cmd, (IDataEntityType)null, (IDictionary<string, Type>)null);
        });

        /// <summary>
        /// 执行SQL命令
        /// </summary>
        /// <param name="context"></param>
        /// <param name="cmd">SQL命令</param>
        /// <returns></returns>
        public static DynamicObjectCollection ExecutePageSearch(Context context, string cmd, int pageIndex, int pageSize, string order = "FID")
        {
            // The query is built before Tracket, so it exists whether or not a record is made.
            // pageIndex counts from 1: pageIndex 2 with pageSize 20 keeps ROW_ID_ 21 through 40. A
            // pageIndex of 0 or less gives a range ending at or below 0, so no rows come back.
            StringBuilder sql = new StringBuilder();

            // order is inserted as-is into ORDER BY and defaults to FID, so it must name a column
            // of the inner query's result. The generated ROW_ID_ column is returned alongside the
            // caller's columns.
            sql.AppendFormat("SELECT SPL_.* FROM (SELECT ROW_NUMBER() OVER(ORDER BY {0}) ROW_ID_, SEQ_.* FROM (", order);
            // cmd becomes a derived table aliased SEQ_, so it must be a complete SELECT that can
            // stand as a subquery.
            sql.Append(cmd);
            sql.AppendFormat(") SEQ_ ) SPL_ WHERE (ROW_ID_ BETWEEN {0} AND {1}) ", (pageIndex - 1) * pageSize + 1, pageIndex * pageSize);

            return Track.Tracket(context, (Track track) =>
            {
                // The record holds the wrapped paging SQL, not the caller's original cmd.
                if (track != null) { track.Method = "ExecutePageSearch"; track.Command = sql.ToString(); }
                return DBUtils.ExecuteDynamicObject(context, sql.ToString(), (IDataEntityType)null, (IDictionary<string, Type>)null);
            });
        }

        /// <summary>
        /// 执行SQL命令
        /// </summary>
        /// <param name="context"></param>
        /// <param name="cmd">SQL命令</param>
        /// <param name="parms">SQL参数</param>
        /// <returns></returns>
        public static DynamicObjectCollection ExecuteDynamicObject(Context context, string cmd, IEnumerable<SqlParam> parms) => Track.Tracket(context, (Track track) =>
        {
            if (track != null) { track.Method = "ExecuteDynamicObject"; track.Command = cmd; track.Params = parms; }
            // Always runs as CommandType.Text. The overload that takes a type is the one for other
            // command kinds. parms must not be null.
            return DBUtils.ExecuteDynamicObject(context, cmd, (IDataEntityType)null, (IDictionary<string, Type>)null, CommandType.Text, parms.ToArray());
        });

        /// <summary>
        /// 查询单据数据分页
        /// </summary>
        /// <param name="context"></param>
        /// <param name="cmd"></param>
        /// <param name="parms"></param>
        /// <param name="pageIndex"></param>
        /// <param name="pageSize"></param>
        /// <param name="order"></param>
        /// <returns></returns>
        public static DynamicObjectCollection ExecutePageSearch(Context context, string cmd, IEnumerable<SqlParam> parms, int pageIndex, int pageSize, string order = "FID")
        {
            // Same paging window as the overload without parameters. parms are bound to the
            // placeholders inside cmd and must not be null.
            StringBuilder sql = new StringBuilder();

            sql.AppendFormat("SELECT SPL_.* FROM (SELECT ROW_NUMBER() OVER(ORDER BY {0}) ROW_ID_, SEQ_.* FROM (", order);
            sql.Append(cmd);
            sql.AppendFormat(") SEQ_ ) SPL_ WHERE (ROW_ID_ BETWEEN {0} AND {1}) ", (pageIndex - 1) * pageSize + 1, pageIndex * pageSize);

            return Track.Tracket(context, (Track track) =>
            {
                if (track != null) { track.Method = "ExecutePageSearch"; track.Command = sql.ToString(); track.Params = parms; }
                return DBUtils.ExecuteDynamicObject(context, sql.ToString(), (IDataEntityType)null, (IDictionary<string, Type>)null, CommandType.Text, parms.ToArray());
            });
        }

        /// <summary>
        /// 执行SQL命令
        /// </summary>
        /// <param name="context"></param>
        /// <param name="cmd">SQL命令</param>
        /// <param name="type">Sql命令类型</param>
        /// <param name="parms">SQL参数</param>
        /// <returns></returns>
        public static DynamicObjectCollection ExecuteDynamicObject(Context context, string cmd, global::System.Data.CommandType type, IEnumerable<SqlParam> parms) => Track.Tracket(context, (Track track) =>
        {
            if (track != null) { track.Method = "ExecuteDynamicObject"; track.Command = cmd; track.Params = parms; }
            // The command type is passed through, so CommandType.StoredProcedure runs cmd as a
            // procedure name.
            return DBUtils.ExecuteDynamicObject(context, cmd, (IDataEntityType)null, (IDictionary<string, Type>)null, type, parms.ToArray());
        });

        /// <summary>
        /// 执行SQL命令
        /// </summary>
        /// <param name="context"></param>
        /// <param name="cmd">SQL命令</param>
        /// <returns></returns>
        public static DataSet ExecuteDataSet(Context context, string cmd) => Track.Tracket(context, (Track track) =>
        {
            if (track != null) { track.Method = "ExecuteDataSet"; track.Command = cmd; }
            return DBUtils.ExecuteDataSet(context, cmd);
        });

        /// <summary>
        /// 执行SQL命令
        /// </summary>
        /// <param name="context"></param>
        /// <param name="cmd">SQL命令</param>
        /// <param name="parms">SQL参数</param>
        ///<returns></returns>
        public static DataSet ExecuteDataSet(Context context, string cmd, IEnumerable<SqlParam> parms) => Track.Tracket(context, (Track track) =>
        {
            if (track != null) { track.Method = "ExecuteDataSet"; track.Command = cmd; track.Params = parms; }
            // The parameters are copied to a list for DBUtils; a null sequence throws
            // ArgumentNullException.
            return DBUtils.ExecuteDataSet(context, cmd, parms.ToList());
        });

        /// <summary>
        /// 执行SQL命令
        /// </summary>
        /// <param name="context"></param>
        /// <param name="cmd">SQL命令</param>
        /// <returns></returns>
        public static IDataReader ExecuteReader(Context context, string cmd) => Track.Tracket(context, (Track track) =>
        {
            if (track != null) { track.Method = "ExecuteReader"; track.Command = cmd; }
            // The record is closed and transmitted as soon as the reader is returned. USE_TIME
            // therefore covers opening the reader, not reading its rows, and nothing here disposes
            // the reader, so the caller must.
            return DBUtils.ExecuteReader(context, cmd);
        });

        /// <summary>
        /// 执行SQL命令
        /// </summary>
        /// <param name="context"></param>
        /// <param name="cmd">SQL命令</param>
        /// <param name="parms">SQL参数</param>
        ///<returns></returns>
        public static IDataReader ExecuteReader(Context context, string cmd, IEnumerable<SqlParam> parms) => Track.Tracket(context, (Track track) =>
        {
            if (track != null) { track.Method = "ExecuteReader"; track.Command = cmd; track.Params = parms; }
            return DBUtils.ExecuteReader(context, cmd, parms.ToList());
        });

        /// <summary>
        /// 执行SQL命令
        /// </summary>
        /// <param name="context"></param>
        /// <param name="cmd">SQL命令</param>
        /// <param name="type">Sql命令类型</param>
        /// <param name="parms">SQL参数</param>
        ///<returns></returns>
        public static IDataReader ExecuteReader(Context context, string cmd, global::System.Data.CommandType type, IEnumerable<SqlParam> parms) => Track.Tracket(context, (Track track) =>
        {
            if (track != null) { track.Method = "ExecuteReader"; track.Command = cmd; track.Params = parms; }
            // In this DBUtils overload the parameter list comes before the command type, the
            // reverse of the ExecuteDynamicObject order.
            return DBUtils.ExecuteReader(context, cmd, parms.ToList(), type);
        });

        /// <summary>
        /// 把指定的dt内所有数据复制到数据库指定表里面去
        /// </summary>
        /// <param name="context">当前环境上下文</param>
        /// <param name="createSql">创建表SQL</param>
        /// <param name="dt">要复制的数据集合</param>
        public static void BulkCopy(Context context, string createSql, DataTable dt) => Track.Tracket(context, (Track track) =>
        {
            // Only the table-creation SQL is logged; the DataTable's rows are not written into the
            // record.
            if (track != null) { track.Method = "BulkCopy"; track.Command = createSql; }
            DBUtils.BulkCopy(context, createSql, dt);
        });

        /// <summary>
        /// 把指定的dt内所有数据复制到数据库指定表里面去
        /// </summary>
        /// <param name="context">当前环境上下文</param>
        /// <param name="dt">要复制的数据集合</param>
        public static void BulkCopy(Context context, DataTable dt) => Track.Tracket(context, (Track track) =>
        {
            // No SQL text is available here, so a fixed marker fills the COMMAND slot.
            if (track != null) { track.Method = "BulkCopy"; track.Command = "<BulkCopy>"; }
            DBUtils.BulkCopy(context, dt);
        });

        /// <summary>
        /// 将DataTable数据插入数据库的特定表，并且以指定的SQL字符串中的总数出commit 。常用于从一个数据库表里复制数据到另一个数据库表中。
        /// </summary>
        /// <param name="context"></param>
        /// <param name="insertSql">插入数据的SQL</param>
        /// <param name="createSql">创建表的SQL</param>
        /// <param name="dt">源数据</param>
        public static void BulkInserts(Context context, string insertSql, string createSql, DataTable dt) => Track.Tracket(context, (Track track) =>
        {
            // The method label is BulkInsert for this BulkInserts wrapper. The creation SQL is
            // logged on the line before the insert SQL.
            if (track != null) { track.Method = "BulkInsert"; track.Command = createSql + Environment.NewLine + insertSql; }
            DBUtils.BulkInserts(context, insertSql, createSql, dt);
        });

        /// <summary>
        /// 将DataTable数据插入数据库的特定表，并且以指定的SQL字符串中的总数出commit 。常用于从一个数据库表里复制数据到另一个数据库表中。
        /// </summary>
        /// <param name="context"></param>
        /// <param name="dt"></param>
        public static void BulkInserts(Context context, DataTable dt) => Track.Tracket(context, (Track track) =>
        {
            // dt.TableName is read only when a record exists; the DataTable itself goes to DBUtils
            // unchanged.
            if (track != null) { track.Method = "BulkInsert"; track.Command = "<BulkInsert> " + dt.TableName; }
            DBUtils.BulkInserts(context, dt);
        });

        /// <summary>
        /// Fetches count values for the sequence named key. Key and count are logged as a marker
        /// line, since no SQL text is available.
        /// </summary>
        public static IEnumerable<long> GetSequenceInt64(Context context, string key, int count) => Track.Tracket(context, (Track track) =>
        {
            if (track != null) { track.Method = "GetSequenceInt64"; track.Command = "<GetSequenceInt64> " + key + ", " + count; }
            return DBServiceHelper.GetSequenceInt64(context, key, count);
        });

        /// <summary>
        /// Same as GetSequenceInt64 but with 32-bit values; the result is returned exactly as
        /// DBServiceHelper produces it.
        /// </summary>
        public static IEnumerable<int> GetSequenceInt32(Context context, string key, int count) => Track.Tracket(context, (Track track) =>
        {
            if (track != null) { track.Method = "GetSequenceInt32"; track.Command = "<GetSequenceInt32> " + key + ", " + count; }
            return DBServiceHelper.GetSequenceInt32(context, key, count);
        });

        /// <summary>
        /// No key is taken here; only the requested count appears in the marker.
        /// </summary>
        public static IEnumerable<string> GetSequenceString(Context context, int count) => Track.Tracket(context, (Track track) =>
        {
            if (track != null) { track.Method = "GetSequenceString"; track.Command = "<GetSequenceString> " + count; }
            return DBServiceHelper.GetSequenceString(context, count);
        });
        #endregion

        #region DBService
        /// <summary>
        /// 判断一个数据库表是否已经存在。
        /// </summary>
        /// <param name="context"></param>
        /// <param name="tableName"></param>
        /// <returns></returns>
        public static bool IsExistTable(Context context, string tableName) => Track.Tracket(context, (Track track) =>
        {
            // The check is tracked as a marker plus the table name. The *Cache variant below
            // avoids repeating it within one cache scope.
            if (track != null) { track.Method = "IsExistTable"; track.Command = "<IsExistTable> " + tableName; }
            return DBServiceHelper.IsExistTable(context, tableName);
        });

        /// <summary>
        /// 判断一个数据库表是否已经存在。
        /// </summary>
        /// <param name="context"></param>
        /// <param name="tableName"></param>
        /// <returns></returns>
        public static bool IsExistsTableCache(Context context, string tableName)
        {
            // Both true and false results are cached, so within one scoped container a table
            // created after a false check keeps reading as missing. The key is TABLE_EXISTS/
            // followed by the table name exactly as passed, so names that differ in case get
            // separate entries.
            CacheContainer cache = KCache.Scoped();
            string key = "TABLE_EXISTS/" + tableName;

            if (cache.Contains(key)) 
            { 
                return cache.Get<bool>(key); 
            }

            // Only a miss reaches the tracked IsExistTable, so cached hits produce no track
            // record.
            bool flag = IsExistTable(context, tableName);

            cache.Set(key, flag);

            return flag;
        }

        /// <summary>
        /// 判断是数据库中的表是否包含指定字段。
        /// </summary>
        /// <param name="context"></param>
        /// <param name="tableName"></param>
        /// <param name="fieldName"></param>
        /// <returns></returns>
        public static bool IsExistTableField(Context context, string tableName, string fieldName) => Track.Tracket(context, (Track track) =>
        {
            if (track != null) { track.Method = "IsExistTableField"; track.Command = "<IsExistTableField> " + tableName + "," + fieldName; }
            return DBServiceHelper.IsExistTableField(context, tableName, fieldName);
        });

        public static bool IsExistTableFieldCache(Context context, string tableName, string fieldName)
        {
            CacheContainer cache = KCache.Scoped();
            // The key joins table and field with slashes: table T1 and field F1 give
            // FIELD_EXISTS/T1/F1.
            string key = "FIELD_EXISTS/" + tableName + "/" + fieldName;

            if (cache.Contains(key)) 
            { 
                return cache.Get<bool>(key); 
            }

            // A false result is cached as well, so a field added later in the same scope is not
            // seen until the container is cleared.
            bool flag = IsExistTableField(context, tableName, fieldName);

            cache.Set(key, flag);

            return flag;
        }

        /// <summary>
        /// 判断一个数据库视图是否已经存在。
        /// </summary>
        /// <param name="context"></param>
        /// <param name="viewName"></param>
        /// <returns></returns>
        public static bool IsExistView(Context context, string viewName) => Track.Tracket(context, (Track track) =>
        {
            if (track != null) { track.Method = "IsExistView"; track.Command = "<IsExistView> " + viewName; }
            return DBServiceHelper.IsExistView(context, viewName);
        });

        /// <summary>
        /// 判断一个数据库视图是否已经存在。
        /// </summary>
        /// <param name="context"></param>
        /// <param name="viewName"></param>
        /// <returns></returns>
        public static bool IsExistViewCache(Context context, string viewName)
        {
            // Same pattern as the table check, under the VIEW_EXISTS/ prefix and with the same
            // caching of false results.
            CacheContainer cache = KCache.Scoped();
            string key = "VIEW_EXISTS/" + viewName;

            if (cache.Contains(key)) 
            { 
                return cache.Get<bool>(key); 
            }

            bool flag = IsExistView(context, viewName);

            cache.Set(key, flag);

            return flag;
        }

        /// <summary>
        /// 生成一个临时表名。
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public static string CreateTemporaryTableName(Context context) => Track.Tracket(context, (Track track) =>
        {
            if (track != null) { track.Method = "CreateTemporaryTableName"; track.Command = "<CreateTemporaryTableName>"; }
            return DBServiceHelper.CreateTemporaryTableName(context);
        });

        /// <summary>
        /// 生成指定个数的临时表
        /// </summary>
        /// <param name="context"></param>
        /// <param name="count">临时表个数</param>
        /// <returns></returns>
        public static string[] CreateTemporaryTableName(Context context, int count) => Track.Tracket(context, (Track track) =>
        {
            // The requested count is not written into the record; only the marker is.
            if (track != null) { track.Method = "CreateTemporaryTableName"; track.Command = "<CreateTemporaryTableName>"; }
            return DBServiceHelper.CreateTemporaryTableName(context, count);
        });

        /// <summary>
        /// 回收临时表名
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public static bool DeleteTemporaryTableName(Context context) => Track.Tracket(context, (Track track) =>
        {
            if (track != null) { track.Method = "DeleteTemporaryTableName"; track.Command = "<DeleteTemporaryTableName>"; }
            return DBServiceHelper.DeleteTemporaryTableName(context);
        });

        /// <summary>
        /// 根据表名回收指定的临时表名
        /// </summary>
        /// <param name="context"></param>
        /// <param name="tableName">需要删除的临时表名</param>
        /// <returns></returns>
        public static bool DeleteTemporaryTableName(Context context, string tableName) => Track.Tracket(context, (Track track) =>
        {
            if (track != null) { track.Method = "DeleteTemporaryTableName"; track.Command = "<DeleteTemporaryTableName> " + tableName; }
            // The single name is wrapped in a one-element array for DBServiceHelper.
            return DBServiceHelper.DeleteTemporaryTableName(context, new string[] { tableName });
        });

        /// <summary>
        /// 根据表名回收指定的临时表名
        /// </summary>
        /// <param name="context"></param>
        /// <param name="tableName">需要删除的临时表名</param>
        /// <returns></returns>
        public static bool DeleteTemporaryTableName(Context context, IEnumerable<string> tableName) => Track.Tracket(context, (Track track) =>
        {
            // The names are read once into an array, so the record and the call see the same list
            // even when the source is a lazy sequence. A null sequence throws
            // ArgumentNullException.
            string[] names = tableName.ToArray();
            if (track != null) { track.Method = "DeleteTemporaryTableName"; track.Command = "<DeleteTemporaryTableName> " + string.Join(",", names); }
            return DBServiceHelper.DeleteTemporaryTableName(context, names);
        });

        /// <summary>
        /// 删除数据库表。
        /// </summary>
        /// <param name="context"></param>
        /// <param name="tableName"></param>
        public static void DropTable(Context context, string tableName) => Track.Tracket(context, (Track track) =>
        {
            if (track != null) { track.Method = "DropTable"; track.Command = "<DropTable> " + tableName; }
            DBServiceHelper.DropTable(context, new HashSet<string>() { tableName });
        });

        /// <summary>
        /// 删除数据库表。
        /// </summary>
        /// <param name="context"></param>
        /// <param name="tableName"></param>
        public static void DropTable(Context context, IEnumerable<string> tableName) => Track.Tracket(context, (Track track) =>
        {
            // The HashSet drops duplicate names, so A, A, B becomes A, B in both the record and
            // the call. The default string comparer is case-sensitive, so names differing only in
            // case are both kept.
            HashSet<string> tables = new HashSet<string>(tableName);
            if (track != null) { track.Method = "DropTable"; track.Command = "<DropTable> " + string.Join(",", tables); }
            DBServiceHelper.DropTable(context, tables);
        });
        #endregion

        #region QueryServiceHelper
        /// <summary>
        /// 查询（更可靠）
        /// </summary>
        /// <param name="context"></param>
        /// <param name="query"></param>
        /// <returns></returns>
        public static DynamicObjectCollection GetDynamicObjectCollection(Context context, QueryBuilderParemeter query) => Track.Tracket(context, (Track track) =>
        {
            if (track != null)
            {
                track.Method = "GetDynamicObjectCollection";
                // Logs a readable summary of the query-builder input (selected field keys, form
                // id, filter and order clauses) rather than the SQL it produces. query and its
                // SelectItems are read only when a record exists.
                track.Command = string.Format(@"<QueryBuilderParemeter>
[SELECT] {0}
[FROM] {1}
[FILTER] {2}
[ORDER] {3}"
                    , string.Join(",", query.SelectItems.Select(p => p.Key)), query.FormId, query.FilterClauseWihtKey, query.OrderByClauseWihtKey);
            }
            return QueryServiceHelper.GetDynamicObjectCollection(context, query);
        });

        /// <summary>
        /// 查询（更可靠）
        /// </summary>
        /// <param name="context"></param>
        /// <param name="query"></param>
        /// <returns></returns>
        public static DynamicObjectCollection GetDynamicObjectCollection(Context context, QueryBuilderParemeter query, IEnumerable<SqlParam> parms) => Track.Tracket(context, (Track track) =>
        {
            if (track != null)
            {
                track.Method = "GetDynamicObjectCollection";
                track.Command = string.Format(@"<QueryBuilderParemeter>
[SELECT] {0}
[FROM] {1}
[FILTER] {2}
[ORDER] {3}"
                    , string.Join(",", query.SelectItems.Select(p => p.Key)), query.FormId, query.FilterClauseWihtKey, query.OrderByClauseWihtKey);
                track.Params = parms;
            }
            // The parameters are copied to a list for QueryServiceHelper; a null sequence throws
            // ArgumentNullException.
            return QueryServiceHelper.GetDynamicObjectCollection(context, query, parms.ToList());
        });
        #endregion
    }
}
