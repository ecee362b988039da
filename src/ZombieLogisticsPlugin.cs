/*
 * BepInEx entry point. Awake stores the logger and settings in static fields and stops early when
 * disabled or when the SharedStorage bridge cannot start. Otherwise it installs each patch group
 * under its own Harmony instance. Groups that install are recorded, and OnDestroy unpatches
 * exactly those and then clears the failure marks.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace GK2.ZombieLogistics
{
    /// <summary>
    /// As a soft dependency, BepInEx loads this plugin after SharedStorage when SharedStorage is
    /// present, and still loads it when it is absent; the bridge then reports it missing.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("gk2.sharedstorage", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class ZombieLogisticsPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "gk2.zombielogistics";
        public const string PluginName = "Zombie Cross-Zone Logistics";
        public const string PluginVersion = "1.0.6";

        /// <summary>
        /// Set first in Awake because the bridge and settings log through these statics.
        /// </summary>
        internal static ManualLogSource Log;
        internal static ZombieLogisticsSettings Settings;

        /// <summary>
        /// Only groups whose classes all patched without an exception are added here.
        /// </summary>
        private readonly List<Harmony> groupHarmonies = new List<Harmony>();

        private void Awake()
        {
            Log = Logger;
            Settings = new ZombieLogisticsSettings(Config);

            // Enabled is read once at startup; a later change only logs a warning.
            if (!Settings.Enabled.Value)
            {
                Log.LogInfo("Zombie Cross-Zone Logistics disabled by config.");
                return;
            }
            if (!SharedStorageBridge.TryInitialize())
            {
                Log.LogWarning("Zombie Cross-Zone Logistics disabled: SharedStorage API is unavailable. Vanilla behavior remains active.");
                return;
            }
            // Per-group lifecycle: a failing group rolls its own patches back and
            // leaves the others installed.
            for (int i = 0; i < PatchRegistry.Groups.Count; i++)
            {
                PatchGroup group = PatchRegistry.Groups[i];
                // Each group gets a distinct id, such as "gk2.zombielogistics.caretaker", so
                // UnpatchSelf removes only that group's patches.
                Harmony groupHarmony = new Harmony("gk2.zombielogistics." + group.Name.ToLowerInvariant());
                try
                {
                    for (int j = 0; j < group.Types.Count; j++)
                    {
                        // If a class throws, the group's already patched classes stay in place
                        // until the rollback below removes them.
                        groupHarmony.CreateClassProcessor(group.Types[j]).Patch();
                    }
                    groupHarmonies.Add(groupHarmony);
                    Log.LogInfo("Zombie Cross-Zone Logistics group '" + group.Name + "' active ("
                        + group.Types.Count + " patch class(es)).");
                }
                catch (Exception ex)
                {
                    try
                    {
                        // A rollback error is logged separately and does not stop the remaining
                        // groups.
                        groupHarmony.UnpatchSelf();
                    }
                    catch (Exception rollbackEx)
                    {
                        Log.LogError("Group '" + group.Name + "' rollback failed. " + rollbackEx);
                    }
                    Log.LogError("Group '" + group.Name + "' disabled after patch failure; vanilla behavior is used for this role. " + ex);
                }
            }
            // Reports, for example, "Active groups=2/3" when one group failed.
            Log.LogInfo("Zombie Cross-Zone Logistics " + PluginVersion + " loaded. Active groups="
                + groupHarmonies.Count + "/" + PatchRegistry.Groups.Count + ".");
        }

        private void OnDestroy()
        {
            for (int i = 0; i < groupHarmonies.Count; i++)
            {
                try
                {
                    // Each group is unpatched in its own try, so one failure does not leave later
                    // groups patched.
                    groupHarmonies[i].UnpatchSelf();
                }
                catch (Exception ex)
                {
                    if (Log != null)
                    {
                        Log.LogWarning("Harmony cleanup failed: " + ex);
                    }
                }
            }
            groupHarmonies.Clear();
            // Runs after the unpatch loop, even when some unpatch calls failed.
            ZombieFailureGuard.ClearAll();
        }
    }
}
