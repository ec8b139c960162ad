/*
 * Adapts the BOS KDTransactionScope, opened with TransactionScopeOption.Required, to
 * ITransactionScope. Complete and Dispose forward to it directly.
 */
using System.Transactions;
using Kingdee.BOS.App.Data;
using Kingdee.K3.BD.NewCode.Core.Web;

namespace Kingdee.K3.BD.NewCode.Extension.Web
{
    public class KDTransactionScope : ITransactionScope
    {

        private Kingdee.BOS.App.Data.KDTransactionScope scope;

        public KDTransactionScope()
        {
            scope = new Kingdee.BOS.App.Data.KDTransactionScope(TransactionScopeOption.Required);
        }

        public void Complete()
        {
            scope.Complete();
        }

        public void Dispose()
        {
            scope.Dispose();
        }

    }
}
