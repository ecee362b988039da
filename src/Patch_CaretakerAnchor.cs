/*
 * Harmony prefix on the caretaker's search for a container to pick items up from. It builds the
 * shared storage network around the zombie's position and redirects the caretaker's movement
 * target to the network's anchor container, then skips the game method. Returning true runs the
 * game's own method and returning false skips it. Problems found before the target field is
 * overwritten fall back to the game's behaviour. Once the target has changed, a failure either
 * restores the old target or fails closed through CaretakerFail with the failure guard forced.
 */
using System;
using HarmonyLib;

namespace GK2.ZombieLogistics
{
    [HarmonyPatch(typeof(ZombieWgoData), "CaretakerTryMoveToNearestInventoryWithRequiredItemCountToPickUp")]
    internal static class Patch_CaretakerAnchor
    {
        [HarmonyPrefix]
        private static bool Prefix(ZombieWgoData __instance)
        {
            // Records whether the caretaker target field has been overwritten, so the catch block
            // knows whether it can still hand control back to the game or must fail closed.
            var mutatedTarget = false;
            try
            {
                // With no settings loaded or the caretaker role turned off, the prefix returns
                // true and the game method runs unchanged.
                if (ZombieLogisticsPlugin.Settings == null ||
                    ZombieLogisticsPlugin.Settings.IsRoleDisabled(ZombieRole.Caretaker))
                {
                    return true;
                }

                if (__instance == null)
                {
                    return true;
                }

                // When the failure guard reports a skip for this zombie, neither the patch nor the
                // game method runs on this call.
                if (ZombieFailureGuardAccess.ShouldSkip(__instance, ZombieRole.Caretaker))
                {
                    return false;
                }

                StorageNetwork network;
                IInventorySource anchor;
                var build = SharedStorageBridge.TryBuildNetwork(
                    __instance.WorldZoneData,
                    __instance.Position.x,
                    __instance.Position.z,
                    ZombieLogisticsPlugin.Settings.ExcludedContainerIds,
                    out network,
                    out anchor);
                // An exclusion block sends the caretaker down the fail path without forcing the
                // guard, and the game method is skipped. CaretakerFail still marks the guard if
                // its own steps throw.
                if (build == NetworkBuildStatus.BlockedByExclusion)
                {
                    // Nothing has been mutated yet.
                    if (!ZombieWgoDataAccess.CaretakerFail(__instance, false))
                    {
                        SharedStorageBridge.ErrorRateLimited(
                            "Caretaker fail path failed.");
                    }

                    return false;
                }

                // Any other status that is not Ready means no usable network, so the game method
                // runs as usual.
                if (build != NetworkBuildStatus.Ready)
                {
                    SharedStorageBridge.WarnRateLimited(
                        "Caretaker anchor could not build the all-zone network; using vanilla behavior.");
                    return true;
                }

                var gameAnchor = anchor as GameInventorySource;
                if (gameAnchor == null)
                {
                    // Only a shared game container can serve as a movement
                    // target, so anything else falls back to vanilla.
                    SharedStorageBridge.WarnRateLimited(
                        "Caretaker anchor was not a shared container; using vanilla behavior.");
                    return true;
                }

                // The current target is read before anything is written, so it can be put back if
                // pathing fails. A failed read returns before any change.
                SGuid originalTarget;
                if (!ZombieWgoDataAccess.TryGetCaretakerTarget(__instance, out originalTarget))
                {
                    return true;
                }

                // Redirect only the movement target to the anchor container.
                if (!ZombieWgoDataAccess.TrySetCaretakerTarget(__instance, gameAnchor.UniqueId))
                {
                    SharedStorageBridge.WarnRateLimited(
                        "Caretaker anchor target write failed; using vanilla behavior.");
                    return true;
                }

                mutatedTarget = true;
                // This returns false only when invoking the game's move-to-target method throws.
                // Any result that method reports is not inspected.
                if (!ZombieWgoDataAccess.TryCaretakerMoveToTarget(__instance))
                {
                    // Pathing failed. Restore the original target and let
                    // vanilla run; fail closed if the restore fails too.
                    if (!ZombieWgoDataAccess.TrySetCaretakerTarget(
                            __instance, originalTarget))
                    {
                        SharedStorageBridge.ErrorRateLimited(
                            "Caretaker anchor movement failed and previous target restore failed; fail-closed.");
                        if (!ZombieWgoDataAccess.CaretakerFail(__instance, true))
                        {
                            SharedStorageBridge.ErrorRateLimited(
                                "Caretaker fail path failed.");
                        }

                        return false;
                    }

                    return true;
                }

                // After a successful redirect the game method is skipped, so it cannot overwrite
                // the anchor target.
                return false;
            }
            catch (Exception exception)
            {
                // Before mutation the exception is treated like any other setup failure and the
                // game method runs. After mutation the caretaker is forced through the fail path
                // with the guard marked.
                if (!mutatedTarget)
                {
                    SharedStorageBridge.WarnRateLimited(
                        "Caretaker anchor setup failed before mutation; using vanilla behavior: " +
                        exception.GetType().Name + ": " + exception.Message);
                    return true;
                }

                // The target was already changed, so vanilla is skipped.
                SharedStorageBridge.ErrorRateLimited(
                    "Caretaker anchor failed after target mutation; fail-closed: " +
                    exception.GetType().Name + ": " + exception.Message);
                if (!ZombieWgoDataAccess.CaretakerFail(__instance, true))
                {
                    SharedStorageBridge.ErrorRateLimited("Caretaker fail path failed.");
                }

                return false;
            }
        }
    }
}
