/*
 * Runs a compiled script by walking its Translater entries. A SqlObject is run as a query, a
 * KSqlAction is invoked and a DataTable is bulk-copied. The protected virtual hooks let subclasses
 * change how each kind is executed.
 */
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.K3.BD.NewCode.Core.Txtact;

using Kingdee.K3.BD.NewCode.Core.Utils;
using System;
using System.Data;

namespace Kingdee.K3.BD.NewCode.Extension.Txtact
{
    public class KSqlExecutor : ITxtactExecutor
    {
        /// <summary>
        /// 执行SQL语句。
        /// </summary>
        /// <param name="compile">SQL语句。</param>
        public object Execute(TxtactCompiled compile)
        {
            // Only the last non-null result is kept. For example, a query returning rows A, then
            // an action returning null, then a query returning rows B gives B.
            object result = null;
            // The compiled script's context must be a KSqlContext. Otherwise _context is null and
            // the hooks fail when they read its Context.
            var _context = compile.Context as KSqlContext;
            foreach (var item in compile.Translater)
                if (item is SqlObject)
                {
                    var temp = ExecuteCommand(_context, item as SqlObject);
                    if (temp != null)
                    {
                        result = temp;
                    }

                }
                else if (item is KSqlAction)
                {
                    var temp = ExecuteAction(_context, item as KSqlAction);
                    if (temp != null)
                    {
                        result = temp;
                    }
                }
                else if (item is DataTable)
                {
                    // Bulk copies yield no value and never replace result.
                    ExecuteBulkCopy(_context, item as DataTable);
                }
                else
                    throw new InvalidOperationException();
            return result;
        }


        protected virtual object ExecuteCommand(KSqlContext context, SqlObject cmd)
        {
            return KSql.ExecuteDynamicObject(context.Context, cmd.Sql, cmd.Param);
        }

        protected virtual void ExecuteBulkCopy(KSqlContext context, DataTable data)
        {
            KSql.BulkCopy(context.Context, data);
        }

        protected virtual object ExecuteAction(KSqlContext context, KSqlAction action)
        {
            return action.Invoke(context.Context);
        }
    }
}
