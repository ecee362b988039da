/*
 * Decides once whether SharedStorage can be used, then builds per-request storage networks from
 * its snapshots. TryInitialize must succeed before TryBuildNetwork does anything. It confirms the
 * plugin is loaded, resolves the three API types from a single assembly, validates their shape and
 * reads IsOperational, then caches success in a static flag. TryBuildNetwork turns a snapshot into
 * a StorageNetwork plus an anchor and classifies the outcome as Ready, Unavailable or
 * BlockedByExclusion. The rate-limited logging helpers here are also used by other classes, such
 * as ZombieFailureGuardAccess.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using GK2.SharedStorage;

namespace GK2.ZombieLogistics
{
    // Initialization and snapshot gateway for the SharedStorage plugin.
    // Initialization runs once, off the hot path; per-attempt snapshots go through
    // the SharedStorage API.
    internal static class SharedStorageBridge
    {
        /// <summary>
        /// Key looked up in Chainloader.PluginInfos; it is the same id named as the soft dependency
        /// on the plugin class.
        /// </summary>
        private const string SharedStoragePluginGuid = "gk2.sharedstorage";
        /// <summary>
        /// Simple assembly name used by the fallback Type.GetType lookup when the plugin instance
        /// gives no usable assembly.
        /// </summary>
        private const string SharedStorageAssemblyName = "GraveyardKeeper2.SharedStorage";

        private const string ApiTypeName = "GK2.SharedStorage.SharedStorageApi";
        private const string SnapshotTypeName = "GK2.SharedStorage.StorageSnapshot";
        private const string ContainerTypeName = "GK2.SharedStorage.SharedContainer";

        private const int WarningIntervalMilliseconds = 30000;
        /// <summary>
        /// Warnings and errors get 30000 ms intervals and verbose messages 60000 ms. Each kind has
        /// its own limiter instance, so one kind does not hold back another.
        /// </summary>
        private static readonly LogRateLimiter WarningRateLimiter = new LogRateLimiter(WarningIntervalMilliseconds, 256);
        private static readonly LogRateLimiter ErrorRateLimiter = new LogRateLimiter(30000, 256);
        private static readonly LogRateLimiter VerboseRateLimiter = new LogRateLimiter(60000, 256);

        /// <summary>
        /// Set only after every check passes and never cleared. A failed initialization can
        /// therefore be retried, and a successful one is not repeated.
        /// </summary>
        private static bool ready;

        internal static bool TryInitialize()
        {
            // The early return keeps repeated calls from redoing the reflection work.
            if (ready)
            {
                return true;
            }
            try
            {
                // Without the plugin entry, type lookup is not attempted at all.
                if (!Chainloader.PluginInfos.ContainsKey(SharedStoragePluginGuid))
                {
                    WarnRateLimited("SharedStorage plugin is not loaded; cross-zone logistics patches will not be installed.");
                    return false;
                }
                Type apiType;
                Type snapshotType;
                Type containerType;
                if (!TryResolveTypes(out apiType, out snapshotType, out containerType))
                {
                    WarnRateLimited("SharedStorage API types are unavailable (old SharedStorage build?); cross-zone logistics patches will not be installed.");
                    return false;
                }
                string shapeFailure;
                // The game types passed here are the ones this plugin was compiled against, so
                // passing means the loaded SharedStorage build agrees with them.
                if (!SharedStorageApiShape.Validate(apiType, snapshotType, containerType,
                        typeof(WorldZoneData), typeof(WgoData), typeof(Inventory), out shapeFailure))
                {
                    WarnRateLimited("SharedStorage API shape is incompatible: " + shapeFailure
                        + "; cross-zone logistics patches will not be installed.");
                    return false;
                }
                // Validate has already confirmed IsOperational as a public static bool, so
                // GetProperty here returns that property.
                object operational = apiType.GetProperty("IsOperational", BindingFlags.Public | BindingFlags.Static).GetValue(null, null);
                // A non-bool value and false both count as not operational.
                if (!(operational is bool) || !(bool)operational)
                {
                    WarnRateLimited("SharedStorage API is not operational; cross-zone logistics patches will not be installed.");
                    return false;
                }
                ready = true;
                if (ZombieLogisticsPlugin.Log != null)
                {
                    ZombieLogisticsPlugin.Log.LogInfo("SharedStorage API 1 detected; cross-zone logistics bridge is ready.");
                }
                return true;
            }
            catch (Exception ex)
            {
                // Any exception, whether from reflection or from SharedStorage, is logged and
                // becomes false instead of escaping into Awake.
                WarnRateLimited("SharedStorage bridge initialization failed: " + ex.GetType().Name + ": " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// The outputs are filled only on Ready; on every other status both stay null.
        /// </summary>
        internal static NetworkBuildStatus TryBuildNetwork(WorldZoneData currentZone, float x, float z,
            HashSet<string> excluded, out StorageNetwork network, out IInventorySource anchor)
        {
            network = null;
            anchor = null;
            if (!ready)
            {
                WarnRateLimited("SharedStorage bridge is not ready; using vanilla behavior.");
                return NetworkBuildStatus.Unavailable;
            }
            try
            {
                // Computed before the snapshot, so the failure path can still tell whether the
                // zone has local multi-inventory containers.
                bool hasLocalMultiInventoryCandidates = HasLocalMultiInventoryCandidates(currentZone);
                List<IInventorySource> local;
                List<IInventorySource> remote;
                if (!SharedStorageApiCaller.TryBuildSources(currentZone, x, z, out local, out remote))
                {
                    // Local candidates in a zone that SharedStorage deems ineligible return
                    // BlockedByExclusion rather than Unavailable. Without local candidates, a
                    // failed snapshot just reports Unavailable.
                    if (hasLocalMultiInventoryCandidates
                        && !SharedStorageApiCaller.IsCurrentZoneEligible(currentZone))
                    {
                        WarnRateLimited("SharedStorage current zone is excluded; fail-closed to avoid vanilla bypass.");
                        return NetworkBuildStatus.BlockedByExclusion;
                    }
                    WarnRateLimited("SharedStorage snapshot is unavailable; using vanilla behavior.");
                    return NetworkBuildStatus.Unavailable;
                }
                // The same exclusion set goes both to the network and to anchor selection.
                StorageNetwork candidateNetwork = new StorageNetwork(local, remote, excluded);
                IInventorySource candidateAnchor = candidateNetwork.SelectAnchor(x, z, excluded);
                bool currentZoneEligible = SharedStorageApiCaller.IsCurrentZoneEligible(currentZone);
                // The first argument is true because the snapshot succeeded. Classify combines
                // local candidates, zone eligibility and the anchor into the status checked below.
                NetworkBuildStatus status = NetworkBuildDecision.Classify(
                    true, hasLocalMultiInventoryCandidates, currentZoneEligible, candidateAnchor);

                LogVerbose("SharedStorage snapshot: localSources=" + local.Count
                    + ", remoteSources=" + remote.Count
                    + ", hasLocalCandidates=" + hasLocalMultiInventoryCandidates
                    + ", anchor=" + (candidateAnchor == null ? "<none>" : candidateAnchor.ContainerId)
                    + ", status=" + status + ".");

                // Only the blocked status is logged as a warning; Unavailable here goes to verbose
                // output.
                if (status == NetworkBuildStatus.BlockedByExclusion)
                {
                    WarnRateLimited("SharedStorage snapshot has local candidates but no allowed anchor; fail-closed to avoid vanilla bypass.");
                    return NetworkBuildStatus.BlockedByExclusion;
                }
                if (status == NetworkBuildStatus.Unavailable)
                {
                    LogVerbose("SharedStorage snapshot has no local candidate; using vanilla behavior.");
                    return NetworkBuildStatus.Unavailable;
                }
                // Any status other than the two above is returned as Ready, and only then are the
                // outputs filled.
                network = candidateNetwork;
                anchor = candidateAnchor;
                return NetworkBuildStatus.Ready;
            }
            catch (Exception ex)
            {
                // Cleared here so that a caught exception always yields a null network and anchor
                // with Unavailable.
                network = null;
                anchor = null;
                WarnRateLimited("SharedStorage snapshot bridge failed: " + ex.GetType().Name + ": " + ex.Message);
                return NetworkBuildStatus.Unavailable;
            }
        }

        /// <summary>
        /// True when the zone lists at least one multi-inventory WgoData; a null zone or a null
        /// list counts as none.
        /// </summary>
        private static bool HasLocalMultiInventoryCandidates(WorldZoneData currentZone)
        {
            if (currentZone == null)
            {
                return false;
            }
            List<WgoData> datas = currentZone.MultiInventoryWgoDatas;
            return datas != null && datas.Count > 0;
        }

        /// <summary>
        /// Not rate limited, so every call logs while VerboseLogging is on. Missing settings or a
        /// missing log make it a no-op.
        /// </summary>
        internal static void LogVerbose(string message)
        {
            if (ZombieLogisticsPlugin.Settings == null)
            {
                return;
            }
            if (!ZombieLogisticsPlugin.Settings.VerboseLogging.Value)
            {
                return;
            }
            if (ZombieLogisticsPlugin.Log != null)
            {
                ZombieLogisticsPlugin.Log.LogInfo(message);
            }
        }

        /// <summary>
        /// The message text itself is the limiter key. A message with changing details, such as an
        /// exception message, is therefore limited separately for each distinct text.
        /// </summary>
        internal static void WarnRateLimited(string message)
        {
            LogRateLimited(message, false);
        }

        /// <summary>
        /// Unlike the warning path, the caller supplies the limiter key, so messages with changing
        /// details can share one limit.
        /// </summary>
        internal static void LogVerboseRateLimited(string key, string message)
        {
            if (ZombieLogisticsPlugin.Settings == null)
            {
                return;
            }
            if (!ZombieLogisticsPlugin.Settings.VerboseLogging.Value)
            {
                return;
            }
            // Environment.TickCount is in milliseconds, the same unit as the intervals given to
            // the limiters.
            if (!VerboseRateLimiter.ShouldLog(key, Environment.TickCount))
            {
                return;
            }
            if (ZombieLogisticsPlugin.Log != null)
            {
                ZombieLogisticsPlugin.Log.LogInfo(message);
            }
        }

        internal static void ErrorRateLimited(string message)
        {
            LogRateLimited(message, true);
        }

        private static void LogRateLimited(string message, bool isError)
        {
            int now = Environment.TickCount;
            // Errors and warnings are tracked by separate limiters, so a text logged as a warning
            // does not suppress the same text logged as an error.
            if (!(isError ? ErrorRateLimiter : WarningRateLimiter).ShouldLog(message, now))
            {
                return;
            }
            if (ZombieLogisticsPlugin.Log == null)
            {
                return;
            }
            if (isError)
            {
                ZombieLogisticsPlugin.Log.LogError(message);
            }
            else
            {
                ZombieLogisticsPlugin.Log.LogWarning(message);
            }
        }

        /// <summary>
        /// Prefers the assembly of the running SharedStorage plugin instance, then falls back to
        /// lookup by assembly-qualified name. Either way, all three types must come from one
        /// assembly.
        /// </summary>
        private static bool TryResolveTypes(out Type apiType, out Type snapshotType, out Type containerType)
        {
            apiType = null;
            snapshotType = null;
            containerType = null;

            PluginInfo sharedStoragePluginInfo;
            // A null Instance, or an assembly lacking any of the types, sends the lookup to the
            // name-based fallback below.
            if (Chainloader.PluginInfos.TryGetValue(SharedStoragePluginGuid, out sharedStoragePluginInfo) && sharedStoragePluginInfo != null && sharedStoragePluginInfo.Instance != null
                && TryGetTypesFromAssembly(sharedStoragePluginInfo.Instance.GetType().Assembly, out apiType, out snapshotType, out containerType))
            {
                return true;
            }

            // Appends the assembly's simple name to each full type name. With throwOnError false,
            // a missing type gives null instead of an exception.
            string assemblySuffix = ", " + SharedStorageAssemblyName;
            apiType = Type.GetType(ApiTypeName + assemblySuffix, false);
            snapshotType = Type.GetType(SnapshotTypeName + assemblySuffix, false);
            containerType = Type.GetType(ContainerTypeName + assemblySuffix, false);
            return AreSameAssembly(apiType, snapshotType, containerType);
        }

        private static bool TryGetTypesFromAssembly(Assembly assembly, out Type apiType, out Type snapshotType, out Type containerType)
        {
            apiType = null;
            snapshotType = null;
            containerType = null;
            if (assembly == null)
            {
                return false;
            }
            apiType = assembly.GetType(ApiTypeName, false);
            snapshotType = assembly.GetType(SnapshotTypeName, false);
            containerType = assembly.GetType(ContainerTypeName, false);
            return AreSameAssembly(apiType, snapshotType, containerType);
        }

        /// <summary>
        /// Rejects any null type and any mix of assemblies, so types from two different
        /// SharedStorage copies are never paired.
        /// </summary>
        private static bool AreSameAssembly(Type apiType, Type snapshotType, Type containerType)
        {
            return apiType != null
                && snapshotType != null
                && containerType != null
                && apiType.Assembly == snapshotType.Assembly
                && snapshotType.Assembly == containerType.Assembly;
        }
    }
}
