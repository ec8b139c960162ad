/*
 * Public login by application id and secret. Invoke requires accountId, username, appId and
 * appSecret, and sets localeId to 2052 when it is zero. It passes the five values to
 * AuthService.LoginByAppSecret. Only LoginResultType.Success yields an empty successful result;
 * any other outcome fails with the service's message.
 */
using Kingdee.K3.BD.NewCode.Core.Diagnostics;
using Kingdee.K3.BD.NewCode.Core.Utils;
using Kingdee.K3.BD.NewCode.Core.Web;
using Kingdee.BOS.Authentication;
using Kingdee.BOS.ServiceFacade.KDServiceFx;
using Kingdee.BOS.WebApi.ServicesStub;

namespace Kingdee.K3.BD.NewCode.Extension.HttpActions.Authorize
{
    /// <summary>
    /// 登陆
    /// </summary>
    [HttpActionAttribute("loginByAppSecret", "登陆")]
    [HttpAccessAttribute(HttpRoles.PUBLIC)]
    public class LoginByAppSecretAction
    {
        private IRequestContext Request;


        public LoginByAppSecretAction(IRequestContext request)
        {
            this.Request = request;
        }

        public ReturnResult Invoke(Param parm)
        {
            Assert.ArgumentNotNull(parm, "parm");
            Assert.ArgumentNotNullOrWhiteSpace(parm.accountId, "accountId");
            Assert.ArgumentNotNullOrWhiteSpace(parm.username, "username");
            Assert.ArgumentNotNullOrWhiteSpace(parm.appId, "appId");
            Assert.ArgumentNotNullOrWhiteSpace(parm.appSecret, "appSecret");
            // A zero localeId means none was supplied. For example, a body without localeId logs
            // in with 2052.
            if (parm.localeId == 0) parm.localeId = 2052;

            var service = new AuthService(Request.Context as KDServiceContext);

            // The argument order must match LoginByAppSecret: account, user, app id, app secret,
            // locale.
            var ret = service.LoginByAppSecret(parm.accountId, parm.username, parm.appId, parm.appSecret, parm.localeId);

            // 登陆成功
            if (ret.LoginResultType == LoginResultType.Success)
            {

                return ReturnResult.Successful();
            }

            return ReturnResult.Fail(ret.Message);
        }

        /// <summary>
        /// Request body. All string fields are required by the asserts in Invoke.
        /// </summary>
        public class Param
        {
            public string accountId { get; set; }

            public string username { get; set; }

            public string appId { get; set; }

            public string appSecret { get; set; }

            public int localeId { get; set; }
        }

    }
}
