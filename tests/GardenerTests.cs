/*
 * Checks that the gardener's order check and seed pickup draw on the pooled chests of the home and
 * far zones rather than on one chest. Each test stocks chests through the World helpers and calls
 * Load. It then calls GardenerTryGetNewOrder before GardenerTryTakeSeedsFromMultiInventory,
 * because the pickup works on the order that the check took. The constructor queues one star-group
 * plant order for four seeds. The order targets a bed at (7, 0, 7), and every test shares it.
 */
using UnityEngine;
using Xunit;

namespace GK2.ZombieLogistics.Tests
{
    public sealed class GardenerTests : World
    {
        private readonly ZombieWgoData gardener;
        private readonly WgoData bed;
        private readonly PlantOrder order;

        public GardenerTests()
        {
            gardener = Zombie("gardener");
            bed = Register(new WgoData("garden_bed") { Position = new Vector3(7f, 0f, 7f) });
            // The order asks for 4 of a star-group item, so one seed kind whose pooled total
            // reaches 4 can cover it. The tests below rely on this.
            order = new PlantOrder { Item = new Item("seed_star", 4), isStarGroupItem = true, TargetWgoUniqueId = bed.UniqueId };
            Home.orders.Add(order);
        }

        [Fact]
        public void Plant_check_takes_a_star_group_order_that_one_seed_of_the_pool_covers()
        {
            // Home holds red 1 and blue 1, and far holds blue 3. Blue totals 4 across the pool and
            // meets the need, though neither chest meets it alone.
            Chest(Home, "chest_home", 10f, "seed_red", 1, "seed_blue", 1);
            Chest(Far, "chest_far", 10f, "seed_blue", 3);
            Load();

            Assert.True(gardener.GardenerTryGetNewOrder());
            Assert.True(order.IsTaken);
        }

        [Fact]
        public void Plant_check_with_too_little_of_every_seed_is_not_taken()
        {
            // Red totals 3 and blue totals 3. Seed kinds are not mixed to reach 4, so the order
            // stays free.
            Chest(Home, "chest_home", 10f, "seed_red", 2);
            Chest(Far, "chest_far", 10f, "seed_red", 1, "seed_blue", 3);
            Load();

            Assert.False(gardener.GardenerTryGetNewOrder());
        }

        [Fact]
        public void Plant_check_of_a_started_target_stays_with_the_game()
        {
            Chest(Home, "chest_home", 10f);
            Chest(Far, "chest_far", 10f, "seed_blue", 4);
            // A craft already started on the target makes the check return false, even with 4 blue
            // seeds in stock.
            bed.CraftComponent.IsStarted = true;
            Load();

            Assert.False(gardener.GardenerTryGetNewOrder());
        }

        [Fact]
        public void Seed_pickup_withdraws_what_the_gardener_lacks_and_heads_for_the_target()
        {
            WgoData home = Chest(Home, "chest_home", 10f, "seed_blue", 1);
            WgoData far = Chest(Far, "chest_far", 10f, "seed_blue", 5);
            // The gardener already carries 1 blue, so only 3 more are withdrawn. Home's single
            // blue goes first, then 2 come from far. That leaves the chests at 0 and 3 and puts 4
            // in the worker inventory.
            gardener.WorkerInventory.Data.items.Add(new Item("seed_blue", 1));
            Load();
            gardener.GardenerTryGetNewOrder();

            gardener.GardenerTryTakeSeedsFromMultiInventory();

            Assert.Equal(new[] { 0, 3 }, new[] { Count(home, "seed_blue"), Count(far, "seed_blue") });
            Assert.Equal(4, gardener.WorkerInventory.Data.GetTotalCountInInventory("seed_blue"));
            Assert.Equal(ZombieWgoData.ZombieGardenerState.MoveToTarget, gardener.GardenerState);
            Assert.Equal(bed.Position, gardener.MovementComponent.Destination);
        }

        /// <summary>
        /// The first row loses 2 seeds after the check, leaving 2 for a need of 4. The second row
        /// keeps the stock but gives the inventory only 2 slots.
        /// </summary>
        [Theory]
        [InlineData(2, 10, "cannot resolve seed stock")]
        [InlineData(0, 2, "worker inventory cannot hold the order")]
        public void Seed_pickup_without_stock_or_room_releases_the_order_and_keeps_the_stock(int lostStock, int room, string warning)
        {
            Chest(Home, "chest_home", 10f);
            WgoData far = Chest(Far, "chest_far", 10f, "seed_blue", 4);
            Load();
            gardener.GardenerTryGetNewOrder();
            // The stock changes after the order is taken, so the failure appears at pickup rather
            // than at the check.
            far.Inventory.RemoveItemById("seed_blue", lostStock);
            gardener.WorkerInventory.Data.InventorySize = room;

            gardener.GardenerTryTakeSeedsFromMultiInventory();

            // In both rows nothing is withdrawn and the order is released. The gardener then heads
            // back to the object it is attached to.
            Assert.Contains(warning, Log);
            Assert.Equal(4 - lostStock, Count(far, "seed_blue"));
            Assert.Equal(0, gardener.WorkerInventory.Data.InventoryFillSize);
            Assert.False(order.IsTaken);
            Assert.Equal(ZombieWgoData.ZombieGardenerState.MoveToStation, gardener.GardenerState);
            Assert.Equal(gardener.AttachedWgoData.Position, gardener.MovementComponent.Destination);
        }

        [Fact]
        public void Carried_seeds_that_cover_the_order_send_the_gardener_straight_to_the_target()
        {
            Chest(Home, "chest_home", 10f);
            WgoData far = Chest(Far, "chest_far", 10f, "seed_red", 4);
            // Carrying all 4 red seeds covers the order, so pickup leaves far's 4 red untouched
            // and moves straight to the bed.
            gardener.WorkerInventory.Data.items.Add(new Item("seed_red", 4));
            Load();

            Assert.True(gardener.GardenerTryGetNewOrder());
            gardener.GardenerTryTakeSeedsFromMultiInventory();

            Assert.Equal(4, Count(far, "seed_red"));
            Assert.Equal(ZombieWgoData.ZombieGardenerState.MoveToTarget, gardener.GardenerState);
            Assert.Equal(bed.Position, gardener.MovementComponent.Destination);
        }
    }
}
