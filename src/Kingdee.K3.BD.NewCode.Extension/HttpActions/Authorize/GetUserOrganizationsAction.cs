/*
 * Action "getUserOrganizations" needs the login role and returns the organizations the current
 * user is authorized for. It gets the user's organizations from PermissionServiceHelper and
 * projects each one to its Id, Number and Name.
 */
using Kingdee.BOS.Core.Permission;
using Kingdee.K3.BD.NewCode.Core.Utils;
using Kingdee.K3.BD.NewCode.Core.Web;
using Kingdee.BOS.ServiceFacade.KDServiceFx;
using Kingdee.BOS.ServiceHelper;
using System.Linq;

namespace Kingdee.K3.BD.NewCode.Extension.HttpActions.Authorize
{
    /// <summary>
    /// 获取用户授权组织机构
    /// </summary>
    [HttpActionAttribute("getUserOrganizations", "获取用户授权组织机构")]
    [HttpAccessAttribute(HttpRoles.LOGIN)]
    [HttpCacheAttribute(HttpCacheIsolations.Locale)]
    public class GetUserOrganizationsAction
    {
        private readonly IRequestContext Request;

        public GetUserOrganizationsAction(IRequestContext request)
        {
            Request = request;
        }

        public ReturnResult Invoke()
        {
            // The session's AppContext identifies the user. The request context must be a
            // KDServiceContext with a session, or this line throws NullReferenceException.
            var context = (Request.Context as KDServiceContext).Session.AppContext;
            var organizations = PermissionServiceHelper.GetUserOrg(context);
            return ReturnResult.Return(organizations.Select(p => new { p.Id, p.Number, p.Name }));
        }
    }
}
