/*
 * Wraps private members of the game's zombie and world-object types through reflection for the
 * caretaker, gardener and porter logic. Handles are resolved once by AccessTools into static
 * fields. Each wrapper catches exceptions, logs them rate-limited and reports failure through a
 * bool, a null, a failure status or a result object instead of throwing. Porter delivery runs as
 * PorterCheckDeliveryStartGlobal calling PorterFillFromGlobal, which builds the shared network,
 * may skip pool-internal trips and fills the porter inventory from every source before the trip
 * starts. CaretakerFail and GardenerFail mark the failure guard, which other callers consult to
 * skip later work.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using LazyBearTechnology;

namespace GK2.ZombieLogistics
{
    internal static class ZombieWgoDataAccess
    {
        /// <summary>
        /// If a name does not resolve, AccessTools yields null. The wrapper that uses that handle
        /// then throws inside its own try block and reports failure rather than letting the
        /// exception escape.
        /// </summary>
        private static readonly FieldInfo CaretakerOrder =
            AccessTools.Field(typeof(ZombieWgoData), "caretakerExecutingOrder");

        private static readonly FieldInfo CaretakerTarget =
            AccessTools.Field(typeof(ZombieWgoData), "caretakerCurrentTargetUniqueId");

        private static readonly FieldInfo CaretakerTimer =
            AccessTools.Field(typeof(ZombieWgoData), "caretakerPickingUpFromInventoryTime");

        private static readonly FieldInfo GardenerOrder =
            AccessTools.Field(typeof(ZombieWgoData), "gardenerExecutingOrder");

        private static readonly FieldInfo GardenerTarget =
            AccessTools.Field(typeof(ZombieWgoData), "gardenerCurrentTargetUniqueId");

        private static readonly FieldInfo PorterInventory =
            AccessTools.Field(typeof(ZombieWgoData), "porterInventory");

        private static readonly MethodInfo CaretakerMove =
            AccessTools.Method(typeof(ZombieWgoData), "CaretakerTryMoveToCurrentTarget");

        private static readonly MethodInfo CaretakerMoveToZombieMethod =
            AccessTools.Method(typeof(ZombieWgoData), "CaretakerTryMoveToZombie");

        private static readonly MethodInfo CaretakerStop =
            AccessTools.Method(typeof(ZombieWgoData), "CaretakerTryStopOrderExecution");

        private static readonly MethodInfo CaretakerGetNext =
            AccessTools.Method(typeof(ZombieWgoData), "CaretakerTryGetNewOrderOrMoveToStation");

        private static readonly MethodInfo GardenerMove =
            AccessTools.Method(typeof(ZombieWgoData), "GardenerTryMoveToCurrentTarget");

        private static readonly MethodInfo GardenerMoveToStation =
            AccessTools.Method(typeof(ZombieWgoData), "GardenerTryMoveToStation");

        private static readonly MethodInfo GardenerStopOrder =
            AccessTools.Method(typeof(ZombieWgoData), "GardenerTryStopOrderExecution");

        /// <summary>
        /// The parameter types pin down a single overload, so only the (Inventory, NeedItemData)
        /// variant binds.
        /// </summary>
        private static readonly MethodInfo PorterTake =
            AccessTools.Method(
                typeof(ZombieWgoData),
                "PorterTryTakeItemFromInventory",
                new Type[] { typeof(Inventory), typeof(NeedItemData) });

        private static readonly MethodInfo PorterFill =
            AccessTools.Method(
                typeof(ZombieWgoData),
                "PorterTryFillEmptySlotsFromInventory",
                new Type[] { typeof(Inventory), typeof(NeedItemData), typeof(int) });

        private static readonly MethodInfo SetGameRes =
            AccessTools.Method(
                typeof(WgoData),
                "SetGameRes",
                new Type[] { typeof(string), typeof(int) });

        private static readonly MethodInfo SetTrigger =
            AccessTools.Method(typeof(WgoData), "SetTriggerToAnimator", new Type[] { typeof(string) });

        private static readonly MethodInfo SetLayerWeight =
            AccessTools.Method(
                typeof(WgoData),
                "SetLayerWeightToAnimator",
                new Type[] { typeof(int), typeof(float) });

        /// <summary>
        /// The SGuid is boxed into the private field. A false return means the write threw and was
        /// logged.
        /// </summary>
        internal static bool TrySetCaretakerTarget(ZombieWgoData zombie, SGuid targetId)
        {
            try
            {
                CaretakerTarget.SetValue(zombie, targetId);
                return true;
            }
            catch (Exception exception)
            {
                LogAdapterException("TrySetCaretakerTarget", exception);
                return false;
            }
        }

        internal static bool TryGetCaretakerTarget(ZombieWgoData zombie, out SGuid target)
        {
            // The out value is set to SGuid.Empty before the read, so callers see a defined value
            // even when the read fails.
            target = SGuid.Empty;
            try
            {
                target = (SGuid)CaretakerTarget.GetValue(zombie);
                return true;
            }
            catch (Exception exception)
            {
                LogAdapterException("TryGetCaretakerTarget", exception);
                return false;
            }
        }

        /// <summary>
        /// The stored order id is looked up in the zombie's zone. The cast yields null for orders
        /// that are not deliveries, the same null returned on an exception.
        /// </summary>
        internal static DeliveryOrder GetCaretakerOrder(ZombieWgoData zombie)
        {
            try
            {
                var orderId = (SGuid)CaretakerOrder.GetValue(zombie);
                return zombie.WorldZoneData.FindOrder(orderId) as DeliveryOrder;
            }
            catch (Exception exception)
            {
                LogAdapterException("GetCaretakerOrder", exception);
                return null;
            }
        }

        internal static bool TryGetCaretakerPortableCount(ZombieWgoData zombie, out int count)
        {
            count = 0;
            try
            {
                var item = zombie.CaretakerPortableItem;
                // A missing or empty portable item counts as zero, and the call still succeeds.
                count = item == null || item.IsEmpty ? 0 : item.Count;
                return true;
            }
            catch (Exception exception)
            {
                LogAdapterException("TryGetCaretakerPortableCount", exception);
                return false;
            }
        }

        /// <summary>
        /// The return value only says whether the timer could be read and written. The out flag
        /// carries the actual outcome.
        /// </summary>
        internal static bool TryCaretakerTimerReached(
            ZombieWgoData zombie,
            float deltaTime,
            out bool reached)
        {
            reached = false;
            try
            {
                // The threshold expression is rebuilt from the constant and evaluated against this
                // zombie on every call. For example, with 0.4 stored, a delta of 0.2 and a
                // threshold of 1.0, the method stores 0.6 and reached stays false.
                var elapsed = (float)CaretakerTimer.GetValue(zombie) + deltaTime;
                var expression = new LazyExpression(
                    ConstDef.Get("zombie_caretaker_picking_up_time").StringValue);
                if (elapsed < expression.EvaluateFloat(zombie))
                {
                    CaretakerTimer.SetValue(zombie, elapsed);
                    return true;
                }

                // Once elapsed meets or passes the threshold, the timer resets to zero so the next
                // pickup cycle counts from scratch.
                CaretakerTimer.SetValue(zombie, 0f);
                reached = true;
                return true;
            }
            catch (Exception exception)
            {
                LogAdapterException("TryCaretakerTimerReached", exception);
                return false;
            }
        }

        internal static bool TrySetCaretakerPortable(ZombieWgoData zombie, Item item)
        {
            try
            {
                zombie.CaretakerPortableItem = item;
                return true;
            }
            catch (Exception exception)
            {
                LogAdapterException("TrySetCaretakerPortable", exception);
                return false;
            }
        }

        /// <summary>
        /// This overload builds a new Item from id and count. Exceptions from constructing it are
        /// caught here, and the other overload catches those from the assignment.
        /// </summary>
        internal static bool TrySetCaretakerPortable(
            ZombieWgoData zombie,
            string itemId,
            int count)
        {
            try
            {
                return TrySetCaretakerPortable(zombie, new Item(itemId, count));
            }
            catch (Exception exception)
            {
                LogAdapterException("TrySetCaretakerPortable", exception);
                return false;
            }
        }

        /// <summary>
        /// True means only that the invocation did not throw. Any value the game method returns is
        /// discarded.
        /// </summary>
        internal static bool TryCaretakerMoveToTarget(ZombieWgoData zombie)
        {
            try
            {
                CaretakerMove.Invoke(zombie, null);
                return true;
            }
            catch (Exception exception)
            {
                LogAdapterException("TryCaretakerMoveToTarget", exception);
                return false;
            }
        }

        internal static bool TryCaretakerMoveToZombie(ZombieWgoData zombie)
        {
            try
            {
                // The state is switched before the move is invoked, so the zombie is already in
                // MoveToZombie when the game method runs.
                zombie.CaretakerState = ZombieWgoData.ZombieCaretakerState.MoveToZombie;
                CaretakerMoveToZombieMethod.Invoke(zombie, null);
                return true;
            }
            catch (Exception exception)
            {
                LogAdapterException("TryCaretakerMoveToZombie", exception);
                return false;
            }
        }

        /// <summary>
        /// The zombie's order is stopped, its state is set to MoveToStation and the game is asked
        /// for a new order or a station move. The guard is marked when any step throws or when
        /// forceGuard is set.
        /// </summary>
        internal static bool CaretakerFail(ZombieWgoData zombie, bool forceGuard = false)
        {
            if (forceGuard)
            {
                ZombieFailureGuardAccess.Mark(zombie, ZombieRole.Caretaker);
            }

            var completed = false;
            try
            {
                // A null zombie returns false here, and the closing mark block is skipped. Only
                // the forceGuard mark above runs in that case.
                if (zombie == null)
                {
                    return false;
                }

                CaretakerStop.Invoke(zombie, null);
                zombie.CaretakerState = ZombieWgoData.ZombieCaretakerState.MoveToStation;
                CaretakerGetNext.Invoke(zombie, null);
                completed = true;
            }
            catch (Exception exception)
            {
                LogAdapterException("CaretakerFail", exception);
            }

            if (!completed || forceGuard)
            {
                ZombieFailureGuardAccess.Mark(zombie, ZombieRole.Caretaker);
            }

            return completed;
        }

        /// <summary>
        /// Unlike the caretaker version, the order is returned without a type check.
        /// </summary>
        internal static OrderBase GetGardenerOrder(ZombieWgoData zombie)
        {
            try
            {
                var orderId = (SGuid)GardenerOrder.GetValue(zombie);
                return zombie.WorldZoneData.FindOrder(orderId);
            }
            catch (Exception exception)
            {
                LogAdapterException("GetGardenerOrder", exception);
                return null;
            }
        }

        /// <summary>
        /// Planned items are summed per item id, and null entries are ignored. For example,
        /// [seedA×3, seedA×2, seedB×1] becomes {seedA: 5, seedB: 1}. InventoryTransfer.Apply
        /// receives these totals, a reader of the worker's current count per id and the action that
        /// adds the items. Any exception becomes the result's Failure.
        /// </summary>
        internal static InventoryTransferResult TryAddGardenerItemsReconciled(
            ZombieWgoData zombie,
            List<Item> planned)
        {
            var result = new InventoryTransferResult();
            if (zombie == null || zombie.WorkerInventory == null || planned == null)
            {
                result.Failure = new InvalidOperationException(
                    "Gardener worker inventory is unavailable.");
                return result;
            }

            try
            {
                var requested = new Dictionary<string, int>();
                for (var i = 0; i < planned.Count; i++)
                {
                    var item = planned[i];
                    if (item == null)
                    {
                        continue;
                    }

                    int current;
                    requested.TryGetValue(item.id, out current);
                    requested[item.id] = current + item.Count;
                }

                result = InventoryTransfer.Apply(
                    requested,
                    id => zombie.WorkerInventory.Data.GetTotalCountInInventory(id),
                    () =>
                    {
                        // The capacity check runs before the add. When the seeds do not all fit,
                        // AddItemsToInventory is never called.
                        if (!zombie.WorkerInventory.CanAddItemsToInventory(planned))
                        {
                            throw new InvalidOperationException(
                                "Gardener worker inventory cannot hold all seeds.");
                        }

                        zombie.WorkerInventory.AddItemsToInventory(planned);
                    });
            }
            catch (Exception exception)
            {
                result = new InventoryTransferResult { Failure = exception };
            }

            return result;
        }

        /// <summary>
        /// A missing order returns false before any state or target is changed. Otherwise the
        /// state, then the target copied from the order, are set before the move is invoked.
        /// </summary>
        internal static bool TryGardenerMoveToTarget(ZombieWgoData zombie)
        {
            try
            {
                var order = GetGardenerOrder(zombie);
                if (order == null)
                {
                    return false;
                }

                zombie.GardenerState = ZombieWgoData.ZombieGardenerState.MoveToTarget;
                GardenerTarget.SetValue(zombie, order.TargetWgoUniqueId);
                GardenerMove.Invoke(zombie, null);
                return true;
            }
            catch (Exception exception)
            {
                LogAdapterException("TryGardenerMoveToTarget", exception);
                return false;
            }
        }

        /// <summary>
        /// Mirrors CaretakerFail but does not stop the order first. It only switches to
        /// MoveToStation and invokes the station move, with the same guard-marking rules.
        /// </summary>
        internal static bool GardenerFail(ZombieWgoData zombie, bool forceGuard = false)
        {
            if (forceGuard)
            {
                ZombieFailureGuardAccess.Mark(zombie, ZombieRole.Gardener);
            }

            var completed = false;
            try
            {
                if (zombie == null)
                {
                    return false;
                }

                zombie.GardenerState = ZombieWgoData.ZombieGardenerState.MoveToStation;
                GardenerMoveToStation.Invoke(zombie, null);
                completed = true;
            }
            catch (Exception exception)
            {
                LogAdapterException("GardenerFail", exception);
            }

            if (!completed || forceGuard)
            {
                ZombieFailureGuardAccess.Mark(zombie, ZombieRole.Gardener);
            }

            return completed;
        }

        /// <summary>
        /// Stops the order before sending the gardener back to its station. It never marks the
        /// failure guard.
        /// </summary>
        internal static bool TryReleaseGardenerOrder(ZombieWgoData zombie)
        {
            if (zombie == null)
            {
                return false;
            }

            try
            {
                GardenerStopOrder.Invoke(zombie, null);
                zombie.GardenerState = ZombieWgoData.ZombieGardenerState.MoveToStation;
                GardenerMoveToStation.Invoke(zombie, null);
                return true;
            }
            catch (Exception exception)
            {
                LogAdapterException("TryReleaseGardenerOrder", exception);
                return false;
            }
        }

        internal static bool TryGetGardenerCarriedSeed(
            ZombieWgoData zombie,
            List<string> candidates,
            out string seedItemId,
            out int count)
        {
            seedItemId = null;
            count = 0;

            try
            {
                if (zombie == null ||
                    zombie.WorkerInventory == null ||
                    candidates == null ||
                    candidates.Count == 0)
                {
                    return false;
                }

                // Each candidate id is counted once. Null, empty and repeated ids are skipped, so
                // the dictionary holds one worker-inventory total per distinct id.
                var counts = new Dictionary<string, int>();
                for (var i = 0; i < candidates.Count; i++)
                {
                    var candidate = candidates[i];
                    if (string.IsNullOrEmpty(candidate) || counts.ContainsKey(candidate))
                    {
                        continue;
                    }

                    counts[candidate] =
                        zombie.WorkerInventory.Data.GetTotalCountInInventory(candidate);
                }

                // The choice is left to the policy. The count is then read from the same
                // dictionary, so the chosen id must be one of the counted keys.
                seedItemId = GardenerSeedInventoryPolicy.SelectCarriedCandidate(candidates, counts);
                if (seedItemId == null)
                {
                    return false;
                }

                count = counts[seedItemId];
                return true;
            }
            catch (Exception exception)
            {
                LogAdapterException("TryGetGardenerCarriedSeed", exception);
                seedItemId = null;
                count = 0;
                return false;
            }
        }

        /// <summary>
        /// Candidates come from the plant order, expanded for star-group items. A required
        /// candidate narrows them to that one id, or the call fails when it is not in the list. The
        /// resolver then receives two callbacks: one asks whether any shared container allows the
        /// item at the needed amount, and one totals the stock across such containers.
        /// </summary>
        internal static GardenerSeedResolution TryResolveGardenerSeed(
            StorageNetwork network,
            PlantOrder plantOrder,
            int need,
            out string seedItemId,
            string requiredCandidate = null)
        {
            seedItemId = null;
            try
            {
                if (network == null ||
                    plantOrder == null ||
                    plantOrder.Item == null)
                {
                    return GardenerSeedResolution.Failed;
                }

                List<string> candidates;
                if (!TryBuildGardenerCandidates(plantOrder, out candidates) ||
                    candidates.Count == 0)
                {
                    return GardenerSeedResolution.Failed;
                }

                if (!string.IsNullOrEmpty(requiredCandidate))
                {
                    var found = false;
                    for (var i = 0; i < candidates.Count; i++)
                    {
                        // The comparison is ordinal, so item ids must match exactly, including
                        // case.
                        if (string.Equals(candidates[i], requiredCandidate, StringComparison.Ordinal))
                        {
                            found = true;
                            break;
                        }
                    }

                    if (!found)
                    {
                        return GardenerSeedResolution.Failed;
                    }

                    candidates = new List<string> { requiredCandidate };
                }

                // The source list is fetched once and captured by both callbacks.
                var sources = network.GetSources();
                return GardenerSeedResolver.TryResolve(
                    candidates,
                    need,
                    candidate => HasAllowedGardenerSource(sources, candidate, need),
                    candidate => GetAllowedGardenerTotal(sources, candidate, need),
                    out seedItemId);
            }
            catch (Exception exception)
            {
                LogAdapterException("TryResolveGardenerSeed", exception);
                return GardenerSeedResolution.Failed;
            }
        }

        /// <summary>
        /// Unlike the neighbouring wrappers, this one has no try block.
        /// </summary>
        internal static bool TryGetGardenerCandidates(
            PlantOrder plantOrder,
            out List<string> candidates)
        {
            return TryBuildGardenerCandidates(plantOrder, out candidates);
        }

        internal static bool TryGetFirstGardenerCandidate(
            PlantOrder plantOrder,
            out string candidate)
        {
            candidate = null;
            try
            {
                List<string> candidates;
                if (!TryBuildGardenerCandidates(plantOrder, out candidates) ||
                    candidates.Count == 0)
                {
                    return false;
                }

                // The first candidate that is not null or empty is returned.
                for (var i = 0; i < candidates.Count; i++)
                {
                    if (!string.IsNullOrEmpty(candidates[i]))
                    {
                        candidate = candidates[i];
                        return true;
                    }
                }

                return false;
            }
            catch (Exception exception)
            {
                LogAdapterException("TryGetFirstGardenerCandidate", exception);
                return false;
            }
        }

        /// <summary>
        /// An ordinary item yields a one-element list of its own id. A star-group item is expanded
        /// through the GameBalance cache keyed by the order's item id, dropping null definitions
        /// and empty ids. The call returns false when the cache or group is missing or nothing is
        /// left.
        /// </summary>
        private static bool TryBuildGardenerCandidates(
            PlantOrder plantOrder,
            out List<string> candidates)
        {
            candidates = new List<string>();
            if (!plantOrder.isStarGroupItem)
            {
                candidates.Add(plantOrder.Item.id);
                return true;
            }

            List<ItemDef> group;
            if (GameBalance.Me == null ||
                !GameBalance.Me.starGroupItemsCache.TryGetValue(
                    plantOrder.Item.id,
                    out group) ||
                group == null)
            {
                return false;
            }

            for (var i = 0; i < group.Count; i++)
            {
                var definition = group[i];
                if (definition != null && !string.IsNullOrEmpty(definition.id))
                {
                    candidates.Add(definition.id);
                }
            }

            return candidates.Count > 0;
        }

        /// <summary>
        /// A need of zero or less counts as satisfied without looking at any container. Otherwise
        /// only game containers count, and each is asked whether it allows an item of the needed
        /// amount.
        /// </summary>
        private static bool HasAllowedGardenerSource(
            List<IInventorySource> sources,
            string itemId,
            int need)
        {
            if (need <= 0)
            {
                return true;
            }

            var item = new Item(itemId, need);
            for (var i = 0; i < sources.Count; i++)
            {
                var inventory = sources[i] as GameInventorySource;
                if (inventory != null && inventory.AllowsItem(item))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Stock is summed only from game containers that allow the item. The total can be above or
        /// below need, and the resolver makes the comparison.
        /// </summary>
        private static int GetAllowedGardenerTotal(
            List<IInventorySource> sources,
            string itemId,
            int need)
        {
            var total = 0;
            var item = new Item(itemId, need);
            for (var i = 0; i < sources.Count; i++)
            {
                var inventory = sources[i] as GameInventorySource;
                if (inventory != null && inventory.AllowsItem(item))
                {
                    total += inventory.GetCount(itemId);
                }
            }

            return total;
        }

        /// <summary>
        /// Status on exit: an exclusion block gives PartialFailure; any other non-Ready build, or a
        /// missing porter inventory, leaves Unavailable; a pool-internal trip gives Skipped; a
        /// completed fill gives Ready. The bool says whether the porter now carries anything. Once
        /// a game take or fill call has run, an exception reports PartialFailure instead of
        /// Unavailable.
        /// </summary>
        internal static bool PorterFillFromGlobal(
            ZombieWgoData zombie,
            PorterStationDef stationDef,
            out PorterExecutionStatus status)
        {
            status = PorterExecutionStatus.Unavailable;
            var sourceMutated = false;
            try
            {
                StorageNetwork network;
                IInventorySource anchor;
                var build = SharedStorageBridge.TryBuildNetwork(
                    zombie.WorldZoneData,
                    zombie.Position.x,
                    zombie.Position.z,
                    ZombieLogisticsPlugin.Settings.ExcludedContainerIds,
                    out network,
                    out anchor);
                if (build == NetworkBuildStatus.BlockedByExclusion)
                {
                    status = PorterExecutionStatus.PartialFailure;
                    return false;
                }

                if (build != NetworkBuildStatus.Ready)
                {
                    status = PorterExecutionStatus.Unavailable;
                    return false;
                }

                var inventory = (Inventory)PorterInventory.GetValue(zombie);
                if (inventory == null)
                {
                    return false;
                }

                if (ShouldSkipPoolInternalPorterTrip(stationDef, network))
                {
                    // Delivery would only shuffle the item from one pool
                    // container into another, so the trip is skipped.
                    status = PorterExecutionStatus.Skipped;
                    return false;
                }

                var sources = network.GetSources();
                // The first pass calls the game's take routine for every enabled station item on
                // every game container, whatever the item's size.
                for (var i = 0; i < sources.Count; i++)
                {
                    var source = sources[i] as GameInventorySource;
                    if (source == null)
                    {
                        continue;
                    }

                    for (var j = 0; j < stationDef.items.Count; j++)
                    {
                        var required = stationDef.items[j];
                        if (zombie.AttachedWgoData.GetGameResInt(required.id) != 1)
                        {
                            continue;
                        }

                        // The flag is set before each invoke, because a game call that throws
                        // partway may already have moved items.
                        sourceMutated = true;
                        PorterTake.Invoke(zombie, new object[] { source.Inventory, required });
                    }
                }

                // The second pass handles only enabled items that are not Big and have stock
                // somewhere. Free slots are shared among the items still to come, including the
                // current one.
                for (var i = 0; i < stationDef.items.Count; i++)
                {
                    var item = stationDef.items[i];
                    if (!IsPorterEnabledRegularItem(zombie, item) ||
                        GetPorterSourceItemCount(sources, item.id) <= 0)
                    {
                        continue;
                    }

                    var remainingItems =
                        GetPorterRemainingRegularItemsWithStock(
                            zombie,
                            stationDef,
                            sources,
                            i);
                    var usedBeforeFill = inventory.Data.InventoryFillSize;
                    var remainingSlots = inventory.Data.InventorySize - usedBeforeFill;
                    if (remainingItems <= 0 || remainingSlots <= 0)
                    {
                        break;
                    }

                    // For example, 10 free slots and 3 remaining stocked items give a share of 3
                    // each. With 2 slots and 3 items, Math.Max keeps the share at 1. The share is
                    // recomputed for each item from the slots actually left.
                    var fairShare = Math.Max(1, remainingSlots / remainingItems);
                    for (var j = 0; j < sources.Count && fairShare > 0; j++)
                    {
                        var source = sources[j] as GameInventorySource;
                        if (source == null)
                        {
                            continue;
                        }

                        var fillBefore = inventory.Data.InventoryFillSize;
                        sourceMutated = true;
                        PorterFill.Invoke(
                            zombie,
                            new object[] { source.Inventory, item, fairShare });
                        // The share shrinks by the slots each container fill used up. The source
                        // loop ends once the share reaches zero or below.
                        fairShare -= inventory.Data.InventoryFillSize - fillBefore;
                    }
                }

                status = PorterExecutionStatus.Ready;
                return inventory.Data.InventoryFillSize > 0;
            }
            catch (Exception exception)
            {
                status = sourceMutated
                    ? PorterExecutionStatus.PartialFailure
                    : PorterExecutionStatus.Unavailable;
                LogAdapterException("PorterFillFromGlobal", exception);
                return false;
            }
        }

        internal static bool PorterCheckDeliveryStartGlobal(
            ZombieWgoData zombie,
            out PorterExecutionStatus status)
        {
            status = PorterExecutionStatus.Unavailable;
            var sourceMutated = false;
            try
            {
                // The trip starts only while the zombie's staying-at-station flag is 1. The
                // station definition is then looked up by the id of the object the porter is
                // attached to.
                if (zombie.GetGameResInt("is_staying_at_porter_station") != 1)
                {
                    return false;
                }

                var stationDef = GameBalance.Me.GetData<PorterStationDef>(
                    zombie.AttachedWgoData.id);
                if (stationDef == null)
                {
                    return false;
                }

                // The fill sets status. A false return passes that status through unchanged, for
                // example Skipped for pool-internal trips.
                if (!PorterFillFromGlobal(zombie, stationDef, out status))
                {
                    return false;
                }

                // From here on the porter inventory has been filled, so any failure reports
                // PartialFailure.
                sourceMutated = true;
                var start = MainGame.WorldData.gdPointsData.GetGDPointDataById(
                    zombie.WorldZoneData.Definition.porterStartPoint);
                var end = MainGame.WorldData.gdPointsData.GetGDPointDataById(
                    zombie.WorldZoneData.Definition.porterEndPoint);
                if (start == null || end == null)
                {
                    status = PorterExecutionStatus.PartialFailure;
                    return false;
                }

                // The zombie is moved straight to the start point, then pathed to the end point
                // within its own world.
                zombie.Position = start.Position;
                var moveResult = zombie.MovementComponent.StartPath(
                    end.Position,
                    zombie.WorldId,
                    zombie.WorldId);
                if (moveResult != MovementComponent.StartPathResult.Success)
                {
                    status = PorterExecutionStatus.PartialFailure;
                    return false;
                }

                // The station flag is cleared and the travel flag set only after the path has
                // started. These flags are the same ones the entry check above reads.
                SetGameRes.Invoke(zombie, new object[] { "is_staying_at_porter_station", 0 });
                SetGameRes.Invoke(zombie, new object[] { "is_moving_to_target_world_zone", 1 });
                SetTrigger.Invoke(zombie, new object[] { "path_anim" });
                SetLayerWeight.Invoke(zombie, new object[] { 4, 1f });
                zombie.IsInteractable = true;
                return true;
            }
            catch (Exception exception)
            {
                status = sourceMutated
                    ? PorterExecutionStatus.PartialFailure
                    : PorterExecutionStatus.Unavailable;
                LogAdapterException("PorterCheckDeliveryStartGlobal", exception);
                return false;
            }
        }

        /// <summary>
        /// An item qualifies when the station's flag for its id is 1, its definition exists and its
        /// size is not Big.
        /// </summary>
        private static bool IsPorterEnabledRegularItem(ZombieWgoData zombie, NeedItemData item)
        {
            if (item == null)
            {
                return false;
            }

            if (zombie.AttachedWgoData.GetGameResInt(item.id) != 1)
            {
                return false;
            }

            return item.ItemDef != null && item.ItemDef.itemSize != ItemSize.Big;
        }

        /// <summary>
        /// The count includes startIndex itself, and the fill loop uses it as the divisor for the
        /// fair share.
        /// </summary>
        private static int GetPorterRemainingRegularItemsWithStock(
            ZombieWgoData zombie,
            PorterStationDef stationDef,
            List<IInventorySource> sources,
            int startIndex)
        {
            var count = 0;
            for (var i = startIndex; i < stationDef.items.Count; i++)
            {
                var item = stationDef.items[i];
                if (IsPorterEnabledRegularItem(zombie, item) &&
                    GetPorterSourceItemCount(sources, item.id) > 0)
                {
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// Stock is summed across every non-null source, including ones that are not game
        /// containers.
        /// </summary>
        private static int GetPorterSourceItemCount(List<IInventorySource> sources, string itemId)
        {
            var count = 0;
            for (var i = 0; i < sources.Count; i++)
            {
                var source = sources[i];
                if (source != null)
                {
                    count += source.GetCount(itemId);
                }
            }

            return count;
        }

        /// <summary>
        /// The skip setting and the destination check are combined by the policy. Each skip writes
        /// a verbose log rate-limited by a key that includes the station id.
        /// </summary>
        private static bool ShouldSkipPoolInternalPorterTrip(
            PorterStationDef stationDef,
            StorageNetwork network)
        {
            var settings = ZombieLogisticsPlugin.Settings;
            var skipEnabled = settings != null && settings.PorterSkipPoolInternalTransport.Value;
            var poolInternal = PorterDestinationIsInsidePool(stationDef, network);
            if (!PorterTransportPolicy.ShouldSkipTransport(skipEnabled, poolInternal))
            {
                return false;
            }

            var stationId = stationDef == null ? "" : stationDef.id;
            SharedStorageBridge.LogVerboseRateLimited(
                "porter-pool-internal:" + stationId,
                "Porter trip of station '" + stationId +
                "' skipped: every delivery target already belongs to the shared storage pool.");
            return true;
        }

        private static bool PorterDestinationIsInsidePool(
            PorterStationDef stationDef,
            StorageNetwork network)
        {
            if (stationDef == null || network == null)
            {
                return false;
            }

            var worldData = MainGame.WorldData;
            if (worldData == null)
            {
                return false;
            }

            // With custom targets, the method counts targets that resolve and have an inventory,
            // and how many of those belong to the network. Targets with a delivery side effect are
            // flagged even when they have no inventory. The policy then decides from those counts.
            var customTargets = stationDef.customTargets;
            if (customTargets != null && customTargets.Count > 0)
            {
                var resolvedWithInventory = 0;
                var insideWithInventory = 0;
                var hasSideEffect = false;
                for (var i = 0; i < customTargets.Count; i++)
                {
                    var target = worldData.GetWgoData(customTargets[i]);
                    if (target == null)
                    {
                        continue;
                    }

                    if (HasVanillaDeliverySideEffect(target))
                    {
                        hasSideEffect = true;
                    }

                    if (target.Inventory == null)
                    {
                        continue;
                    }

                    resolvedWithInventory++;
                    if (PoolContainsInventory(network, target.Inventory))
                    {
                        insideWithInventory++;
                    }
                }

                return PorterTransportPolicy.IsPoolInternalDestination(
                    true,
                    resolvedWithInventory,
                    insideWithInventory,
                    false,
                    hasSideEffect);
            }

            // Without custom targets, the destination is the station's target zone. It counts as
            // eligible only when the zone exists, is active and the shared storage API accepts it.
            var destinationZone = worldData.GetWorldZoneDataById(stationDef.targetWorldZone);
            var eligible = destinationZone != null &&
                           destinationZone.IsActive &&
                           SharedStorageApiCaller.IsCurrentZoneEligible(destinationZone);
            return PorterTransportPolicy.IsPoolInternalDestination(
                false,
                0,
                0,
                eligible,
                false);
        }

        /// <summary>
        /// Targets that open the warehouse interface, or whose id is "crates_small", count as
        /// having a delivery side effect.
        /// </summary>
        private static bool HasVanillaDeliverySideEffect(WgoData target)
        {
            var definition = target.Definition;
            if (definition != null &&
                definition.interactionType == WGODef.InteractionType.OpenWarehouseInterface)
            {
                return true;
            }

            return target.id == "crates_small";
        }

        /// <summary>
        /// Both the pool sources and the other-zone sources are searched.
        /// </summary>
        private static bool PoolContainsInventory(
            StorageNetwork network,
            Inventory inventory)
        {
            return SourceListContainsInventory(network.PoolSources, inventory) ||
                   SourceListContainsInventory(network.OtherZoneSources, inventory);
        }

        private static bool SourceListContainsInventory(
            List<IInventorySource> sources,
            Inventory inventory)
        {
            if (sources == null)
            {
                return false;
            }

            for (var i = 0; i < sources.Count; i++)
            {
                var source = sources[i] as GameInventorySource;
                // Containers are matched by Inventory reference equality, not by contents.
                if (source != null && source.Inventory == inventory)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Every adapter failure is logged with the wrapper's name, the exception type and its
        /// message through the same rate-limited error channel.
        /// </summary>
        private static void LogAdapterException(string method, Exception exception)
        {
            SharedStorageBridge.ErrorRateLimited(
                "Zombie logistics adapter " + method + " failed: " +
                exception.GetType().Name + ": " + exception.Message);
        }
    }
}
