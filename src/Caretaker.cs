/*
 * Lets the caretaker zombie draw its delivery item from a storage network that spans all zones.
 * The order-search patch opens a caretaker scope around vanilla's order lookup. The availability
 * patch only takes over inside that scope, where it sums the item across game inventory sources
 * that allow it. The pickup patch waits for vanilla's loading timer, withdraws the missing units
 * and writes them as the caretaker's portable item, then starts the move toward the zombie. Once a
 * withdrawal has been attempted, failures go to the fail path rather than back to vanilla, with a
 * flag telling it whether storage may have changed.
 */
namespace GK2.ZombieLogistics
{
    using System.Collections.Generic;
    using HarmonyLib;
    using SG.Zombie;

    /// <summary>
    /// Replaces the caretaker pickup. The vanilla loading delay is still honoured,
    /// and the missing units are withdrawn from the all-zone network.
    /// </summary>
    [HarmonyPatch(typeof(ZombieWgoData), "CaretakerTryPickUpFromInventory")]
    internal static class Patch_CaretakerPickup
    {
        /// <summary>
        /// Returning true lets vanilla's pickup run and returning false skips it. Once the timer
        /// has finished and a withdrawal has been attempted, every path returns false, including
        /// success.
        /// </summary>
        [HarmonyPrefix]
        private static bool Prefix(ZombieWgoData __instance, float deltaTime)
        {
            // Set only after a successful withdrawal, so the outer catch tells the fail path
            // whether storage had already been debited.
            var storageDebited = false;
            try
            {
                // A missing settings object or a disabled caretaker role hands the whole pickup
                // back to vanilla, and nothing else in this prefix runs.
                if (ZombieLogisticsPlugin.Settings == null ||
                    ZombieLogisticsPlugin.Settings.IsRoleDisabled(ZombieRole.Caretaker))
                {
                    return true;
                }

                // When the failure guard skips this zombie, vanilla is suppressed as well, so the
                // caretaker does nothing this call.
                if (ZombieFailureGuardAccess.ShouldSkip(__instance, ZombieRole.Caretaker))
                {
                    return false;
                }

                // Advances the loading timer by deltaTime. If the adapter cannot read the timer,
                // vanilla runs with its own timer instead.
                if (!ZombieWgoDataAccess.TryCaretakerTimerReached(__instance, deltaTime, out var finished))
                {
                    SharedStorageBridge.WarnRateLimited(
                        "Caretaker pickup timer adapter failed; using vanilla behavior.");
                    return true;
                }

                // Still loading: return false and wait for a later call to finish the timer.
                if (!finished)
                {
                    return false;
                }

                var order = ZombieWgoDataAccess.GetCaretakerOrder(__instance);
                if (order == null)
                {
                    return true;
                }

                // The carried count is required to size the shortfall. If it cannot be read,
                // vanilla handles the pickup, because nothing has been withdrawn yet.
                if (!ZombieWgoDataAccess.TryGetCaretakerPortableCount(__instance, out var carried))
                {
                    SharedStorageBridge.WarnRateLimited(
                        "Caretaker portable count could not be read; using vanilla behavior.");
                    return true;
                }

                // Only the shortfall is requested. For example, an order of 10 with 4 carried asks
                // the network for 6.
                var need = order.Item.Count - carried;

                // The network is built around the zombie's x and z position. depositTarget is only
                // passed on to TryWithdraw.
                var status = SharedStorageBridge.TryBuildNetwork(
                    __instance.WorldZoneData,
                    __instance.Position.x,
                    __instance.Position.z,
                    ZombieLogisticsPlugin.Settings.ExcludedContainerIds,
                    out var network,
                    out var depositTarget);
                // An excluded container blocks the pickup. The fail path is called with the debit
                // flag false, and vanilla is skipped.
                if (status == NetworkBuildStatus.BlockedByExclusion)
                {
                    if (!ZombieWgoDataAccess.CaretakerFail(__instance, false))
                    {
                        SharedStorageBridge.ErrorRateLimited("Caretaker fail path failed.");
                    }

                    return false;
                }

                // Any other non-ready status falls back to vanilla, because no inventory has been
                // touched at this point.
                if (status != NetworkBuildStatus.Ready)
                {
                    return true;
                }

                WithdrawalResult withdrawal;
                try
                {
                    // The source filter admits only game inventory sources that accept the order's
                    // item. This matches the availability check below.
                    withdrawal = network.TryWithdraw(
                        order.Item.id,
                        need,
                        depositTarget,
                        source => source is GameInventorySource gameSource && gameSource.AllowsItem(order.Item));
                }
                catch (WithdrawalMutationUnknownException ex)
                {
                    // These specific catches must stay ahead of the general Exception catch, which
                    // would otherwise take them. The three cases that may have changed inventory
                    // report true to the fail path.
                    SharedStorageBridge.ErrorRateLimited(
                        "Caretaker withdrawal mutation is unknown; fail-closed: " +
                        ex.GetType().Name + ": " + ex.Message);
                    if (!ZombieWgoDataAccess.CaretakerFail(__instance, true))
                    {
                        SharedStorageBridge.ErrorRateLimited("Caretaker fail path failed.");
                    }

                    return false;
                }
                catch (WithdrawalRollbackException ex)
                {
                    SharedStorageBridge.ErrorRateLimited(
                        "Caretaker withdrawal rollback is incomplete; fail-closed: " +
                        ex.GetType().Name + ": " + ex.Message);
                    if (!ZombieWgoDataAccess.CaretakerFail(__instance, true))
                    {
                        SharedStorageBridge.ErrorRateLimited("Caretaker fail path failed.");
                    }

                    return false;
                }
                catch (WithdrawalMutationException ex)
                {
                    SharedStorageBridge.ErrorRateLimited(
                        "Caretaker withdrawal mutated inventory and rolled back; fail-closed: " +
                        ex.GetType().Name + ": " + ex.Message);
                    if (!ZombieWgoDataAccess.CaretakerFail(__instance, true))
                    {
                        SharedStorageBridge.ErrorRateLimited("Caretaker fail path failed.");
                    }

                    return false;
                }
                catch (System.Exception ex)
                {
                    // A plain exception is treated as thrown before any confirmed mutation, so the
                    // fail path is told nothing was debited.
                    SharedStorageBridge.ErrorRateLimited(
                        "Caretaker withdrawal threw before a confirmed mutation: " +
                        ex.GetType().Name + ": " + ex.Message);
                    if (!ZombieWgoDataAccess.CaretakerFail(__instance, false))
                    {
                        SharedStorageBridge.ErrorRateLimited("Caretaker fail path failed.");
                    }

                    return false;
                }

                // A null or unsuccessful result is taken to mean nothing was deducted.
                if (withdrawal == null || !withdrawal.Success)
                {
                    SharedStorageBridge.ErrorRateLimited(
                        "Caretaker withdrawal failed without a partial deduction; item='" +
                        order.Item.id + "', required=" + need + ".");
                    if (!ZombieWgoDataAccess.CaretakerFail(__instance, false))
                    {
                        SharedStorageBridge.ErrorRateLimited("Caretaker fail path failed.");
                    }

                    return false;
                }

                // From here on storage has been debited, and an exception reaching the outer catch
                // reports it that way.
                storageDebited = true;
                // The portable is sized to the whole order count, not to the withdrawn shortfall.
                var portable = BuildCaretakerPortable(withdrawal, order.Item.id, order.Item.Count);

                // If the portable cannot be written, the withdrawal is rolled back. The flag
                // passed to the fail path is true only when that rollback was incomplete or threw.
                if (!ZombieWgoDataAccess.TrySetCaretakerPortable(__instance, portable))
                {
                    var rollbackFailed = false;
                    try
                    {
                        var rollback = network.Rollback(withdrawal);
                        rollbackFailed = !rollback.Complete;
                        if (rollbackFailed)
                        {
                            SharedStorageBridge.ErrorRateLimited(
                                "Caretaker rollback is incomplete; unrestored=" + rollback.Unrestored.Count +
                                ", failure=" + (rollback.Failure == null
                                    ? "<none>"
                                    : rollback.Failure.GetType().Name + ": " + rollback.Failure.Message));
                        }
                    }
                    catch (System.Exception ex)
                    {
                        rollbackFailed = true;
                        SharedStorageBridge.ErrorRateLimited(
                            "Caretaker portable state write failed and inventory rollback threw: " +
                            ex.GetType().Name + ": " + ex.Message);
                    }

                    SharedStorageBridge.ErrorRateLimited(
                        rollbackFailed
                            ? "Caretaker portable state write failed and inventory rollback did not complete."
                            : "Caretaker portable state write failed after withdrawal; inventory was rolled back.");

                    if (!ZombieWgoDataAccess.CaretakerFail(__instance, rollbackFailed))
                    {
                        SharedStorageBridge.ErrorRateLimited("Caretaker fail path failed.");
                    }

                    return false;
                }

                // After the portable is written, a failed move is not rolled back, and the fail
                // path is told storage was debited.
                if (!ZombieWgoDataAccess.TryCaretakerMoveToZombie(__instance))
                {
                    SharedStorageBridge.ErrorRateLimited(
                        "Caretaker delivery move failed after portable state was written; inventory rollback skipped.");
                    if (!ZombieWgoDataAccess.CaretakerFail(__instance, true))
                    {
                        SharedStorageBridge.ErrorRateLimited("Caretaker fail path failed.");
                    }

                    return false;
                }

                // Success also returns false, so vanilla's pickup never runs after the adapter has
                // handled it.
                return false;
            }
            catch (System.Exception ex)
            {
                // An unexpected exception still skips vanilla. It passes storageDebited so the
                // fail path knows whether a withdrawal had succeeded.
                SharedStorageBridge.ErrorRateLimited("Caretaker pickup adapter failed: " +
                                                     ex.GetType().Name + ": " + ex.Message);
                if (!ZombieWgoDataAccess.CaretakerFail(__instance, storageDebited))
                {
                    SharedStorageBridge.ErrorRateLimited("Caretaker fail path failed.");
                }

                return false;
            }
        }

        /// <summary>
        /// Flattens the withdrawal lines into items with a positive count, skipping null lines,
        /// lists and items. Two lines of 3 and 2 for an order of 5 produce one new Item(id, 5). A
        /// single withdrawn item of 6 against an order of 10 also produces a new Item(id, 10).
        /// </summary>
        private static Item BuildCaretakerPortable(
            WithdrawalResult withdrawal,
            string itemId,
            int count)
        {
            var items = new List<Item>();
            if (withdrawal != null && withdrawal.Lines != null)
            {
                for (var i = 0; i < withdrawal.Lines.Count; i++)
                {
                    var line = withdrawal.Lines[i];
                    if (line == null || line.Items == null)
                    {
                        continue;
                    }

                    for (var j = 0; j < line.Items.Count; j++)
                    {
                        var item = line.Items[j];
                        if (item != null && item.Count > 0)
                        {
                            items.Add(item);
                        }
                    }
                }
            }

            // Preserve game item identity when possible, but never split a
            // multi-source order across multiple Item instances.
            if (items.Count == 1 && items[0].id == itemId && items[0].Count == count)
            {
                return items[0];
            }

            return new Item(itemId, count);
        }
    }

    /// <summary>
    /// Wraps vanilla's order lookup in a caretaker scope keyed to this zombie, so the delivery
    /// availability check knows a caretaker is asking.
    /// </summary>
    [HarmonyPatch(typeof(ZombieWgoData), "CaretakerTryGetNewOrder")]
    internal static class Patch_CaretakerTryGetNewOrder
    {
        [HarmonyPrefix]
        private static bool Prefix(ZombieWgoData __instance, out bool __state)
        {
            // __state records whether Enter ran, and the finalizer calls Exit only then, which
            // keeps Enter and Exit paired.
            __state = false;
            if (ZombieLogisticsPlugin.Settings == null ||
                ZombieLogisticsPlugin.Settings.IsRoleDisabled(ZombieRole.Caretaker))
            {
                return true;
            }

            // A guarded zombie skips the lookup entirely, and no scope is opened.
            if (ZombieFailureGuardAccess.ShouldSkip(__instance, ZombieRole.Caretaker))
            {
                return false;
            }

            ZombieScope.Enter(ZombieRole.Caretaker, ZombieFailureGuardAccess.GetKey(__instance));
            __state = true;
            return true;
        }

        /// <summary>
        /// A Harmony finalizer runs even when the original method throws, so the scope cannot leak
        /// into later calls.
        /// </summary>
        [HarmonyFinalizer]
        private static void Finalizer(bool __state)
        {
            if (__state)
            {
                ZombieScope.Exit();
            }
        }
    }

    /// <summary>
    /// Expands only the caretaker's availability check. Vanilla still decides
    /// whether it should be called and how much timer must elapse before pickup.
    /// </summary>
    [HarmonyPatch(typeof(WorldZoneData), "CanDeliveryOrderBeTakenOnExecution")]
    internal static class Patch_CanDeliveryOrder
    {
        /// <summary>
        /// Takes over the availability result only inside the caretaker scope. Calls from anywhere
        /// else get vanilla's answer.
        /// </summary>
        [HarmonyPrefix]
        private static bool Prefix(
            WorldZoneData __instance,
            DeliveryOrder deliveryOrder,
            int currentCount,
            ref bool __result)
        {
            if (ZombieLogisticsPlugin.Settings == null ||
                ZombieLogisticsPlugin.Settings.IsRoleDisabled(ZombieRole.Caretaker))
            {
                return true;
            }

            // A guarded scope reports that the order cannot be taken, without running vanilla.
            if (ZombieFailureGuardAccess.ShouldSkipCurrentScope(ZombieRole.Caretaker))
            {
                __result = false;
                return false;
            }

            if (!ZombieScope.Is(ZombieRole.Caretaker))
            {
                return true;
            }

            try
            {
                if (__instance == null || deliveryOrder == null || deliveryOrder.Item == null)
                {
                    SharedStorageBridge.WarnRateLimited(
                        "Caretaker delivery check could not read the delivery order; using vanilla behavior.");
                    return true;
                }

                // currentCount units are already in hand. A zero or negative shortfall means the
                // order is takeable without checking storage.
                var need = deliveryOrder.Item.Count - currentCount;
                if (need <= 0)
                {
                    __result = true;
                    return false;
                }

                // The network is built around the zone's own position. The deposit target is
                // discarded because only counts are read here.
                var status = SharedStorageBridge.TryBuildNetwork(
                    __instance,
                    __instance.pos.x,
                    __instance.pos.z,
                    ZombieLogisticsPlugin.Settings.ExcludedContainerIds,
                    out var network,
                    out _);
                if (status == NetworkBuildStatus.BlockedByExclusion)
                {
                    __result = false;
                    return false;
                }

                if (status != NetworkBuildStatus.Ready)
                {
                    SharedStorageBridge.WarnRateLimited(
                        "Caretaker delivery check could not build the all-zone network; using vanilla behavior.");
                    return true;
                }

                // Sums only sources the pickup's withdrawal filter would also admit. For example,
                // 4 and 3 in two allowed sources meet a need of 7.
                var total = 0;
                var sources = network.GetSources();
                for (var i = 0; i < sources.Count; i++)
                {
                    if (sources[i] is GameInventorySource source && source.AllowsItem(deliveryOrder.Item))
                    {
                        total += source.GetCount(deliveryOrder.Item.id);
                    }
                }

                __result = total >= need;
                return false;
            }
            catch (System.Exception ex)
            {
                // Any exception falls back to vanilla's check.
                SharedStorageBridge.WarnRateLimited("Caretaker delivery check failed: " +
                                                   ex.GetType().Name + ": " + ex.Message);
                return true;
            }
        }
    }
}
