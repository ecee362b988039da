/*
 * Exercises plugin start-up and shutdown through World.Load and Chainloader.Unload. It judges what
 * got installed by the Harmony owner ids that PatchOwners returns. Each patch group is applied on
 * its own, so a failing group is rolled back without touching the others. A config that disables
 * the plugin, or a SharedStorage that is missing or not yet operational, leaves the game with no
 * patches at all.
 */
using System;
using System.Linq;
using BepInEx.Bootstrap;
using GK2.SharedStorage;
using HarmonyLib;
using Xunit;

namespace GK2.ZombieLogistics.Tests
{
    public sealed class LoadTests : World
    {
        [Fact]
        public void Load_installs_three_groups_and_the_patched_game_runs_the_patch()
        {
            Chest(Home, "chest_home", 10f, "log", 1);
            Chest(Far, "chest_far", 10f, "log", 8);
            ZombieWgoData porter = Zombie("porter");

            Load();

            // The closing log line reports active groups against registered groups.
            Assert.EndsWith("Active groups=3/3.", Log.Trim());
            Assert.Equal(new[] { "gk2.zombielogistics.caretaker", "gk2.zombielogistics.gardener", "gk2.zombielogistics.porter" },
                PatchOwners().OrderBy(owner => owner));
            // Home's 1 log plus far's 8 logs gives 9, which shows the installed porter patch
            // counts the whole pool.
            Assert.Equal(9, porter.GetPorterSourceItemCount("log"));
        }

        [Fact]
        public void Enabled_false_patches_nothing()
        {
            // The config is written before Load, so the plugin reads it at start-up.
            WriteConfig(ZombieLogisticsPlugin.PluginGuid, "[General]\nEnabled = false\n");

            Load();

            Assert.Contains("disabled by config", Log);
            Assert.Empty(PatchOwners());
        }

        [Theory]
        [InlineData(false, "SharedStorage plugin is not loaded")]
        [InlineData(true, "SharedStorage API is not operational")]
        public void Without_an_operational_SharedStorage_nothing_is_patched(bool registered, string warning)
        {
            // Loaded after the plug-in, SharedStorage is registered but not yet operational.
            Load(registered ? new[] { typeof(ZombieLogisticsPlugin), typeof(SharedStoragePlugin) } : new[] { typeof(ZombieLogisticsPlugin) });

            // The warning carries the plugin's display name as its log source.
            Assert.Contains("[Warning:Zombie Cross-Zone Logistics] " + warning, Log);
            Assert.Contains("Vanilla behavior remains active.", Log);
            Assert.Empty(PatchOwners());
        }

        [Fact]
        public void A_group_that_fails_to_patch_is_rolled_back_alone()
        {
            ZombieWgoData porter = Zombie("porter");
            // The broken group pairs a working postfix with a patch aimed at a method that does
            // not exist. Patching the second fails, so the first has to be undone as well.
            PatchGroup broken = new PatchGroup("Broken", typeof(NegativeCountPatch), typeof(MissingMethodPatch));
            PatchRegistry.Groups.Add(broken);
            try
            {
                Load();
            }
            finally
            {
                // Removed in finally so the shared registry does not carry the group into other
                // tests.
                PatchRegistry.Groups.Remove(broken);
            }

            Assert.Contains("Group 'Broken' disabled after patch failure", Log);
            Assert.EndsWith("Active groups=3/4.", Log.Trim());
            Assert.DoesNotContain("gk2.zombielogistics.broken", PatchOwners());
            // The count is 0 rather than the -1 the NegativeCountPatch postfix would force, so
            // that postfix was not left applied.
            Assert.Equal(0, porter.GetPorterSourceItemCount("log"));
        }

        [Fact]
        public void Unload_removes_every_patch_and_clears_hard_stops()
        {
            Load();
            // A hard stop is marked before unloading so the test can show that Unload clears it.
            ZombieFailureGuard.Mark("zombie", ZombieRole.Porter);

            Chainloader.Unload();

            Assert.Empty(PatchOwners());
            Assert.False(ZombieFailureGuard.IsMarked("zombie", ZombieRole.Porter));
        }

        [HarmonyPatch(typeof(ZombieWgoData), "GetPorterSourceItemCount")]
        private static class NegativeCountPatch
        {
            /// <summary>
            /// Overwrites whatever the patched method returned.
            /// </summary>
            private static void Postfix(ref int __result)
            {
                __result = -1;
            }
        }

        [HarmonyPatch(typeof(ZombieWgoData), "NoSuchMethod")]
        private static class MissingMethodPatch
        {
            /// <summary>
            /// The body is empty; only the missing target matters.
            /// </summary>
            private static void Prefix()
            {
            }
        }
    }
}
