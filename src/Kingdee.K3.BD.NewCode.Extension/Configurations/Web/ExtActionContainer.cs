/*
 * Holds the action names registered under one ExtService, and add passes each name straight to the
 * inherited Items collection.
 */
using Kingdee.K3.BD.NewCode.Core;
using Kingdee.K3.BD.NewCode.Core.DependencyInjection;
using Kingdee.K3.BD.NewCode.Core.Web;

namespace Kingdee.K3.BD.NewCode.Extension.Configurations.Web
{
    public class ExtActionContainer : BaseContainer<string>
    {
        public void add(string name)
        {
            Items.Add(name);
        }
    }
}
