/*
 * Public HTTP action registered as "getDataCenters" that returns the data center list. Invoke
 * builds an MCService from the request's KDServiceContext and asks it for the data centers. On
 * success, each entry becomes an anonymous object with DBType turned into a string, plus Id,
 * Number, Name and TenantId. On failure, the service's message is returned as a failed result.
 */
using Kingdee.K3.BD.NewCode.Core.Utils;
using Kingdee.K3.BD.NewCode.Core.Web;
using Kingdee.BOS.ServiceFacade.KDServiceFx;
using Kingdee.BOS.WebApi.ServicesStub;
using System.Linq;
using Kingdee.BOS.DataCenterInfo;
using Kingdee.BOS.BusinessEntity;

namespace Kingdee.K3.BD.NewCode.Extension.HttpActions.Authorize
{
    /// <summary>
    /// 获取数据中心和语言类型
    /// </summary>
    [HttpActionAttribute("getDataCenters", "获取数据中心和语言类型")]
    [HttpAccessAttribute(HttpRoles.PUBLIC)]
    [HttpCacheAttribute(HttpCacheIsolations.Locale)]
    public class GetDataCentersAction
    {
        private readonly IRequestContext Request;

        public GetDataCentersAction(IRequestContext request)
        {
            Request = request;
        }

        public ReturnResult Invoke()
        {
            var result = new MCService(Request.Context as KDServiceContext).GetDataCenterList();

            if (result.Successful)
            {
                // DBType is converted with ToString so the response carries the enum name, not its
                // number. The other four fields pass through unchanged.
                return ReturnResult.Return(

                    result.Result.Select(p => new { DBType = p.DBType.ToString(), p.Id, p.Number, p.Name, p.TenantId })

                );
            }

            return ReturnResult.Fail(result.Message);
        }
    }
}
