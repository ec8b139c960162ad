/*
 * Pairs a service name with its own action-name container, which starts empty and is filled
 * through actions.add.
 */
using Kingdee.K3.BD.NewCode.Core;

namespace Kingdee.K3.BD.NewCode.Extension.Configurations.Web
{
    public class ExtService
    {
        public string name { get; }
        public ExtActionContainer actions { get; }
        public ExtService(string name)
        {
            this.name = name;
            this.actions = new ExtActionContainer();
        }
    }
}
