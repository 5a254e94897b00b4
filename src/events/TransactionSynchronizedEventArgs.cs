using System;
using evranex.com.magic.vo;

namespace evranex.com.magic.events
{
    /// <summary>An analytics transaction has reached the server.</summary>
    public class TransactionSynchronizedEventArgs : EventArgs
    {
        public TransactionSynchronizedEventArgs(TinCanTransaction objTransaction)
        {
            Transaction = objTransaction;
        }

        /// <summary>The synchronized transaction.</summary>
        public TinCanTransaction Transaction { get; private set; }
    }
}
