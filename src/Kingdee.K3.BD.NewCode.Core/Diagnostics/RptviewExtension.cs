/*
 * Declares Print overloads for a DynamicObject, a DynamicObjectCollection, a SqlParam list and a
 * single SqlParam. Each has an empty body and is marked Conditional("DEBUG"), so the compiler
 * drops calls to them, including evaluation of their arguments, unless the calling code defines
 * DEBUG.
 */
using kd = Kingdee.BOS;
using ko = Kingdee.BOS.Orm;
using System.Diagnostics;
using System.Collections.Generic;

namespace Kingdee.K3.BD.NewCode.Core.Diagnostics
{
    public class RptviewExtension
    {
        [Conditional("DEBUG")]
        public static void Print(string section, string message, ko.DataEntity.DynamicObject data)
        {
        }

        [Conditional("DEBUG")]
        public static void Print(string section, string message, ko.DataEntity.DynamicObjectCollection data)
        {
        }

 

        [Conditional("DEBUG")]
        public static void Print(string section, string message, List<kd.SqlParam> parms)
        {
        }

        [Conditional("DEBUG")]
        public static void Print(string section, string message, kd.SqlParam parm)
        {
        }

 
    }
}
