// Stand-in for the Kingdee K3 Cloud host (Kingdee.BOS): the session context and the SQL value types.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Kingdee.BOS
{
    public enum DatabaseType { MS_SQL_Server, Oracle, SQLite }

    public class OrganizationInfo
    {
        public long ID { get; set; }
        public string Name { get; set; }
        public string FunctionIds { get; set; }
        public string AcctOrgType { get; set; }
    }

    /// <summary>宿主的会话上下文：用户、数据中心（DBId 即 SQLite 库中的数据中心行）、语言与当前组织。</summary>
    public class Context
    {
        public Context()
        {
            UserLocale = new CultureInfo(2052);
            CurrentOrganizationInfo = new OrganizationInfo();
            DatabaseType = DatabaseType.SQLite;
        }

        public string SessionId { get; set; }
        public long UserId { get; set; }
        public string UserName { get; set; }
        public string DBId { get; set; }
        public string DataCenterName { get; set; }
        public DatabaseType DatabaseType { get; set; }
        public CultureInfo UserLocale { get; set; }
        public OrganizationInfo CurrentOrganizationInfo { get; set; }
        public string CallerName { get; set; }
        public object CallStack { get; set; }
        public object ClientInfo { get; set; }
        public object ClientType { get; set; }
        public string ComputerName { get; set; }
        public string ConsoleFormId { get; set; }
        public string ConsolePageId { get; set; }
        public string CreateContextGuid { get; set; }
        public string CurrentServerName { get; set; }
        public object CurrentUserTimeZone { get; set; }
        public string CustomName { get; set; }
        public object DatabaseCategory { get; set; }
        public string DisplayVersion { get; set; }
        public object EntryRole { get; set; }
        public string GateWayIp { get; set; }
        public string GDCID { get; set; }
        public string IpAddress { get; set; }
        public bool IsCH_ZH_AutoTrans { get; set; }
        public bool IsMultiOrg { get; set; }
        public bool IsStartTimeZoneTransfer { get; set; }
        public string KDPassportId { get; set; }
        public object LightApp { get; set; }
        public object LogDBContext { get; set; }
        public string LogDbId { get; set; }
        public string LoginName { get; set; }
        public CultureInfo LogLocale { get; set; }
        public string ModuleName { get; set; }
        public string NetCtrlMonitorIDForDataCenterM { get; set; }
        public string QueryDBId { get; set; }
        public object Region { get; set; }
        public string Salt { get; set; }
        public string ServerUrl { get; set; }
        public object ServiceType { get; set; }
        public object SysLanguages { get; set; }
        public object SystemTimeZone { get; set; }
        public string TenantId { get; set; }
        public object TransIsolationLevel { get; set; }
        public object UseLanguages { get; set; }
        public object UserAuthenticationMethod { get; set; }
        public string UserEmail { get; set; }
        public object UserLoginType { get; set; }
        public string UserPhone { get; set; }
        public string UserToken { get; set; }
        public string UserTransactionId { get; set; }
        public object UserX509Certificate { get; set; }
        public object WeiboAuthInfo { get; set; }
    }

    /// <summary>成员取 System.Data.DbType 同名成员的值（KUtil 在两者间强制转换）。</summary>
    public enum KDDbType
    {
        AnsiString = 0, Binary = 1, Byte = 2, Boolean = 3, Currency = 4, Date = 5, DateTime = 6, Decimal = 7,
        Double = 8, Guid = 9, Int16 = 10, Int32 = 11, Int64 = 12, Object = 13, SByte = 14, Single = 15,
        String = 16, Time = 17, UInt16 = 18, UInt32 = 19, UInt64 = 20, VarNumeric = 21, AnsiStringFixedLength = 22,
        StringFixedLength = 23, Xml = 25, DateTime2 = 26, DateTimeOffset = 27
    }

    public class SqlParam
    {
        public SqlParam(string name, KDDbType type, object value)
        {
            Name = name; DbType = type; Value = value;
        }

        public string Name { get; set; }
        public KDDbType DbType { get; set; }
        public object Value { get; set; }
    }

    public class SqlObject
    {
        public SqlObject(string sql, List<SqlParam> param)
        {
            Sql = sql; Param = param ?? new List<SqlParam>();
        }

        public string Sql { get; set; }
        public List<SqlParam> Param { get; set; }
    }

    public class KDException : Exception
    {
        public KDException(string code, string message) : base(message) { Code = code; }
        public string Code { get; private set; }
    }
}
