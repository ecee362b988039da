/*
 * Checks that the plug-in's settings take effect on a loaded world without a restart, and that a
 * hard-stopped zombie stays out of its role. Each test stocks chests through World, queues orders
 * in the home zone and loads the plug-ins. It then changes a setting, or walks one caretaker
 * through its steps, and reads the results or the captured log. The home chest alone never holds
 * enough for an order; only pooling with the far chest can fill it. So a fall back to the game's
 * own behaviour shows up as a false result.
 */
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

namespace GK2.ZombieLogistics.Tests
{
    public sealed class SettingsAndHardStopTests : World
    {
        private readonly ZombieWgoData caretaker;
        private readonly WgoData worker;

        public SettingsAndHardStopTests()
        {
            caretaker = Zombie("caretaker");
            worker = Register(new WgoData("zombie_worker") { Position = new Vector3(3f, 0f, 3f) });
        }

        /// <summary>
        /// Queues a berry delivery of count for target in the home zone, behind any earlier orders,
        /// and returns it so tests can check IsTaken.
        /// </summary>
        private DeliveryOrder Order(int count, SGuid target)
        {
            DeliveryOrder order = new DeliveryOrder { Item = new Item("berry", count), TargetWgoUniqueId = target };
            Home.orders.Add(order);
            return order;
        }

        [Fact]
        public void Disabled_roles_go_back_to_the_game_at_once()
        {
            Chest(Home, "chest_home", 10f, "berry", 2, "log", 1);
            Chest(Far, "chest_far", 10f, "berry", 8, "seed_blue", 8, "log", 8);
            Order(5, worker.UniqueId);
            Home.orders.Add(new PlantOrder { Item = new Item("seed_blue", 4), TargetWgoUniqueId = worker.UniqueId });
            ZombieWgoData gardener = Zombie("gardener");
            Load();
            // The 9 is the home chest's 1 log plus the far chest's 8, so porter counting spans
            // both zones before the setting changes.
            Assert.Equal(9, caretaker.GetPorterSourceItemCount("log"));

            // The raw value mixes ';' and '|', spaces and letter case, and all three roles turn
            // off below, so each of these forms is read.
            Settings.DisabledZombieTypesRaw.Value = "Porter; gardener|CARETAKER";

            // Only the home chest's 1 log remains once the porter role is off.
            Assert.Equal(1, caretaker.GetPorterSourceItemCount("log"));
            // Home holds 2 berries against an order of 5 and no seed_blue for the plant order of
            // 4, so neither role can succeed without the far chest.
            Assert.False(caretaker.CaretakerTryGetNewOrder());
            Assert.False(gardener.GardenerTryGetNewOrder());
        }

        [Fact]
        public void Excluded_containers_leave_the_pool_at_once_and_an_all_excluded_zone_fails_closed()
        {
            Chest(Home, "chest_home", 10f, "berry", 5);
            Chest(Far, "chest_far", 10f, "berry", 8);
            Order(5, worker.UniqueId);
            Load();

            Settings.ExcludedContainerIdsRaw.Value = "chest_far";
            // Excluding the far chest leaves only the home chest's 5 berries.
            Assert.Equal(5, caretaker.GetPorterSourceItemCount("berry"));
            // The new value replaces the old one, so chest_far is back in the pool. Even so, with
            // every home container excluded the caretaker gets no order, although the far chest
            // holds 8.
            Settings.ExcludedContainerIdsRaw.Value = "chest_home";
            Assert.False(caretaker.CaretakerTryGetNewOrder());
        }

        [Fact]
        public void A_zone_that_SharedStorage_excludes_fails_closed()
        {
            // The config is written before Load, so SharedStorage's exclusion of the home zone is
            // in place when the plug-ins load.
            WriteConfig("gk2.sharedstorage", "[General]\nExcludedZoneIds = home\n");
            Chest(Home, "chest_home", 10f, "berry", 5);
            Order(5, worker.UniqueId);
            Load();

            Assert.False(caretaker.CaretakerTryGetNewOrder());
            Assert.Contains("fail-closed to avoid vanilla bypass", Log);
        }

        [Fact]
        public void Verbose_logging_adds_the_snapshot_lines_and_Enabled_asks_for_a_restart()
        {
            Chest(Home, "chest_home", 10f, "log", 1);
            Load();

            // With verbose logging off, a count writes no snapshot line.
            caretaker.GetPorterSourceItemCount("log");
            Assert.DoesNotContain("SharedStorage snapshot:", Log);
            Settings.VerboseLogging.Value = true;
            caretaker.GetPorterSourceItemCount("log");
            // The one local source is the home chest; no far chest exists in this test.
            Assert.Contains("SharedStorage snapshot: localSources=1, remoteSources=0", Log);

            Settings.Enabled.Value = false;
            // Changing Enabled on a loaded plug-in logs that a restart is needed.
            Assert.Contains("Enabled changed in config; this setting requires a restart.", Log);
        }

        [Fact]
        public void A_hard_stopped_zombie_does_nothing_in_that_role_until_unloaded()
        {
            Chest(Home, "chest_home", 10f, "berry", 5);
            // The first order's zombie is missing from the world, so the move to it fails after the pickup.
            DeliveryOrder lost = Order(2, SGuid.New());
            // next targets the registered worker, so it can still be delivered.
            DeliveryOrder next = Order(1, worker.UniqueId);
            // A second caretaker in the same role shows that the stop is held per zombie.
            ZombieWgoData other = Zombie("caretaker");
            Load();
            // The caretaker takes an order, moves to a chest and picks up, using the loading time
            // of 1.5 set in World.
            caretaker.CaretakerTryGetNewOrder();
            caretaker.CaretakerTryMoveToNearestInventoryWithRequiredItemCountToPickUp();
            caretaker.CaretakerTryPickUpFromInventory(1.5f);
            Assert.Contains("Zombie Caretaker is hard-stopped", Log);

            Assert.False(caretaker.CaretakerTryGetNewOrder());
            Assert.False(caretaker.CaretakerTryGetNewOrder());
            // The stop is logged once, however often the stopped zombie is asked again.
            Assert.Single(Log.Split('\n'), line => line.Contains("hard-stopped"));
            Assert.True(other.CaretakerTryGetNewOrder());
            // lost is still marked taken after the stop.
            Assert.True(lost.IsTaken);

            // Unloading and loading again clears the hard stop, and the caretaker takes orders
            // again.
            Chainloader.Unload();
            Load();
            Assert.True(caretaker.CaretakerTryGetNewOrder());
            Assert.True(next.IsTaken);
        }
    }
}
