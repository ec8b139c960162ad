/*
 * Gives get-or-create lookup of services by exact, case-sensitive name: get returns the first
 * match in Items, or else appends a new ExtService and returns that.
 */
using Kingdee.K3.BD.NewCode.Core;
using System.Linq;

namespace Kingdee.K3.BD.NewCode.Extension.Configurations.Web
{
    public class ExtServiceContainer : BaseContainer<ExtService>
    {
        public ExtService get(string name)
        {
            var ret = Items.FirstOrDefault(p => p.name == name);
            if (ret == null)
            {
                ret = new ExtService(name);
                Items.Add(ret);
            }
            return ret;
        }
    }
}
