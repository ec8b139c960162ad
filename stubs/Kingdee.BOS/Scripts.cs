// Stand-in for the Kingdee K3 Cloud host: column types and reader values, INSERT scripts of a table's rows, and
// running the <MetaData> XML of a metadata file (upsert of one row of its table).
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.BOS.App.Data
{
    public static partial class DBUtils
    {
        /// <summary>列的类型名，providerType 为 System.Data.DbType 的值。</summary>
        public static string GetColumnType(int providerType, DatabaseType dbType)
        {
            switch ((DbType)providerType)
            {
                case DbType.AnsiString: return "VARCHAR";
                case DbType.String: return "NVARCHAR";
                case DbType.AnsiStringFixedLength: return "CHAR";
                case DbType.StringFixedLength: return "NCHAR";
                case DbType.Int16: case DbType.Byte: return "SMALLINT";
                case DbType.Int32: return "INT";
                case DbType.Int64: return "BIGINT";
                case DbType.Decimal: case DbType.Currency: case DbType.VarNumeric: return "DECIMAL";
                case DbType.Double: case DbType.Single: return "FLOAT";
                case DbType.Date: case DbType.DateTime: case DbType.DateTime2: return "DATETIME";
                case DbType.Binary: return "VARBINARY";
                case DbType.Boolean: return "BIT";
                default: return "NVARCHAR";
            }
        }
    }

    public static class DBReaderUtils
    {
        public static T GetValue<T>(IDataReader reader, string name)
        {
            var value = reader[name];
            if (value == null || value is DBNull) return default(T);
            if (value is T) return (T)value;
            return (T)Convert.ChangeType(value, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T), CultureInfo.InvariantCulture);
        }
    }
}

namespace Kingdee.BOS.Util
{
    public static class ObjectUtils
    {
        public static bool IsNullOrEmptyOrWhiteSpace(this object value)
        {
            return value == null || value is DBNull || string.IsNullOrWhiteSpace(value.ToString());
        }
    }
}

namespace Kingdee.BOS.ServiceHelper
{
    public enum ParseMetaDataFileType { Auto, Dym, Dymx }

    public static class SQLScriptServiceHelper
    {
        /// <summary>表中各行的 INSERT 语句，键为行号。</summary>
        public static Dictionary<string, string> GenInsertSQLScript(Context ctx, string dbType, string tableName, string filter, string orderBy,
            string groupBy, string selectFields, List<SqlParam> paramList)
        {
            var sql = string.Format("SELECT {0} FROM {1}", string.IsNullOrWhiteSpace(selectFields) ? "*" : selectFields, tableName);
            if (!string.IsNullOrWhiteSpace(filter)) sql += " WHERE " + filter;
            if (!string.IsNullOrWhiteSpace(orderBy)) sql += " ORDER BY " + orderBy;
            var result = new Dictionary<string, string>();
            var rows = DBUtils.ExecuteDynamicObject(ctx, sql, null, null, CommandType.Text, (paramList ?? new List<SqlParam>()).ToArray());
            foreach (var row in rows)
            {
                var columns = row.DynamicObjectType.Properties.ToList();
                result[(result.Count + 1).ToString()] = string.Format("INSERT INTO {0} ({1}) VALUES ({2});", tableName,
                    string.Join(", ", columns.Select(p => p.Name)), string.Join(", ", columns.Select(p => Literal(row[p]))));
            }
            return result;
        }

        private static string Literal(object value)
        {
            if (value == null || value is DBNull) return "NULL";
            if (value is DateTime) return "{ts'" + ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss") + "'}";
            if (value is string) return "N'" + ((string)value).Replace("'", "''") + "'";
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }

    public static class DataCenterService
    {
        /// <summary>执行元数据文件的 &lt;MetaData&gt;：按 TablePK 删除后插入 SQLData 的列，XmlData 的列为其 XML。</summary>
        public static bool DoParseAndRunScript(Context ctx, string extension, string script, out string error, ParseMetaDataFileType type,
            bool isUpgrade, object option, string packageId)
        {
            error = string.Empty;
            try
            {
                var root = XElement.Parse(script);
                var table = (string)root.Attribute("TableName");
                var keys = root.Element("TablePK").Elements("Column").ToDictionary(p => (string)p.Attribute("Name"), p => (object)(string)p.Attribute("Value"));
                var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                foreach (var column in root.Element("SQLData").Element("Comment").Elements()) values[column.Name.LocalName] = column.Value;
                foreach (var xml in root.Elements("XmlData"))
                {
                    values[(string)xml.Attribute("ColName")] = string.Concat(xml.Element("Comment").Elements().Select(p => p.ToString()));
                }
                foreach (var key in keys) values[key.Key] = key.Value;
                using (var scope = new KDTransactionScope(System.Transactions.TransactionScopeOption.Required))
                {
                    DBUtils.Execute(ctx, string.Format("DELETE FROM {0} WHERE {1}", table, string.Join(" AND ", keys.Keys.Select((k, i) => k + " = @k" + i))),
                        keys.Values.Select((v, i) => new SqlParam("@k" + i, KDDbType.String, v)).ToList());
                    BusinessDataServiceHelper.Insert(ctx, table, values);
                    scope.Complete();
                }
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }
    }
}
