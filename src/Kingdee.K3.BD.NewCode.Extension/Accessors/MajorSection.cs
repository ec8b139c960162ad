/*
 * Parameter sections; only GR and SC have adapters in MajorParamAccessor.
 */
namespace Kingdee.K3.BD.NewCode.Extension.Accessors
{
    public enum MajorSection
	{
        GR = 1,
        SC = 2,
        PT = 3
    }
}
