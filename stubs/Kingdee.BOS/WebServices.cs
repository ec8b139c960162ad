// Stand-in for the Kingdee K3 Cloud host: the web session, login, data centres, organisations and the licence.
// Users, app secrets, data centres and organisations are rows of the host tables (host.sql) in the SQLite file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Authentication;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceFacade.KDServiceFx;

namespace Kingdee.BOS.ServiceFacade.KDServiceFx
{
    public class KDServiceSession
    {
        /// <summary>登录后的上下文，登录前为 null。</summary>
        public Context AppContext { get; set; }
    }

    /// <summary>宿主的服务上下文：一个会话。</summary>
    public class KDServiceContext
    {
        public KDServiceSession Session { get; } = new KDServiceSession();
    }
}

namespace Kingdee.BOS.Authentication
{
    public enum ClientType { WPF, Silverlight, Html, Mobile, KIS7 }
    public enum AuthenticationType { Security, PwdAuthentication }
    public enum LoginType { DEFAULT, ALWAYS }
    public enum LoginResultType { Failure, Success, IsAlwaysOnline, Activate }

    public class ClientInfo
    {
        public ClientType ClientType { get; set; }
    }

    public class LoginInfo
    {
        public string AcctID { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public int Lcid { get; set; }
        public int KickoutFlag { get; set; }
        public AuthenticationType AuthenticateType { get; set; }
        public bool PasswordIsEncrypted { get; set; }
        public ClientInfo ClientInfo { get; set; }
        public LoginType LoginType { get; set; }
    }

    public class LoginResult
    {
        public LoginResultType LoginResultType { get; set; }
        public string Message { get; set; }
        public Context Context { get; set; }
    }

    /// <summary>按主机表核对数据中心与用户，成功时在会话中放入新的上下文。</summary>
    internal static class HostLogin
    {
        internal static LoginResult Login(KDServiceContext service, string acctId, string username, int lcid, Func<DynamicObject, bool> check, string checkMessage)
        {
            var ctx = new Context();
            var dc = DBUtils.ExecuteDynamicObject(ctx, "SELECT FID, FNAME FROM T_BAS_DATACENTER WHERE FID = @id", null, null, System.Data.CommandType.Text,
                new SqlParam("@id", KDDbType.String, acctId)).FirstOrDefault();
            if (dc == null) return new LoginResult { Message = "数据中心不存在！" };
            var user = DBUtils.ExecuteDynamicObject(ctx, "SELECT FUSERID, FNAME, FPASSWORD, FFORBIDSTATUS FROM T_SEC_USER WHERE FNAME = @name", null, null,
                System.Data.CommandType.Text, new SqlParam("@name", KDDbType.String, username)).FirstOrDefault();
            if (user == null || !check(user)) return new LoginResult { Message = checkMessage };
            if (Convert.ToString(user["FFORBIDSTATUS"]) == "B") return new LoginResult { Message = "用户已禁用！" };
            ctx = new Context
            {
                SessionId = Guid.NewGuid().ToString("N"),
                UserId = Convert.ToInt64(user["FUSERID"]),
                UserName = Convert.ToString(user["FNAME"]),
                DBId = acctId,
                DataCenterName = Convert.ToString(dc["FNAME"]),
                UserLocale = new CultureInfo(lcid == 0 ? 2052 : lcid),
            };
            var org = Kingdee.BOS.ServiceHelper.PermissionServiceHelper.GetUserOrg(ctx).FirstOrDefault();
            if (org != null)
            {
                ctx.CurrentOrganizationInfo = new OrganizationInfo { ID = org.Id, Name = org.Name, AcctOrgType = org.AcctOrgType, FunctionIds = org.FunctionIds };
            }
            service.Session.AppContext = ctx;
            return new LoginResult { LoginResultType = LoginResultType.Success, Context = ctx };
        }
    }
}

namespace Kingdee.BOS.ServiceFacade.ServicesStub.User
{
    public class UserService
    {
        private readonly KDServiceContext _service;

        public UserService(KDServiceContext service)
        {
            _service = service;
        }

        /// <summary>用户名与密码登录（替身按明文比对 T_SEC_USER.FPASSWORD）。</summary>
        public LoginResult ValidateLoginInfo(string serverUrl, LoginInfo loginInfo)
        {
            return HostLogin.Login(_service, loginInfo.AcctID, loginInfo.Username, loginInfo.Lcid,
                user => Convert.ToString(user["FPASSWORD"]) == loginInfo.Password, "用户名或密码错误！");
        }
    }
}

namespace Kingdee.BOS.DataCenterInfo
{
    public class DataCenter
    {
        public string Id { get; set; }
        public string Number { get; set; }
        public string Name { get; set; }
        public DatabaseType DBType { get; set; }
        public string TenantId { get; set; }
    }
}

namespace Kingdee.BOS.BusinessEntity
{
    public class ServiceResult<T>
    {
        public bool Successful { get; set; }
        public string Message { get; set; }
        public T Result { get; set; }
    }
}

namespace Kingdee.BOS.WebApi.ServicesStub
{
    using Kingdee.BOS.BusinessEntity;
    using Kingdee.BOS.DataCenterInfo;

    public class AuthService
    {
        private readonly KDServiceContext _service;

        public AuthService(KDServiceContext service)
        {
            _service = service;
        }

        /// <summary>第三方应用登录：应用标识与密钥须在 T_SEC_APPSECRET 中，且属于该数据中心。</summary>
        public LoginResult LoginByAppSecret(string acctId, string username, string appId, string appSecret, int lcid)
        {
            var count = DBUtils.ExecuteScalar<long>(new Context(), "SELECT COUNT(1) FROM T_SEC_APPSECRET WHERE FAPPID = @app AND FAPPSECRET = @secret AND FDBID = @db", 0L,
                new SqlParam("@app", KDDbType.String, appId), new SqlParam("@secret", KDDbType.String, appSecret), new SqlParam("@db", KDDbType.String, acctId));
            if (count == 0) return new LoginResult { Message = "应用标识或密钥错误！" };
            return HostLogin.Login(_service, acctId, username, lcid, user => true, "用户不存在！");
        }

        public void Logout()
        {
            _service.Session.AppContext = null;
        }
    }

    public class MCService
    {
        public MCService(KDServiceContext service)
        {
        }

        public ServiceResult<List<DataCenter>> GetDataCenterList()
        {
            var rows = DBUtils.ExecuteDynamicObject(new Context(), "SELECT FID, FNUMBER, FNAME, FTENANTID FROM T_BAS_DATACENTER ORDER BY FNUMBER");
            // DBType is always SQLite in this stub, unlike the host, which reports each data
            // centre's own database type.
            return new ServiceResult<List<DataCenter>>
            {
                Successful = true,
                Result = rows.Select(p => new DataCenter
                {
                    Id = Convert.ToString(p["FID"]), Number = Convert.ToString(p["FNUMBER"]), Name = Convert.ToString(p["FNAME"]),
                    TenantId = Convert.ToString(p["FTENANTID"]), DBType = DatabaseType.SQLite,
                }).ToList(),
            };
        }
    }
}

namespace Kingdee.BOS.Core.Permission
{
    public class OrgInfo
    {
        public long Id { get; set; }
        public string Number { get; set; }
        public string Name { get; set; }
        public string AcctOrgType { get; set; }
        public string FunctionIds { get; set; }
    }
}

namespace Kingdee.BOS.ServiceHelper
{
    using Kingdee.BOS.Core.Permission;

    public static class PermissionServiceHelper
    {
        /// <summary>用户可用的组织（T_SEC_USERORG）。</summary>
        public static List<OrgInfo> GetUserOrg(Context ctx)
        {
            var rows = DBUtils.ExecuteDynamicObject(ctx, @"SELECT o.FORGID, o.FNUMBER, o.FNAME, o.FACCTORGTYPE, o.FORGFUNCTIONS FROM T_ORG_ORGANIZATIONS o
                INNER JOIN T_SEC_USERORG u ON u.FORGID = o.FORGID WHERE u.FUSERID = @user ORDER BY o.FNUMBER", null, null, System.Data.CommandType.Text,
                new SqlParam("@user", KDDbType.Int64, ctx.UserId));
            return rows.Select(p => new OrgInfo
            {
                Id = Convert.ToInt64(p["FORGID"]), Number = Convert.ToString(p["FNUMBER"]), Name = Convert.ToString(p["FNAME"]),
                AcctOrgType = Convert.ToString(p["FACCTORGTYPE"]), FunctionIds = Convert.ToString(p["FORGFUNCTIONS"]),
            }).ToList();
        }
    }
}

namespace Kingdee.BOS.VerificationHelper
{
    /// <summary>许可校验：替身总是拒绝。</summary>
    public static class LicenseVerifier
    {
        public static bool IsHaveBarcodeLicense(Context ctx, string userName)
        {
            return false;
        }

        /// <summary>
        /// Empty in this stub, so no licence is released, unlike the host, which gives back the
        /// user's barcode licence.
        /// </summary>
        public static void ReleaseBarcodeLicense(Context ctx, string userName)
        {
        }
    }
}

namespace Kingdee.BOS.Contracts
{
    public interface IDBService
    {
        IEnumerable<long> GetSequenceInt64(Context ctx, string key, int count);
    }
}

namespace Kingdee.BOS.App
{
    using Kingdee.BOS.Contracts;

    public static class ServiceHelper
    {
        private class DBService : IDBService
        {
            public IEnumerable<long> GetSequenceInt64(Context ctx, string key, int count) => Kingdee.BOS.ServiceHelper.DBServiceHelper.GetSequenceInt64(ctx, key, count);
        }

        public static T GetService<T>() where T : class
        {
            // IDBService is the only service this stub can resolve. Any other type throws
            // NotSupportedException, unlike the host, which resolves its registered service
            // interfaces.
            if (typeof(T) == typeof(IDBService)) return new DBService() as T;
            throw new NotSupportedException(typeof(T).FullName);
        }
    }
}
