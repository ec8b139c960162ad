/*
 * Wraps a delegate over the BOS Context so that code can sit in a compiled script's Translater
 * next to SQL commands, where KSqlExecutor runs it. Invoke returns null when the delegate is null.
 */
using Kingdee.BOS;
using System;

namespace Kingdee.K3.BD.NewCode.Extension.Txtact
{
    public class KSqlAction
    {
        /// <summary>
        /// 中转集合构造器
        /// </summary>
        private Func<Context, object> Action;

        public KSqlAction(Func<Context, object> action)
        {
            this.Action = action;
        }

        /// <summary>
        /// 执行操作
        /// </summary>
        public object Invoke(Context context)
        {
            if (Action != null)
            {
                return Action(context);
            }
            return null;
        }

        /// <summary>
        /// Shorthand factory used when building deferred actions, as KSqlResolver does for dropping
        /// temporary tables.
        /// </summary>
        public static KSqlAction Creator(Func<Context, object> action)
        {
            return new KSqlAction(action);
        }
    }
}
