/*
 * Adapts MssqlResolver to the KSql data layer. Temporary table names come from KSql, commands are
 * SqlObject instances with a SqlParam list, and parameters are added through KUtil. Dropping a
 * table is not written as SQL text. It is queued as a KSqlAction at LEVEL_DROPTABLE in the
 * compiled script.
 */
using Kingdee.K3.BD.NewCode.Core.Txtact;
using Kingdee.K3.BD.NewCode.Core.Txtact.Internal;
using Kingdee.K3.BD.NewCode.Core.Utils;
using Kingdee.BOS.App.Data;
using Kingdee.BOS;
using System.Collections.Generic;

namespace Kingdee.K3.BD.NewCode.Extension.Txtact
{
    public class KSqlResolver : MssqlResolver
    {

        private TxtactCompiled Compile;


        public override void Resolver(TxtactCompiled compile)
        {
            // The compiled script is kept so DropTableTranslate can append to its Translater.
            // Resolver must therefore set it before base.Resolver invokes the overrides.
            this.Compile = compile;
            base.Resolver(compile);
        }

        protected override string TableNameGenerator(TxtactContext context, PlaceHolderVariable variable)
        {
            return KSql.CreateTemporaryTableName((context as KSqlContext).Context);
        }

        protected override string DropTableTranslate(TxtactContext context, string name)
        {
            // 通过中转站调用KSql的方式来删除临时表。
            var action = KSqlAction.Creator((ctx) =>
            {
                KSql.DropTable(ctx, name);
                return null;
            });
            Compile.Translater.Add(LEVEL_DROPTABLE, action);
            // An empty string keeps a drop statement out of the SQL text, because the queued
            // action performs the drop. The name is captured by the closure.
            return string.Empty;
        }

        protected override object DbCommandCreator(TxtactContext context, string sql)
        {
            return new SqlObject(sql, new List<SqlParam>());
        }

        protected override void DbParameterCreator(TxtactContext context, object cmd, string name, object value)
        {
            KUtil.Add((cmd as SqlObject).Param, name, value);
        }
    }
}
