/*
 * Request user filled from the BOS session by KDRequestContextProvider. Its setters are internal
 * to this assembly.
 */
using Kingdee.K3.BD.NewCode.Core.Web;

namespace Kingdee.K3.BD.NewCode.Extension.Web
{
    public class KDUser : IRequestUser
    {
        public long ID { get; internal set; }

        public string Name { get; internal set; }

        public HttpRoles Role { get; internal set; }
    }
}
