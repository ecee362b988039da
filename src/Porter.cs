/*
 * Extends the porter zombie's cargo loading to the all-zone storage network. The delivery-start
 * and fill patches hand the work to adapter methods and act on the execution status they return.
 * Skipped and PartialFailure both suppress vanilla, and PartialFailure is also logged as an error.
 * The source-count postfix replaces vanilla's total with the network total, or zero when an
 * exclusion blocks the network.
 */
namespace GK2.ZombieLogistics
{
    using HarmonyLib;
    using SG.Zombie;

    /// <summary>
    /// Vanilla runs only when the adapter did not start a delivery without a blocking status, or
    /// when it threw.
    /// </summary>
    [HarmonyPatch(typeof(ZombieWgoData), "PorterCheckDeliveryStart")]
    internal static class Patch_PorterCheckDeliveryStart
    {
        [HarmonyPrefix]
        private static bool Prefix(
            ZombieWgoData __instance,
            ref bool __result)
        {
            if (ZombieLogisticsPlugin.Settings == null ||
                ZombieLogisticsPlugin.Settings.IsRoleDisabled(ZombieRole.Porter))
            {
                return true;
            }

            try
            {
                var started = ZombieWgoDataAccess.PorterCheckDeliveryStartGlobal(
                    __instance,
                    out var executionStatus);
                // Skipped reports no delivery start and keeps vanilla from starting one.
                if (executionStatus == PorterExecutionStatus.Skipped)
                {
                    __result = false;
                    return false;
                }

                if (executionStatus == PorterExecutionStatus.PartialFailure)
                {
                    SharedStorageBridge.ErrorRateLimited(
                        "Porter has partially loaded cargo; vanilla fallback is blocked. Reload or check the porter/station.");
                    __result = false;
                    return false;
                }

                if (!started)
                {
                    return true;
                }

                __result = true;
                return false;
            }
            catch (System.Exception ex)
            {
                SharedStorageBridge.ErrorRateLimited("Porter delivery start failed: " +
                                                     ex.GetType().Name + ": " + ex.Message);
                return true;
            }
        }
    }

    /// <summary>
    /// The postfix expands the source total to the all-zone network without
    /// changing vanilla's fill or consume logic.
    /// </summary>
    [HarmonyPatch(typeof(ZombieWgoData), "GetPorterSourceItemCount")]
    internal static class Patch_PorterSourceCount
    {
        /// <summary>
        /// Runs after vanilla. A status other than Ready or BlockedByExclusion keeps vanilla's
        /// count, and so does an exception.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(ZombieWgoData __instance, string itemId, ref int __result)
        {
            if (ZombieLogisticsPlugin.Settings == null ||
                ZombieLogisticsPlugin.Settings.IsRoleDisabled(ZombieRole.Porter))
            {
                return;
            }

            try
            {
                var status = SharedStorageBridge.TryBuildNetwork(
                    __instance.WorldZoneData,
                    __instance.Position.x,
                    __instance.Position.z,
                    ZombieLogisticsPlugin.Settings.ExcludedContainerIds,
                    out var network,
                    out _);
                if (status == NetworkBuildStatus.BlockedByExclusion)
                {
                    __result = 0;
                    return;
                }

                if (status == NetworkBuildStatus.Ready)
                {
                    __result = network.GetTotal(itemId);
                }
            }
            catch (System.Exception ex)
            {
                SharedStorageBridge.WarnRateLimited("Porter source count bridge failed; keeping vanilla result: " +
                                                   ex.GetType().Name + ": " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Fills the porter from the all-zone network. When the adapter does not
    /// handle the fill, vanilla runs instead.
    /// </summary>
    [HarmonyPatch(typeof(ZombieWgoData), "PorterFillRemainingEmptySlotsEvenly")]
    internal static class Patch_PorterFill
    {
        [HarmonyPrefix]
        private static bool Prefix(
            ZombieWgoData __instance,
            PorterStationDef stationDef)
        {
            if (ZombieLogisticsPlugin.Settings == null ||
                ZombieLogisticsPlugin.Settings.IsRoleDisabled(ZombieRole.Porter))
            {
                return true;
            }

            try
            {
                var result = ZombieWgoDataAccess.PorterFillFromGlobal(
                    __instance,
                    stationDef,
                    out var status);
                // Skipped and PartialFailure both return false, so vanilla's fill does not run
                // after them.
                if (status == PorterExecutionStatus.Skipped)
                {
                    return false;
                }

                if (status == PorterExecutionStatus.PartialFailure)
                {
                    SharedStorageBridge.ErrorRateLimited(
                        "Porter has partially loaded cargo; vanilla fallback is blocked. Reload or check the porter/station.");
                    return false;
                }

                // A true adapter result means the fill was handled, so vanilla is skipped; false
                // lets vanilla fill instead.
                return !result;
            }
            catch (System.Exception ex)
            {
                SharedStorageBridge.WarnRateLimited("Porter fill failed; using vanilla behavior: " +
                                                   ex.GetType().Name + ": " + ex.Message);
                return true;
            }
        }
    }
}
