/*
 * Checks the caretaker's game entry points after Load, in a world with a Home and a Far zone. Each
 * fact stocks chests and calls the order search, the move to a container or the pickup. It then
 * asserts on chest counts, the order's IsTaken flag, the caretaker's state and its path
 * destination. Together the facts pin down four things: berries in the other zone count toward the
 * 5-berry order, a container that blacklists berries does not count, the caretaker heads for the
 * nearest home container, and a pickup that cannot cover the shortfall withdraws nothing and frees
 * the order.
 */
using UnityEngine;
using Xunit;

namespace GK2.ZombieLogistics.Tests
{
    /// <summary>
    /// xUnit builds a new instance for each fact, so every test gets its own caretaker, its own
    /// worker and an untaken order for 5 berries.
    /// </summary>
    public sealed class CaretakerTests : World
    {
        private readonly ZombieWgoData caretaker;
        private readonly WgoData worker;
        private readonly DeliveryOrder order;

        public CaretakerTests()
        {
            caretaker = Zombie("caretaker");
            worker = Register(new WgoData("zombie_worker") { Position = new Vector3(3f, 0f, 3f) });
            order = new DeliveryOrder { Item = new Item("berry", 5), TargetWgoUniqueId = worker.UniqueId };
            Home.orders.Add(order);
        }

        /// <summary>
        /// The order must be taken first, because the move looks up the caretaker's executing order
        /// and returns false without one.
        /// </summary>
        private void TakeOrderAndHeadForContainer()
        {
            caretaker.CaretakerTryGetNewOrder();
            caretaker.CaretakerTryMoveToNearestInventoryWithRequiredItemCountToPickUp();
        }

        [Fact]
        public void Order_search_counts_the_other_zone_and_outside_it_the_game_check_stands()
        {
            Chest(Home, "chest_home", 10f, "berry", 2);
            Chest(Far, "chest_far", 10f, "berry", 3);
            Load();

            Assert.False(Home.CanDeliveryOrderBeTakenOnExecution(order, 0));
            Assert.True(caretaker.CaretakerTryGetNewOrder());
            Assert.True(order.IsTaken);
        }

        [Fact]
        public void Order_search_counts_only_containers_that_accept_the_item()
        {
            Chest(Home, "chest_home", 10f, "berry", 2);
            WgoData far = Chest(Far, "chest_far", 10f, "berry", 3);
            // With berry blacklisted on the far chest, only Home's 2 count, which is short of 5.
            far.Definition.inventoryBlackList.Add(Def("berry"));
            Load();

            Assert.False(caretaker.CaretakerTryGetNewOrder());
        }

        [Fact]
        public void Anchor_is_the_nearest_pool_container_of_the_zone()
        {
            // chest_near holds no berries yet becomes the destination. chest_away holds all five,
            // and chest_far lies in the other zone.
            WgoData near = Chest(Home, "chest_near", 4f);
            Chest(Home, "chest_away", 20f, "berry", 5);
            Chest(Far, "chest_far", 1f, "berry", 5);
            Load();

            TakeOrderAndHeadForContainer();
            Assert.Equal(near.Position, caretaker.MovementComponent.Destination);
        }

        [Fact]
        public void A_failed_move_to_the_anchor_hands_the_search_back_to_the_game()
        {
            // The anchor is missing from the world, so the move to it throws.
            WgoData near = Chest(Home, "chest_near", 4f);
            MainGame.WorldData.wgos.Remove(near);
            WgoData away = Chest(Home, "chest_away", 20f, "berry", 5);
            Load();

            caretaker.CaretakerTryGetNewOrder();
            // After the failed move, the game's own search runs, and chest_away is the only home
            // chest holding 5 berries.
            Assert.True(caretaker.CaretakerTryMoveToNearestInventoryWithRequiredItemCountToPickUp());
            Assert.Equal(away.Position, caretaker.MovementComponent.Destination);
        }

        [Fact]
        public void Pickup_waits_for_the_loading_delay_then_withdraws_the_shortfall_from_the_pool()
        {
            WgoData anchor = Chest(Home, "chest_near", 4f, "berry", 2);
            WgoData other = Chest(Home, "chest_away", 20f, "berry", 1);
            WgoData far = Chest(Far, "chest_far", 10f, "berry", 10);
            Load();
            // Carrying 1 berry leaves a shortfall of 4. One second alone stays under the loading
            // delay and takes nothing. The extra 0.5 reaches it, and the 4 berries come out as 2
            // from the anchor, 1 from chest_away and 1 from Far. That leaves 0, 0 and 9 in the
            // chests and a portable count of 5.
            caretaker.CaretakerPortableItem = new Item("berry", 1);
            TakeOrderAndHeadForContainer();

            caretaker.CaretakerTryPickUpFromInventory(1f);
            Assert.Equal(2, Count(anchor, "berry"));

            caretaker.CaretakerTryPickUpFromInventory(0.5f);
            Assert.Equal(new[] { 0, 0, 9 }, new[] { Count(anchor, "berry"), Count(other, "berry"), Count(far, "berry") });
            Assert.Equal(5, caretaker.CaretakerPortableItem.Count);
            Assert.Equal(ZombieWgoData.ZombieCaretakerState.MoveToZombie, caretaker.CaretakerState);
            Assert.Equal(worker.Position, caretaker.MovementComponent.Destination);
        }

        [Fact]
        public void Pickup_short_of_the_shortfall_takes_nothing_and_takes_the_fail_path()
        {
            WgoData home = Chest(Home, "chest_home", 4f, "berry", 2);
            WgoData far = Chest(Far, "chest_far", 10f, "berry", 3);
            Load();
            TakeOrderAndHeadForContainer();
            // The berry is removed after the order was accepted. Home's 2 plus Far's 2 is then 4,
            // and that falls short of 5 only at pickup.
            far.Inventory.RemoveItemById("berry", 1);

            caretaker.CaretakerTryPickUpFromInventory(1.5f);

            Assert.Equal(new[] { 2, 2 }, new[] { Count(home, "berry"), Count(far, "berry") });
            Assert.Null(caretaker.CaretakerPortableItem);
            Assert.False(order.IsTaken);
            Assert.Equal(ZombieWgoData.ZombieCaretakerState.MoveToStation, caretaker.CaretakerState);
            Assert.Equal(caretaker.AttachedWgoData.Position, caretaker.MovementComponent.Destination);
        }

        [Fact]
        public void Pickup_in_a_zone_whose_containers_are_all_excluded_fails_without_withdrawing()
        {
            WgoData home = Chest(Home, "chest_home", 4f, "berry", 5);
            WgoData far = Chest(Far, "chest_far", 10f, "berry", 5);
            Load();
            TakeOrderAndHeadForContainer();
            // Set after the caretaker has headed for chest_home, so the exclusion first counts at
            // pickup. It leaves Home with no usable container, and the far chest's 5 berries stay
            // put as well.
            Settings.ExcludedContainerIdsRaw.Value = "chest_home";

            caretaker.CaretakerTryPickUpFromInventory(1.5f);

            Assert.Equal(new[] { 5, 5 }, new[] { Count(home, "berry"), Count(far, "berry") });
            Assert.Equal(ZombieWgoData.ZombieCaretakerState.MoveToStation, caretaker.CaretakerState);
            Assert.False(order.IsTaken);
        }
    }
}
