/*
 * Tests StorageNetwork and the accounting helpers for removal, restore and transfer.
 * StorageNetwork pools local and remote IInventorySource containers, and FakeSource scripts the
 * inventory faults. A withdrawal takes from the anchor first, then from other local sources, then
 * from remote ones. When something goes wrong after items were taken, it restores what it removed
 * and throws an exception that names the kind of fault.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace GK2.ZombieLogistics.Tests
{
    /// <summary>
    /// A pool source holding berries that can be told to fail in the ways a game inventory can.
    /// </summary>
    internal sealed class FakeSource : IInventorySource
    {
        /// <summary>
        /// The only item this source stocks; GetCount reports 0 for any other id.
        /// </summary>
        internal int Berries;
        /// <summary>
        /// RemoveItems takes up to count + Extra, so a positive value removes more than was asked.
        /// </summary>
        internal int Extra;
        /// <summary>
        /// The removal still happens, but the result carries a Failure.
        /// </summary>
        internal bool FailAfterRemove;
        /// <summary>
        /// RestoreItems then reports nothing restored and leaves Berries unchanged.
        /// </summary>
        internal bool RestoreFails;
        /// <summary>
        /// Copied into every removal result.
        /// </summary>
        internal bool CountUnknown;

        internal FakeSource(string id, float distance, int berries)
        {
            ContainerId = id;
            Distance = distance;
            Berries = berries;
        }

        public string ContainerId { get; }
        public string ZoneId { get { return "zone"; } }
        public bool IsCurrentZone { get { return true; } }
        public float Distance { get; }

        public int GetCount(string itemId)
        {
            return itemId == "berry" ? Berries : 0;
        }

        public RemoveItemsResult RemoveItems(string itemId, int count)
        {
            // Capped by stock. With 3 berries, asking 2 with Extra 1 removes 3.
            int taken = Math.Min(Berries, count + Extra);
            Berries -= taken;
            RemoveItemsResult result = new RemoveItemsResult { RemovedCount = taken, CountUnknown = CountUnknown };
            result.Items.Add(new Item(itemId, taken));
            result.Failure = FailAfterRemove ? new InvalidOperationException("remove failed") : null;
            return result;
        }

        public RestoreItemsResult RestoreItems(List<Item> items)
        {
            RestoreItemsResult result = new RestoreItemsResult();
            if (!RestoreFails)
            {
                result.RestoredCount = items.Sum(item => item.Count);
                Berries += result.RestoredCount;
            }
            return result;
        }

        public int Remove(string itemId, int count)
        {
            return RemoveItems(itemId, count).RemovedCount;
        }

        public void Restore(string itemId, int count)
        {
            RestoreItems(new List<Item> { new Item(itemId, count) });
        }
    }

    public sealed class NetworkTests
    {
        /// <summary>
        /// Wraps the fakes as IInventorySource lists. The ids in excluded are left out by container
        /// id.
        /// </summary>
        private static StorageNetwork Network(IEnumerable<FakeSource> local, IEnumerable<FakeSource> remote, params string[] excluded)
        {
            return new StorageNetwork(local.Cast<IInventorySource>().ToList(), remote.Cast<IInventorySource>().ToList(), new HashSet<string>(excluded));
        }

        [Fact]
        public void Anchor_is_the_nearest_local_source_that_no_list_excludes()
        {
            FakeSource far = new FakeSource("far", 5f, 0);
            FakeSource near = new FakeSource("near", 2f, 0);
            // Near (at distance 2) is excluded, and remote (at 1) is not local, so far (at 5)
            // becomes the anchor. The per-call set excludes more ids, and once far is excluded too
            // no anchor remains.
            StorageNetwork network = Network(new[] { far, near }, new[] { new FakeSource("remote", 1f, 0) }, "near");

            Assert.Same(far, network.SelectAnchor(0f, 0f, null));
            Assert.Null(network.SelectAnchor(0f, 0f, new HashSet<string> { "far" }));
        }

        [Fact]
        public void Totals_count_a_source_in_both_lists_once_and_leave_excluded_ones_out()
        {
            FakeSource shared = new FakeSource("shared", 1f, 3);
            // Shared appears in both lists but counts once, giving 3. The excluded source's 4 are
            // ignored, so 4 cannot be supplied.
            StorageNetwork network = Network(new[] { shared, new FakeSource("excluded", 1f, 4) }, new[] { shared }, "excluded");

            Assert.Equal(3, network.GetTotal("berry"));
            Assert.False(network.CanSupply("berry", 4));
        }

        [Fact]
        public void Withdrawal_takes_the_anchor_first_then_local_then_remote_sources()
        {
            FakeSource first = new FakeSource("first", 3f, 3);
            FakeSource anchor = new FakeSource("anchor", 1f, 3);
            FakeSource remote = new FakeSource("remote", 9f, 5);
            // First is listed before the anchor, but the anchor is still drained first.
            StorageNetwork network = Network(new[] { first, anchor }, new[] { remote });

            // For 7 berries: 3 from the anchor, 3 from first and 1 from remote, which leaves
            // remote at 4.
            WithdrawalResult result = network.TryWithdraw("berry", 7, anchor, null);

            Assert.True(result.Success);
            Assert.Equal(new[] { "anchor:3", "first:3", "remote:1" }, result.Lines.Select(line => line.Source.ContainerId + ":" + line.Count));
            Assert.Equal(4, remote.Berries);
        }

        [Fact]
        public void Withdrawal_beyond_the_pool_takes_nothing_and_throws_nothing()
        {
            FakeSource source = new FakeSource("source", 1f, 3);

            // Asking 4 from a pool of 3 fails up front, and the stock is left as it was.
            WithdrawalResult result = Network(new[] { source }, new FakeSource[0]).TryWithdraw("berry", 4, source, null);

            Assert.False(result.Success);
            Assert.Equal(3, source.Berries);
        }

        /// <summary>
        /// The pool holds 8 in total, but the filter refuses rejected's 5, so "short" can only take
        /// 3 of 5. "failure" and "extra" (3 taken for 2 asked) are restored to 3. "restore fails"
        /// leaves 0 and raises a rollback error. An unknown count also leaves 0, so nothing was put
        /// back.
        /// </summary>
        [Theory]
        [InlineData("short", typeof(WithdrawalMutationException), 3)]
        [InlineData("failure", typeof(WithdrawalMutationException), 3)]
        [InlineData("extra", typeof(WithdrawalMutationException), 3)]
        [InlineData("restore fails", typeof(WithdrawalRollbackException), 0)]
        [InlineData("count unknown", typeof(WithdrawalMutationUnknownException), 0)]
        public void A_withdrawal_that_fails_after_taking_rolls_back_and_says_so(string fault, Type thrown, int left)
        {
            FakeSource first = new FakeSource("first", 1f, 3)
            {
                FailAfterRemove = fault == "failure" || fault == "restore fails",
                RestoreFails = fault == "restore fails",
                CountUnknown = fault == "count unknown",
                Extra = fault == "extra" ? 1 : 0
            };
            FakeSource rejected = new FakeSource("rejected", 2f, 5);
            StorageNetwork network = Network(new[] { first, rejected }, new FakeSource[0]);

            // The predicate refuses rejected, so its 5 are never touched.
            Assert.Throws(thrown, () => network.TryWithdraw("berry", fault == "extra" ? 2 : 5, first, source => source != rejected));

            Assert.Equal(left, first.Berries);
            Assert.Equal(5, rejected.Berries);
        }

        [Fact]
        public void Partial_rollback_skips_what_was_transferred_newest_line_first()
        {
            FakeSource a = new FakeSource("a", 1f, 3);
            FakeSource b = new FakeSource("b", 2f, 4);
            StorageNetwork network = Network(new[] { a, b }, new FakeSource[0]);
            // Takes a:3 and then b:4.
            WithdrawalResult result = network.TryWithdraw("berry", 7, a, null);

            // The 5 already transferred are charged to the newest line first. That covers all 4 of
            // b's and 1 of a's, so only 2 go back to a.
            RollbackResult rollback = network.RollbackPartial(result, new Dictionary<string, int> { { "berry", 5 } });

            Assert.True(rollback.Complete);
            Assert.Equal(new[] { 2, 0 }, new[] { a.Berries, b.Berries });
            Assert.Empty(result.Lines);
        }

        [Fact]
        public void Removal_accounting_trusts_the_count_without_a_list_and_flags_a_list_that_disagrees()
        {
            // Counts of 10 and 7 with no item list give 3 removed, and that is trusted. A list
            // reporting 2 disagrees, so the result is marked unknown and carries a failure. A
            // thrown failure yields no items.
            RemoveItemsResult counted = InventoryRemovalAccounting.Resolve("berry", 10, 7, null, null);
            RemoveItemsResult disagreeing = InventoryRemovalAccounting.Resolve("berry", 10, 7, new List<Item> { new Item("berry", 2) }, null);
            RemoveItemsResult failed = InventoryRemovalAccounting.Resolve("berry", 5, 5, new List<Item>(), new InvalidOperationException());

            Assert.Equal(3, counted.Items.Single().Count);
            Assert.False(counted.CountUnknown);
            Assert.True(disagreeing.CountUnknown);
            Assert.NotNull(disagreeing.Failure);
            Assert.Empty(failed.Items);
            Assert.NotNull(failed.Failure);
        }

        [Fact]
        public void Restore_credits_the_rise_up_to_the_expected_count_and_keeps_failures()
        {
            int count = 2;
            Dictionary<string, int> expected = new Dictionary<string, int> { { "berry", 5 }, { "", 9 } };

            // The count rises from 2 to 8, a rise of 6, which is capped at the expected 5. The
            // entry with an empty id adds nothing to ExpectedCount.
            RestoreItemsResult restored = InventoryRestore.Apply(expected, id => count, () => count = 8);
            // The action raises the count by 1 and then throws. The 1 is still credited, and the
            // failure is kept.
            RestoreItemsResult failed = InventoryRestore.Apply(expected, id => count, () => { count++; throw new InvalidOperationException(); });
            // An unreadable count marks the result CountUnknown.
            RestoreItemsResult unreadable = InventoryRestore.Apply(expected, id => { throw new InvalidOperationException(); }, () => { });

            Assert.Equal(new[] { 5, 5 }, new[] { restored.ExpectedCount, restored.RestoredCount });
            Assert.Equal(1, failed.RestoredCount);
            Assert.NotNull(failed.Failure);
            Assert.True(unreadable.CountUnknown);
        }

        [Fact]
        public void Transfer_reports_what_arrived_capped_at_the_amount_asked()
        {
            int count = 1;
            Dictionary<string, int> asked = new Dictionary<string, int> { { "berry", 3 } };

            // A rise from 1 to 5 is 4, capped at the 3 asked, so the transfer is complete. A rise
            // of 1 is partial.
            InventoryTransferResult full = InventoryTransfer.Apply(asked, id => count, () => count = 5);
            InventoryTransferResult partial = InventoryTransfer.Apply(asked, id => count, () => count += 1);

            Assert.True(full.Complete);
            Assert.Equal(3, full.Added["berry"]);
            Assert.False(partial.Complete);
            Assert.Equal(1, partial.Added["berry"]);
        }
    }
}
