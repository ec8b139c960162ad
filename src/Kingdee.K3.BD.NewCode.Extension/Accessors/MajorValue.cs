/*
 * Names the three value kinds that MajorParamAdapter tells apart by prefix.
 */
namespace Kingdee.K3.BD.NewCode.Extension.Accessors
{
    internal enum MajorValue
    {
        Const,
        Script,
        Json,
    }
}
