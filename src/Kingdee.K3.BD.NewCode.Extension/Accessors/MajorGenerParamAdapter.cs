/*
 * Adapter for the GR section; lookup, caching and value decoding all come from MajorParamAdapter.
 */
using Kingdee.BOS;

namespace Kingdee.K3.BD.NewCode.Extension.Accessors {
    internal class MajorGenerParamAdapter : MajorParamAdapter {
        public MajorGenerParamAdapter(Context context) : base(context) { }

        public override MajorSection Section => MajorSection.GR;
    }
}
