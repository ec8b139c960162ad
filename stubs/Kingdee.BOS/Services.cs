// Stand-in for the Kingdee K3 Cloud host: database services, resources, the host's log and operation results.
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.BOS.ServiceHelper
{
    public static class DBServiceHelper
    {
        public static IEnumerable<long> GetSequenceInt64(Context ctx, string key, int count)
        {
            using (var scope = new KDTransactionScope(System.Transactions.TransactionScopeOption.Required))
            {
                var param = new List<SqlParam> { new SqlParam("@key", KDDbType.String, key) };
                var last = Math.Max(100000L, DBUtils.ExecuteScalar<long>(ctx, "SELECT FVALUE FROM T_BAS_SEQUENCE WHERE FKEY = @key", 0L, param.ToArray()));
                param.Add(new SqlParam("@value", KDDbType.Int64, last + count));
                DBUtils.Execute(ctx, "INSERT OR REPLACE INTO T_BAS_SEQUENCE (FKEY, FVALUE) VALUES (@key, @value)", param);
                scope.Complete();
                return Enumerable.Range(1, count).Select(i => last + i).ToList();
            }
        }

        public static IEnumerable<int> GetSequenceInt32(Context ctx, string key, int count)
        {
            return GetSequenceInt64(ctx, key, count).Select(p => (int)p).ToList();
        }

        public static IEnumerable<string> GetSequenceString(Context ctx, int count)
        {
            return Enumerable.Range(0, count).Select(i => Guid.NewGuid().ToString("N")).ToList();
        }

        public static bool IsExistTable(Context ctx, string tableName)
        {
            return DBUtils.ExecuteScalar<long>(ctx, "SELECT COUNT(1) FROM sqlite_master WHERE type = 'table' AND name = @name COLLATE NOCASE", 0L,
                new SqlParam("@name", KDDbType.String, tableName)) > 0;
        }

        public static bool IsExistView(Context ctx, string viewName)
        {
            return DBUtils.ExecuteScalar<long>(ctx, "SELECT COUNT(1) FROM sqlite_master WHERE type = 'view' AND name = @name COLLATE NOCASE", 0L,
                new SqlParam("@name", KDDbType.String, viewName)) > 0;
        }

        public static bool IsExistTableField(Context ctx, string tableName, string fieldName)
        {
            return DBUtils.ExecuteScalar<long>(ctx, "SELECT COUNT(1) FROM pragma_table_info(@table) WHERE name = @name COLLATE NOCASE", 0L,
                new SqlParam("@table", KDDbType.String, tableName), new SqlParam("@name", KDDbType.String, fieldName)) > 0;
        }

        public static string CreateTemporaryTableName(Context ctx)
        {
            return CreateTemporaryTableName(ctx, 1)[0];
        }

        /// <summary>临时表名登记在 T_BAS_TEMPORARYTABLENAME，按会话回收。</summary>
        public static string[] CreateTemporaryTableName(Context ctx, int count)
        {
            var names = Enumerable.Range(0, count).Select(i => "TMP" + Guid.NewGuid().ToString("N").Substring(0, 25).ToUpper()).ToArray();
            foreach (var name in names)
            {
                DBUtils.Execute(ctx, "INSERT INTO T_BAS_TEMPORARYTABLENAME (FTABLENAME, FSESSIONID) VALUES (@name, @session)", new List<SqlParam>
                {
                    new SqlParam("@name", KDDbType.String, name), new SqlParam("@session", KDDbType.String, ctx.SessionId ?? "")
                });
            }
            return names;
        }

        public static bool DeleteTemporaryTableName(Context ctx)
        {
            var names = DBUtils.ExecuteDynamicObject(ctx, "SELECT FTABLENAME FROM T_BAS_TEMPORARYTABLENAME WHERE FSESSIONID = @session",
                null, null, System.Data.CommandType.Text, new SqlParam("@session", KDDbType.String, ctx.SessionId ?? ""));
            return DeleteTemporaryTableName(ctx, names.Select(p => (string)p["FTABLENAME"]).ToArray());
        }

        public static bool DeleteTemporaryTableName(Context ctx, string[] tableNames)
        {
            DropTable(ctx, new HashSet<string>(tableNames));
            return true;
        }

        public static void DropTable(Context ctx, HashSet<string> tableNames)
        {
            foreach (var name in tableNames)
            {
                DBUtils.Execute(ctx, "DROP TABLE IF EXISTS " + name);
                DBUtils.Execute(ctx, "DELETE FROM T_BAS_TEMPORARYTABLENAME WHERE FTABLENAME = @name", new List<SqlParam> { new SqlParam("@name", KDDbType.String, name) });
            }
        }
    }
}

namespace Kingdee.BOS.Resource
{
    public enum SubSystemType { BOS, BASE, PUR, SCM, SAL, STK }

    /// <summary>多语言资源：替身只有中文，按原文返回。</summary>
    public static class ResManager
    {
        public static string LoadKDString(string chsText, string resourceId, string subSystemId, params object[] args)
        {
            // resourceId and subSystemId are ignored in this stub and no translation is looked up,
            // unlike the host, which uses them to load the text for the user's language.
            return args != null && args.Length > 0 ? string.Format(chsText, args) : chsText;
        }

        public static string LoadKDString(string chsText, string resourceId, SubSystemType subSystem, params object[] args)
        {
            return LoadKDString(chsText, resourceId, subSystem.ToString(), args);
        }
    }
}

namespace Kingdee.BOS.Log
{
    /// <summary>宿主日志：写到标准错误。</summary>
    public static class Logger
    {
        public static void Debug(string section, string message) => Write("debug", section, message, null);
        public static void Info(string section, string message) => Write("info", section, message, null);
        public static void Error(string section, string message, Exception e) => Write("error", section, message, e);

        private static void Write(string level, string section, string message, Exception e)
        {
            Console.Error.WriteLine("{0:yyyy-MM-dd HH:mm:ss} [{1}] {2} - {3}{4}", DateTime.Now, level, section, message, e == null ? "" : " " + e.Message);
        }
    }
}

namespace Kingdee.BOS.Orm
{
    /// <summary>操作选项：一组命名变量。</summary>
    public class OperateOption
    {
        public Dictionary<string, object> Variables { get; } = new Dictionary<string, object>();

        public static OperateOption Create() => new OperateOption();

        public void SetVariableValue(string key, object value) => Variables[key] = value;

        public bool TryGetVariableValue<T>(string key, out T value)
        {
            value = default(T);
            if (!Variables.TryGetValue(key, out object v) || !(v is T)) return false;
            value = (T)v;
            return true;
        }
    }
}

namespace Kingdee.BOS.Core.Interaction
{
    using Kingdee.BOS.Orm;

    public static class InteractionOptionExtensions
    {
        private const string FLAG = "InteractionFlag";
        private const string IGNORE = "IgnoreInteractionFlag";

        /// <summary>已经交互过的标识。</summary>
        public static HashSet<string> GetInteractionFlag(this OperateOption option)
        {
            if (!option.TryGetVariableValue(FLAG, out HashSet<string> flags))
            {
                flags = new HashSet<string>();
                option.SetVariableValue(FLAG, flags);
            }
            return flags;
        }

        public static void SetIgnoreInteractionFlag(this OperateOption option, bool value) => option.SetVariableValue(IGNORE, value);
    }

    public class InteractionContext
    {
        public OperateOption Option { get; set; } = OperateOption.Create();
        public string SimpleMessage { get; set; }
    }
}

namespace Kingdee.BOS.Core.DynamicForm
{
    using Kingdee.BOS.Core.Interaction;

    public class OperateResult
    {
        public object PKValue { get; set; }
        public string Number { get; set; }
        public bool SuccessStatus { get; set; }
        public string Message { get; set; }
        public string Name { get; set; }
    }

    public class OperateResultCollection : List<OperateResult>
    {
        public IEnumerable<OperateResult> GetFailResult() => this.Where(p => !p.SuccessStatus).ToList();
    }

    public class ValidationErrorInfo
    {
        public string Message { get; set; }
        public object BillPKID { get; set; }
    }

    public interface IOperationResult
    {
        bool IsSuccess { get; set; }
        bool IsShowMessage { get; set; }
        OperateResultCollection OperateResult { get; }
        List<ValidationErrorInfo> ValidationErrors { get; }
        DynamicObject[] SuccessDataEnity { get; set; }
        InteractionContext InteractionContext { get; set; }
        void MergeValidateErrors();
    }

    public class OperationResult : IOperationResult
    {
        public bool IsSuccess { get; set; } = true;
        public bool IsShowMessage { get; set; } = true;
        public OperateResultCollection OperateResult { get; } = new OperateResultCollection();
        public List<ValidationErrorInfo> ValidationErrors { get; } = new List<ValidationErrorInfo>();
        public DynamicObject[] SuccessDataEnity { get; set; } = new DynamicObject[0];
        public InteractionContext InteractionContext { get; set; }

        /// <summary>把校验错误并入操作结果。</summary>
        public void MergeValidateErrors()
        {
            foreach (var e in ValidationErrors)
            {
                OperateResult.Add(new OperateResult { PKValue = e.BillPKID, SuccessStatus = false, Message = e.Message });
            }
            ValidationErrors.Clear();
        }
    }
}
