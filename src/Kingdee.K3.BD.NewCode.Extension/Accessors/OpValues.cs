/*
 * Three choices, numbered 0 to 2: Value, Id and Number.
 */
namespace Kingdee.K3.BD.NewCode.Extension.Accessors {
    public enum OpValues {
        Value = 0,
        Id,
        Number,
    }
}
