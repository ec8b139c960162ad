/*
 * Combinable flags; MustInput_InvokeAction sets both bits, giving the value 3.
 */
using System;

namespace Kingdee.K3.BD.NewCode.Extension.Accessors {
    [Flags]
    public enum OpActions {
        Null = 0,
        MustInput = 0x01,
        InvokeAction = 0x02,
        MustInput_InvokeAction = 0x01 | 0x02
    }
}
