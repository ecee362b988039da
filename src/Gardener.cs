/*
 * Lets the gardener zombie take seeds for a plant order from the all-zone storage network. The
 * new-order patch opens a gardener scope. Inside it, the plant check resolves a seed item from the
 * network and reports it through enoughItemId. The pickup patch rebuilds the network, accounts for
 * seeds already carried, withdraws the rest, adds it to the worker inventory and moves the
 * gardener to its target. Two flags record whether seeds are out of storage or already held by the
 * worker; they decide between partial rollback, the fail path and releasing the order.
 */
namespace GK2.ZombieLogistics
{
    using System.Collections.Generic;
    using HarmonyLib;
    using SG.Zombie;

    /// <summary>
    /// Outcome of choosing a seed item. The plant check sends Failed to vanilla and reports
    /// Insufficient as not takeable.
    /// </summary>
    internal enum GardenerSeedResolution
    {
        Resolved,
        Insufficient,
        Failed
    }

    /// <summary>
    /// Produced by GardenerPickupPolicy.ForResolution. The pickup acts only on ReleaseOrder; any
    /// other value continues to its own withdrawal.
    /// </summary>
    internal enum GardenerPickupAction
    {
        UseVanilla,
        ReleaseOrder
    }

    [HarmonyPatch(typeof(ZombieWgoData), "GardenerTryTakeSeedsFromMultiInventory")]
    internal static class Patch_GardenerPickup
    {
        /// <summary>
        /// Returns true only when vanilla should run. Paths that release the order return the
        /// release call's result.
        /// </summary>
        [HarmonyPrefix]
        private static bool Prefix(ZombieWgoData __instance)
        {
            if (ZombieLogisticsPlugin.Settings == null ||
                ZombieLogisticsPlugin.Settings.IsRoleDisabled(ZombieRole.Gardener))
            {
                return true;
            }

            if (ZombieFailureGuardAccess.ShouldSkip(__instance, ZombieRole.Gardener))
            {
                return false;
            }

            // Declared outside the try so the outer catch can roll back with whatever state had
            // been reached.
            StorageNetwork network = null;
            WithdrawalResult withdrawal = null;
            InventoryTransferResult transfer = null;
            string seedItemId = null;

            // True after game inventory has been debited but not yet confirmed safe.
            var attempted = false;

            // True after the worker inventory has accepted every unit.
            var transferred = false;
            // Set just before the network build. It separates outer-catch exceptions that release
            // the order from earlier ones that fall back to vanilla.
            var setupAttempted = false;
            try
            {
                var order = ZombieWgoDataAccess.GetGardenerOrder(__instance);
                if (order == null)
                {
                    return true;
                }

                // Only plant orders are handled here; other order types go to vanilla.
                if (!(order is PlantOrder plantOrder))
                {
                    return true;
                }

                var target = MainGame.WorldData.GetWgoData(order.TargetWgoUniqueId);
                // A missing target, or one whose craft has already started, is left to vanilla.
                if (target == null || target.CraftComponent.IsStarted)
                {
                    return true;
                }

                setupAttempted = true;
                var status = SharedStorageBridge.TryBuildNetwork(
                    __instance.WorldZoneData,
                    __instance.Position.x,
                    __instance.Position.z,
                    ZombieLogisticsPlugin.Settings.ExcludedContainerIds,
                    out network,
                    out var depositTarget);
                // A blocked or unbuilt network releases the order here, while the plant check uses
                // vanilla for the same case.
                if (status != NetworkBuildStatus.Ready)
                {
                    SharedStorageBridge.WarnRateLimited(
                        "Gardener pickup network is not ready; releasing the stale order.");
                    return ReleaseStaleOrder(__instance);
                }

                if (!ZombieWgoDataAccess.TryGetGardenerCandidates(
                        plantOrder,
                        out var candidates))
                {
                    SharedStorageBridge.WarnRateLimited(
                        "Gardener seed candidates are unavailable; releasing the stale order.");
                    return ReleaseStaleOrder(__instance);
                }

                // Carried seeds that match a candidate feed GetRemainingNeed. When none are found,
                // 0 is passed in their place.
                var hasCarried = ZombieWgoDataAccess.TryGetGardenerCarriedSeed(
                    __instance,
                    candidates,
                    out var carriedItemId,
                    out var carriedCount);
                var need = GardenerSeedInventoryPolicy.GetRemainingNeed(
                    order.Item.Count,
                    hasCarried ? carriedCount : 0);
                // Nothing left to withdraw: move straight to the target with the carried seeds,
                // and fail with the debit flag if the move does not start.
                if (need <= 0)
                {
                    if (!ZombieWgoDataAccess.TryGardenerMoveToTarget(__instance))
                    {
                        SharedStorageBridge.ErrorRateLimited(
                            "Gardener move failed while using carried seeds.");
                        if (!ZombieWgoDataAccess.GardenerFail(__instance, true))
                        {
                            SharedStorageBridge.ErrorRateLimited("Gardener fail path failed.");
                        }
                    }

                    return false;
                }

                // The carried item id is passed through when there is one. The chosen seed comes
                // back in seedItemId.
                var resolution = ZombieWgoDataAccess.TryResolveGardenerSeed(
                    network,
                    plantOrder,
                    need,
                    out seedItemId,
                    hasCarried ? carriedItemId : null);
                var pickupAction = GardenerPickupPolicy.ForResolution(status, resolution);

                if (pickupAction == GardenerPickupAction.ReleaseOrder)
                {
                    // Logs per-candidate stock before releasing, so the log shows why no seed
                    // could be resolved.
                    var candidateList = candidates ?? new List<string>();
                    var stock = DescribeSeedStock(network.GetSources(), candidateList);
                    SharedStorageBridge.WarnRateLimited(
                        "Gardener pickup cannot resolve seed stock; order=" +
                        plantOrder.UniqueId + ", target=" + plantOrder.TargetWgoUniqueId +
                        ", item=" + plantOrder.Item.id + ", need=" + need +
                        ", candidates=[" + string.Join(",", candidateList) + "], stock={" + stock + "}.");
                    return ReleaseStaleOrder(__instance);
                }

                // Capacity is checked before withdrawing, so a worker inventory that cannot hold
                // the seeds never causes a debit.
                var wanted = new List<Item> { new Item(seedItemId, need) };
                if (__instance.WorkerInventory == null || !__instance.WorkerInventory.CanAddItemsToInventory(wanted))
                {
                    SharedStorageBridge.WarnRateLimited(
                        "Gardener worker inventory cannot hold the order; releasing the stale order.");
                    return ReleaseStaleOrder(__instance);
                }

                try
                {
                    // The filter admits a source only when it allows an item with the resolved
                    // seed id and the full need.
                    withdrawal = network.TryWithdraw(
                        seedItemId,
                        need,
                        depositTarget,
                        source => source is GameInventorySource gameSource &&
                            gameSource.AllowsItem(new Item(seedItemId, need)));
                }
                catch (WithdrawalMutationUnknownException ex)
                {
                    // Unknown mutation and incomplete rollback are failed with the debit flag set,
                    // because storage may have changed and nothing here can repair it.
                    SharedStorageBridge.ErrorRateLimited(
                        "Gardener withdrawal mutation is unknown; fail-closed. " +
                        ex.GetType().Name + ": " + ex.Message);
                    if (!ZombieWgoDataAccess.GardenerFail(__instance, true))
                    {
                        SharedStorageBridge.ErrorRateLimited("Gardener fail path failed.");
                    }

                    return false;
                }
                catch (WithdrawalRollbackException ex)
                {
                    SharedStorageBridge.ErrorRateLimited(
                        "Gardener withdrawal rollback is incomplete; fail-closed. " +
                        ex.GetType().Name + ": " + ex.Message);
                    if (!ZombieWgoDataAccess.GardenerFail(__instance, true))
                    {
                        SharedStorageBridge.ErrorRateLimited("Gardener fail path failed.");
                    }

                    return false;
                }
                catch (WithdrawalMutationException ex)
                {
                    // This withdrawal rolled itself back, so the order is released instead of
                    // failed, unlike the caretaker's handling of the same exception.
                    SharedStorageBridge.ErrorRateLimited(
                        "Gardener withdrawal mutated inventory and rolled back; releasing the stale order. " +
                        ex.GetType().Name + ": " + ex.Message);
                    return ReleaseStaleOrder(__instance);
                }
                catch (System.Exception ex)
                {
                    SharedStorageBridge.ErrorRateLimited(
                        "Gardener withdrawal threw before a confirmed mutation; releasing the stale order. " +
                        ex.GetType().Name + ": " + ex.Message);
                    return ReleaseStaleOrder(__instance);
                }

                if (withdrawal == null || !withdrawal.Success)
                {
                    SharedStorageBridge.ErrorRateLimited(
                        "Gardener withdrawal failed without a partial deduction; seed='" +
                        seedItemId + "', required=" + need + ". Releasing the stale order.");
                    return ReleaseStaleOrder(__instance);
                }

                // Until the worker inventory takes the seeds, an exception means units may be out
                // of storage and need a rollback.
                attempted = true;
                var items = CollectWithdrawalItems(withdrawal);
                // A successful withdrawal with no item instances is an error. Throwing it sends it
                // through the outer catch's rollback.
                if (items.Count == 0)
                {
                    throw new System.InvalidOperationException(
                        "Gardener withdrawal produced no item instances.");
                }

                // Adds the withdrawn instances and reports what was actually added, and that
                // drives any partial rollback.
                transfer = ZombieWgoDataAccess.TryAddGardenerItemsReconciled(
                    __instance,
                    items);
                if (transfer == null)
                {
                    throw new System.InvalidOperationException(
                        "Gardener transfer reconciliation returned null.");
                }

                if (transfer.Complete)
                {
                    // Success means game ownership moved into worker inventory.
                    transferred = true;
                    // Cleared so the outer catch cannot roll back seeds the worker now holds.
                    attempted = false;
                    // A failure reported alongside a complete transfer is only logged as a
                    // warning.
                    if (transfer.Failure != null)
                    {
                        SharedStorageBridge.WarnRateLimited(
                            "Gardener worker inventory added all seeds but reported: " +
                            transfer.Failure.GetType().Name + ": " +
                            transfer.Failure.Message);
                    }

                    // The move happens only after the transfer. If it fails, storage is left as is
                    // and the fail path gets the debit flag.
                    if (!ZombieWgoDataAccess.TryGardenerMoveToTarget(__instance))
                    {
                        SharedStorageBridge.ErrorRateLimited(
                            "Gardener move failed after worker inventory received seeds; source rollback skipped.");
                        if (!ZombieWgoDataAccess.GardenerFail(__instance, true))
                        {
                            SharedStorageBridge.ErrorRateLimited("Gardener fail path failed.");
                        }

                        return false;
                    }

                    return false;
                }

                // Roll back only the observed addition, without double-adding.
                RollbackGardenerPartial(network, withdrawal, transfer.Added);
                // Cleared after the rollback so a later exception does not roll back a second
                // time.
                attempted = false;
                SharedStorageBridge.ErrorRateLimited(
                    "Gardener worker inventory did not receive all seeds; partial rollback applied. Added=" +
                    FormatAdded(transfer.Added) + ".");

                // The fail path is told storage was touched even though a partial rollback ran.
                if (!ZombieWgoDataAccess.GardenerFail(__instance, true))
                {
                    SharedStorageBridge.ErrorRateLimited("Gardener fail path failed.");
                }

                return false;
            }
            catch (System.Exception ex)
            {
                // The flags are checked in order of progress: seeds held by the worker first, then
                // seeds out of storage, then setup only.
                if (transferred)
                {
                    // Never repeat the move after ownership already transferred.
                    SharedStorageBridge.ErrorRateLimited(
                        "Gardener failed after worker inventory received seeds; source rollback skipped: " +
                        ex.GetType().Name + ": " + ex.Message);
                    if (!ZombieWgoDataAccess.GardenerFail(__instance, true))
                    {
                        SharedStorageBridge.ErrorRateLimited("Gardener fail path failed.");
                    }

                    return false;
                }

                if (attempted)
                {
                    // transfer is null when the exception came before the transfer returned, and
                    // the rollback then receives null for added.
                    RollbackGardenerPartial(
                        network,
                        withdrawal,
                        transfer == null ? null : transfer.Added);
                    SharedStorageBridge.ErrorRateLimited(
                        "Gardener failed after withdrawal; partial rollback attempted: " +
                        ex.GetType().Name + ": " + ex.Message);
                    if (!ZombieWgoDataAccess.GardenerFail(__instance, true))
                    {
                        SharedStorageBridge.ErrorRateLimited("Gardener fail path failed.");
                    }

                    return false;
                }

                if (setupAttempted)
                {
                    // A setup exception has no uncertain mutation. Release the
                    // persisted order so the vanilla/native retry cooldown can
                    // apply instead of rebuilding and rethrowing every tick.
                    SharedStorageBridge.WarnRateLimited(
                        "Gardener pickup setup failed before mutation; releasing the stale order: " +
                        ex.GetType().Name + ": " + ex.Message);
                    return ReleaseStaleOrder(__instance);
                }

                // An adapter exception happened before any account mutation.
                // Preserve vanilla behavior and the persisted retry state.
                SharedStorageBridge.WarnRateLimited(
                    "Gardener pickup setup failed; using vanilla behavior: " +
                    ex.GetType().Name + ": " + ex.Message);
                return true;
            }
        }

        /// <summary>
        /// Builds a log string per candidate from game inventory sources only. Each part gives the
        /// total and the non-empty zone/container counts, such as seedA:total=5 [z1/c2=5]. An empty
        /// or null candidate list yields no-candidates.
        /// </summary>
        private static string DescribeSeedStock(
            List<IInventorySource> sources,
            List<string> candidates)
        {
            if (candidates == null || candidates.Count == 0)
            {
                return "no-candidates";
            }

            var parts = new List<string>();
            for (var i = 0; i < candidates.Count; i++)
            {
                var itemId = candidates[i];
                var total = 0;
                var nonEmpty = new List<string>();
                for (var j = 0; j < sources.Count; j++)
                {
                    if (!(sources[j] is GameInventorySource source))
                    {
                        continue;
                    }

                    var count = source.GetCount(itemId);
                    total += count;
                    if (count > 0)
                    {
                        nonEmpty.Add(source.ZoneId + "/" + source.ContainerId + "=" + count);
                    }
                }

                parts.Add(itemId + ":total=" + total + (nonEmpty.Count > 0
                    ? " [" + string.Join(",", nonEmpty) + "]"
                    : " [empty]"));
            }

            return string.Join("; ", parts);
        }

        /// <summary>
        /// The prefix returns this call's result directly, so it also decides whether vanilla's
        /// pickup runs after a release.
        /// </summary>
        private static bool ReleaseStaleOrder(ZombieWgoData zombie)
        {
            return ZombieWgoDataAccess.TryReleaseGardenerOrder(zombie);
        }

        /// <summary>
        /// Flattens withdrawal lines into items the same way as the caretaker's portable builder. A
        /// null withdrawal gives an empty list, and null entries or non-positive counts are
        /// dropped.
        /// </summary>
        private static List<Item> CollectWithdrawalItems(WithdrawalResult withdrawal)
        {
            var items = new List<Item>();
            if (withdrawal == null || withdrawal.Lines == null)
            {
                return items;
            }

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

            return items;
        }

        /// <summary>
        /// Passes the withdrawal and the observed added counts to RollbackPartial. It never throws;
        /// incomplete or failed rollbacks are only logged, and a null network or withdrawal does
        /// nothing.
        /// </summary>
        private static void RollbackGardenerPartial(
            StorageNetwork network,
            WithdrawalResult withdrawal,
            IReadOnlyDictionary<string, int> added)
        {
            if (network == null || withdrawal == null)
            {
                return;
            }

            try
            {
                var rollback = network.RollbackPartial(withdrawal, added);
                if (!rollback.Complete)
                {
                    SharedStorageBridge.ErrorRateLimited(
                        "Gardener partial source rollback is incomplete; unrestored=" +
                        rollback.Unrestored.Count +
                        ", failure=" + (rollback.Failure == null
                            ? "<none>"
                            : rollback.Failure.GetType().Name + ": " + rollback.Failure.Message));
                }
            }
            catch (System.Exception ex)
            {
                SharedStorageBridge.ErrorRateLimited(
                    "Gardener partial source rollback failed: " +
                    ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Formats counts for the log, for example {seedA=3, seedB=2}. A null dictionary gives {}.
        /// </summary>
        private static string FormatAdded(IReadOnlyDictionary<string, int> added)
        {
            if (added == null)
            {
                return "{}";
            }

            var result = "{";
            var first = true;
            foreach (var pair in added)
            {
                if (!first)
                {
                    result += ", ";
                }

                result += pair.Key + "=" + pair.Value;
                first = false;
            }

            return result + "}";
        }
    }

    /// <summary>
    /// Opens a gardener scope keyed to this zombie around vanilla's order lookup, so the plant
    /// check below knows a gardener is asking.
    /// </summary>
    [HarmonyPatch(typeof(ZombieWgoData), "GardenerTryGetNewOrder")]
    internal static class Patch_GardenerTryGetNewOrder
    {
        [HarmonyPrefix]
        private static bool Prefix(ZombieWgoData __instance, out bool __state)
        {
            // __state records whether Enter ran, so the finalizer exits only a scope this call
            // opened.
            __state = false;
            if (ZombieLogisticsPlugin.Settings == null ||
                ZombieLogisticsPlugin.Settings.IsRoleDisabled(ZombieRole.Gardener))
            {
                return true;
            }

            if (ZombieFailureGuardAccess.ShouldSkip(__instance, ZombieRole.Gardener))
            {
                return false;
            }

            ZombieScope.Enter(ZombieRole.Gardener, ZombieFailureGuardAccess.GetKey(__instance));
            __state = true;
            return true;
        }

        /// <summary>
        /// A Harmony finalizer runs even when the original throws, so the scope is always closed.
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
    /// Vanilla's per-seed count callback is too narrow for aggregated stock,
    /// lacks access to the native account mutation, and never releases a
    /// rejected order. These methods are only active inside the Gardener's
    /// TryGetNewOrder scope.
    /// </summary>
    [HarmonyPatch(typeof(WorldZoneData), "CanPlantOrderBeTakenOnExecution")]
    internal static class Patch_CanPlantOrder
    {
        /// <summary>
        /// enoughItemId is an out parameter and must be assigned on entry. It is left empty on
        /// every path that reports false.
        /// </summary>
        [HarmonyPrefix]
        private static bool Prefix(
            WorldZoneData __instance,
            PlantOrder plantOrder,
            out string enoughItemId,
            int currentCount,
            ref bool __result)
        {
            enoughItemId = string.Empty;
            if (ZombieLogisticsPlugin.Settings == null ||
                ZombieLogisticsPlugin.Settings.IsRoleDisabled(ZombieRole.Gardener))
            {
                return true;
            }

            if (ZombieFailureGuardAccess.ShouldSkipCurrentScope(ZombieRole.Gardener))
            {
                enoughItemId = string.Empty;
                __result = false;
                return false;
            }

            // Outside the gardener scope, vanilla answers as usual.
            if (!ZombieScope.Is(ZombieRole.Gardener))
            {
                return true;
            }

            try
            {
                if (__instance == null || plantOrder == null || plantOrder.Item == null)
                {
                    return true;
                }

                var target = MainGame.WorldData.GetWgoData(plantOrder.TargetWgoUniqueId);
                if (target == null || target.CraftComponent.IsStarted)
                {
                    return true;
                }

                // Enough seeds are already in hand, so the first candidate is reported without
                // touching storage.
                var missing = plantOrder.Item.Count - currentCount;
                if (missing <= 0)
                {
                    if (!ZombieWgoDataAccess.TryGetFirstGardenerCandidate(
                            plantOrder,
                            out var candidate))
                    {
                        return true;
                    }

                    enoughItemId = candidate;
                    __result = true;
                    return false;
                }

                var status = SharedStorageBridge.TryBuildNetwork(
                    __instance,
                    __instance.pos.x,
                    __instance.pos.z,
                    ZombieLogisticsPlugin.Settings.ExcludedContainerIds,
                    out var network,
                    out _);
                if (status == NetworkBuildStatus.BlockedByExclusion)
                {
                    enoughItemId = string.Empty;
                    __result = false;
                    return false;
                }

                if (status != NetworkBuildStatus.Ready)
                {
                    SharedStorageBridge.WarnRateLimited(
                        "Gardener plant check could not build the all-zone network; using vanilla behavior.");
                    return true;
                }

                // No carried seed is passed here, unlike the pickup.
                var resolution = ZombieWgoDataAccess.TryResolveGardenerSeed(
                    network,
                    plantOrder,
                    missing,
                    out var selected,
                    null);
                // Candidates are fetched only for the verbose log. The bool result is ignored, and
                // a null list is logged as empty.
                ZombieWgoDataAccess.TryGetGardenerCandidates(plantOrder, out var diagnosticCandidates);
                SharedStorageBridge.LogVerbose(
                    "Gardener plant check: zone=" + __instance.id +
                    ", order=" + plantOrder.UniqueId +
                    ", target=" + plantOrder.TargetWgoUniqueId +
                    ", item=" + plantOrder.Item.id +
                    ", need=" + missing +
                    ", resolution=" + resolution +
                    ", candidate=" + selected +
                    ", candidates=[" + string.Join(",", diagnosticCandidates ?? new List<string>()) + "]");

                // Failed falls back to vanilla, Insufficient reports not takeable, and Resolved
                // reports the selected seed.
                if (resolution == GardenerSeedResolution.Failed)
                {
                    SharedStorageBridge.WarnRateLimited(
                        "Gardener plant check failed to resolve a candidate; using vanilla behavior.");
                    return true;
                }

                if (resolution == GardenerSeedResolution.Insufficient)
                {
                    enoughItemId = string.Empty;
                    __result = false;
                    return false;
                }

                enoughItemId = selected;
                __result = true;
                return false;
            }
            catch (System.Exception ex)
            {
                SharedStorageBridge.WarnRateLimited("Gardener plant check failed: " +
                                                   ex.GetType().Name + ": " + ex.Message);
                return true;
            }
        }
    }
}
