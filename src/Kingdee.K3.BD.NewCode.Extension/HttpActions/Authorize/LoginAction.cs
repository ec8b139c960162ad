/*
 * Public password login. Invoke first checks the required fields and fills in defaults, then
 * builds a LoginInfo and validates it through UserService. If the result is Success or
 * IsAlwaysOnline and the environment uses the Kingdee license, the user's barcode license is
 * checked, except for a loginType 2 login. The LoginResultType is then mapped to a success
 * message, a localized failure message or the service's own message.
 */
using Kingdee.K3.BD.NewCode.Core.Diagnostics;
using Kingdee.K3.BD.NewCode.Core.Utils;
using Kingdee.K3.BD.NewCode.Core.Web;
using Kingdee.BOS.Authentication;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceFacade.KDServiceFx;
using Kingdee.BOS.ServiceFacade.ServicesStub.User;
using Kingdee.BOS.VerificationHelper;
using System;
using System.Web;

namespace Kingdee.K3.BD.NewCode.Extension.HttpActions.Authorize
{
    /// <summary>
    /// 登陆
    /// </summary>
    [HttpActionAttribute("login", "登陆")]
    [HttpAccessAttribute(HttpRoles.PUBLIC)]
    public class LoginAction
    {
        private readonly HttpService Service;
        private readonly IRequestContext Request;

        public LoginAction(HttpService service, IRequestContext request)
        {
            Service = service ?? throw new ArgumentNullException("service");
            Request = request ?? throw new ArgumentNullException("request");
        }

        public ReturnResult Invoke(Param parm)
        {
            Assert.ArgumentNotNull(parm, "parm");
            Assert.ArgumentNotNullOrWhiteSpace(parm.accountId, "accountId");
            Assert.ArgumentNotNullOrWhiteSpace(parm.username, "username");
            Assert.ArgumentNotNullOrWhiteSpace(parm.password, "password");
            // Zero means the field was not sent. localeId falls back to 2052 and loginType falls
            // back to 1.
            if (parm.localeId == 0) parm.localeId = 2052;
            if (parm.loginType == 0) parm.loginType = 1;

            var service = new UserService(Request.Context as KDServiceContext);

            // KickoutFlag is set to 1, and the password is marked as not yet encrypted, so the
            // plain value from the request goes to the service as sent.
            var loginInfo = new LoginInfo
            {
                AcctID = parm.accountId,
                Username = parm.username,
                Password = parm.password,
                Lcid = parm.localeId,
                KickoutFlag = 1,
                AuthenticateType = AuthenticationType.Security,
                PasswordIsEncrypted = false,
            };
            loginInfo.ClientInfo = new ClientInfo
            {
                ClientType = ClientType.KIS7,
            };
            // Only loginType 2 maps to LoginType.ALWAYS. The default value 1, and any other value,
            // map to LoginType.DEFAULT.
            loginInfo.LoginType = parm.loginType == 2 ? LoginType.ALWAYS : LoginType.DEFAULT;
            // The LoginResultType of the returned result drives every branch below.
            var ret = service.ValidateLoginInfo(string.Empty, loginInfo);

            // 检查许可版本。
            if ((ret.LoginResultType == LoginResultType.Success || ret.LoginResultType == LoginResultType.IsAlwaysOnline) 
                && Service.Environments.IsUseKingdeeLicense())
            {
                // The context is read from the request session after validation; its UserName is
                // the user whose license is checked.
                var ctx = (Request.Context as KDServiceContext).Session.AppContext;
                if (parm.loginType == 2)
                {
                    // 占线不需要检查
                }
                else if (!LicenseVerifier.IsHaveBarcodeLicense(ctx, ctx.UserName))
                {
                    // This return comes before the success branches. A login that validated as
                    // Success still fails here if the user has no barcode license.
                    return ReturnResult.Fail(ResManager.LoadKDString("您没有移动条码的license，请联系管理员", "2bafd06dd7a74411", SubSystemType.PUR));
                }
            }

            // 登陆成功
            if (ret.LoginResultType == LoginResultType.Success)
            {
                return ReturnResult.Successful(ResManager.LoadKDString("登陆成功!", "254602d01a3c4ced", SubSystemType.PUR));
            }

            // 许可方面问题
            if (ret.LoginResultType == LoginResultType.IsAlwaysOnline)
            {
                // IsAlwaysOnline counts as a success, with the service's message appended to the
                // localized success text.
                return ReturnResult.Successful(ResManager.LoadKDString("登陆成功!", "254602d01a3c4ced", SubSystemType.PUR) + ret.Message);
            }
            else if (ret.LoginResultType == LoginResultType.Activate)
            {
                return ReturnResult.Fail(ResManager.LoadKDString("请先在Cloud客户端激活账号!", "e75f4a1c6e1b46f9", SubSystemType.PUR));
            }

            // Every other result type fails with the message from the validation service.
            return ReturnResult.Fail(ret.Message);
        }




        /// <summary>
        /// Request body for login. Its zero-valued integer fields are replaced with defaults in
        /// Invoke.
        /// </summary>
        public class Param
        {
            public string accountId { get; set; }

            public string username { get; set; }

            public string password { get; set; }

            public int localeId { get; set; }

            /// <summary>
            /// 1:登录状态下排斥登陆,2:强制登录时，将人设置为占线
            /// </summary>
            public int loginType { get; set; }
        }
    }
}
