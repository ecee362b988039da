/*
 * Result and exception types for undoing a storage withdrawal. RollbackResult reports whether
 * every line was restored. The three exceptions distinguish a rollback that left items behind, a
 * mutation that was fully rolled back, and a mutation whose extent could not be read.
 */
using System;
using System.Collections.Generic;

namespace GK2.ZombieLogistics
{
    internal sealed class RollbackResult
    {
        internal bool Complete;
        internal Exception Failure;
        /// <summary>
        /// Set when some restore could not be measured; StorageNetwork then reports Complete false
        /// even when Unrestored is empty.
        /// </summary>
        internal bool Unknown;
        internal readonly List<WithdrawalLine> Unrestored = new List<WithdrawalLine>();
    }

    internal sealed class WithdrawalRollbackException : Exception
    {
        internal readonly RollbackResult Rollback;

        /// <summary>
        /// The message names the original exception's type and text, and the original is also kept
        /// as the inner exception.
        /// </summary>
        internal WithdrawalRollbackException(Exception original, RollbackResult rollback)
            : base("Withdrawal rollback did not complete; original error: "
                + (original == null
                    ? "<none>"
                    : original.GetType().Name + ": " + original.Message), original)
        {
            // Never null, so handlers can read Rollback.Unrestored without a null check.
            Rollback = rollback ?? new RollbackResult();
        }
    }

    internal sealed class WithdrawalMutationException : Exception
    {
        internal WithdrawalMutationException(Exception original)
            : base("Withdrawal mutated inventory and the mutation was rolled back.", original)
        {
        }
    }

    internal sealed class WithdrawalMutationUnknownException : Exception
    {
        internal WithdrawalMutationUnknownException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
