/*
 * KDRequestContext adds nothing to the default request context. The provider builds the request
 * user from the BOS session. If the context is a KDServiceContext with a session and AppContext,
 * it sets a KDUser from the session's user id and name. Otherwise it defers to the default
 * parsing.
 */
using System.Web;
using Kingdee.BOS;
using Kingdee.BOS.ServiceFacade.KDServiceFx;
using Kingdee.K3.BD.NewCode.Core.Web;
using Kingdee.K3.BD.NewCode.Core.Web.Internal;

namespace Kingdee.K3.BD.NewCode.Extension.Web
{
    public class KDRequestContext : DefaultRequestContext
    {
    }

    public class KDRequestContextProvider : DefaultRequestContextProvider
    {
        private static readonly string Administrator = "Administrator";

        protected override void ParserUser(HttpService service, IRequestContext request)
        {
            if (!(request.Context is KDServiceContext _context) || _context.Session == null ||
                _context.Session.AppContext == null)
            {
                base.ParserUser(service, request);
                return;
            }

            var context = _context.Session.AppContext;

            var role = HttpRoles.DEFAULT;

            // The role is chosen only by user name. "Administrator", in any letter case, gets
            // ADMIN, and every other user gets DEFAULT.
            if (string.Equals(context.UserName, Administrator, System.StringComparison.OrdinalIgnoreCase))
            {
                role = HttpRoles.ADMIN;
            }

            var user = new KDUser {ID = context.UserId, Name = context.UserName, Role = role};

            request.User = user;
        }
    }
}
