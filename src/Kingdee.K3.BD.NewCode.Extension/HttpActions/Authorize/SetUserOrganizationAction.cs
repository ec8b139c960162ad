/*
 * Defines an HTTP action, limited by HttpAccess to the Debug role, that switches the session's
 * current organization to one chosen by id. The id must be among the organizations that
 * PermissionServiceHelper returns for the user; otherwise the action fails and leaves the session
 * unchanged.
 */
using System.Linq;
using BOS = Kingdee.BOS;
using Kingdee.K3.BD.NewCode.Core.Web;
using Svc = Kingdee.BOS.ServiceFacade.KDServiceFx;

namespace Kingdee.K3.BD.NewCode.Extension.HttpActions.Authorize
{
    [HttpAction("setUserOrganization",desc: "设置上下文用户组织机构")]
    [HttpAccess(HttpRoles.Debug)]
    public class SetUserOrganizationAction
    {
        private readonly IRequestContext Request;

        public SetUserOrganizationAction(IRequestContext request)
        {
            this.Request = request;
        }

        public ReturnResult Invoke(Param param)
        {

            var appCtx = (Request.Context as Svc.KDServiceContext).Session.AppContext;

            // Only organizations visible to this user's context are candidates, e.g. OrgId 100 is
            // accepted only if GetUserOrg returns an entry with Id 100.
            var org = BOS.ServiceHelper.PermissionServiceHelper.GetUserOrg(appCtx)
              .FirstOrDefault(p => p.Id == param.OrgId);

            if (org == null)
            {
                return ReturnResult.Fail($"组织ID【{param.OrgId}】不存在".Loc());
            }

            // Replaces the whole OrganizationInfo on the session's AppContext, copying only id,
            // name, accounting type and function ids from the matched organization.
            appCtx.CurrentOrganizationInfo = new BOS.OrganizationInfo
            {
                ID = org.Id,
                Name = org.Name,
                AcctOrgType = org.AcctOrgType,
                FunctionIds=org.FunctionIds,
            };

            return ReturnResult.Successful();
        }

        public class Param
        {
            public long OrgId { get; set; }
        }
    }
}
