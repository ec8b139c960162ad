/*
 * Public logout. When the environment uses the Kingdee license, the current user's barcode license
 * is released first. AuthService.Logout is then called on the request's service context, and the
 * result is always a success when no exception is thrown.
 */
using Kingdee.K3.BD.NewCode.Core.Diagnostics;
using Kingdee.K3.BD.NewCode.Core.Web;
using Kingdee.BOS.ServiceFacade.KDServiceFx;
using Kingdee.BOS.WebApi.ServicesStub;
using System;
using Kingdee.K3.BD.NewCode.Core.Utils;
using Kingdee.BOS.VerificationHelper;

namespace Kingdee.K3.BD.NewCode.Extension.HttpActions.Authorize
{
    /// <summary>
    /// 注销
    /// </summary>
    [HttpActionAttribute("logout", "注销")]
    [HttpAccessAttribute(HttpRoles.PUBLIC)]
    public class LogoutAction
    {
        private HttpService Service;
        private IRequestContext Request;

        public LogoutAction(HttpService service, IRequestContext request)
        {
            Service = service ?? throw new ArgumentNullException("service");
            Request = request ?? throw new ArgumentNullException("request");
        }

        public ReturnResult Invoke()
        {
            if (Service.Environments.IsUseKingdeeLicense())
            {
                // Releasing the license first runs while the session's AppContext still supplies
                // the user name. This needs a KDServiceContext with a session.
                var ctx = (Request.Context as KDServiceContext).Session.AppContext;
                LicenseVerifier.ReleaseBarcodeLicense(ctx, ctx.UserName);
            }

            var service = new AuthService(Request.Context as KDServiceContext);

            service.Logout();

            return ReturnResult.Successful();
        }
    }
}
