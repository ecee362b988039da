/*
 * Tests the porter patches against a station that lists log, stone, boulder and berry, with a
 * six-slot porter inventory. Only the first three items are enabled, through game resources on the
 * attached station object. Home holds 1 log. Far holds 8 log, 8 stone, 1 boulder and 4 berry, and
 * the zone's start and end points lie at x = -5 and x = -50. Delivery start fills cargo from the
 * pool before it moves the porter.
 */
using UnityEngine;
using Xunit;

namespace GK2.ZombieLogistics.Tests
{
    public sealed class PorterTests : World
    {
        private readonly ZombieWgoData porter;
        private readonly PorterStationDef station = new PorterStationDef { id = "porter_station", targetWorldZone = "town" };
        private readonly WgoData home;
        private readonly WgoData far;

        public PorterTests()
        {
            porter = Zombie("porter");
            porter.porterInventory = new Inventory(6);
            // The porter starts at its station; a successful delivery start clears this flag.
            porter.SetGameRes("is_staying_at_porter_station", 1);
            foreach (string id in new[] { "log", "stone", "boulder" })
            {
                station.items.Add(new NeedItemData { id = id });
                // A value of 1 enables the item. Berry never gets one, so it stays out of the
                // cargo.
                porter.AttachedWgoData.SetGameRes(id, 1);
            }
            station.items.Add(new NeedItemData { id = "berry" });
            GameBalance.Me.data.Add(station);
            Home.Definition.porterStartPoint = "start";
            Home.Definition.porterEndPoint = "end";
            MainGame.WorldData.gdPointsData.points.Add(new GDPointData { id = "start", Position = new Vector3(-5f, 0f, 0f) });
            MainGame.WorldData.gdPointsData.points.Add(new GDPointData { id = "end", Position = new Vector3(-50f, 0f, 0f) });
            home = Chest(Home, "chest_home", 10f, "log", 1);
            far = Chest(Far, "chest_far", 10f, "log", 8, "stone", 8, "boulder", 1, "berry", 4);
        }

        /// <summary>
        /// Summarises the three enabled items the porter carries, for whole-cargo assertions.
        /// </summary>
        private string Cargo()
        {
            InventoryData data = porter.porterInventory.Data;
            return "boulder=" + data.GetTotalCountInInventory("boulder") + " log=" + data.GetTotalCountInInventory("log")
                + " stone=" + data.GetTotalCountInInventory("stone");
        }

        [Fact]
        public void Source_count_is_the_pool_total_and_zero_with_every_local_container_excluded()
        {
            Load();

            Assert.Equal(9, porter.GetPorterSourceItemCount("log"));
            // Excluding the only local chest leaves no anchor, so the count drops to 0 even though
            // far still holds 8 logs.
            Settings.ExcludedContainerIdsRaw.Value = "chest_home";
            Assert.Equal(0, porter.GetPorterSourceItemCount("log"));
        }

        [Fact]
        public void Fill_shares_the_free_slots_evenly_over_the_enabled_items_in_stock()
        {
            Load();

            // Six slots over three items gives 2 each. Boulder has only 1 in stock, and its spare
            // slot goes to stone.
            porter.PorterFillRemainingEmptySlotsEvenly(station);

            Assert.Equal("boulder=1 log=2 stone=3", Cargo());
            // Logs come from home's single log first and then 1 from far, leaving 0 and 7. Stone
            // drops from 8 to 5, and berry stays at 4.
            Assert.Equal(new[] { 0, 7, 5, 4 }, new[] { Count(home, "log"), Count(far, "log"), Count(far, "stone"), Count(far, "berry") });
        }

        [Fact]
        public void Delivery_start_fills_the_porter_from_the_pool_and_sends_it_from_start_to_end()
        {
            Load();

            Assert.True(porter.PorterCheckDeliveryStart());

            Assert.Equal("boulder=1 log=2 stone=3", Cargo());
            // The porter is placed at the start point and sent toward the end point.
            Assert.Equal(new Vector3(-5f, 0f, 0f), porter.Position);
            Assert.Equal(new Vector3(-50f, 0f, 0f), porter.MovementComponent.Destination);
            Assert.Equal(0, porter.GetGameResInt("is_staying_at_porter_station"));
            Assert.Equal(1, porter.GetGameResInt("is_moving_to_target_world_zone"));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void A_trip_to_a_zone_inside_the_pool_is_skipped_when_the_setting_says_so(bool skip)
        {
            // The target zone lies inside the pool. With skipping on, the check returns false and
            // stone stays at 8; with it off, 3 stone are loaded as usual.
            station.targetWorldZone = "far";
            Load();
            Settings.PorterSkipPoolInternalTransport.Value = skip;

            Assert.Equal(!skip, porter.PorterCheckDeliveryStart());
            Assert.Equal(skip ? 8 : 5, Count(far, "stone"));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void A_trip_to_custom_targets_inside_the_pool_runs_only_for_a_warehouse(bool warehouse)
        {
            // The far chest is the only custom target, so whether the trip runs depends on that
            // chest's interaction type.
            station.customTargets.Add(far.UniqueId);
            far.Definition.interactionType = warehouse ? WGODef.InteractionType.OpenWarehouseInterface : WGODef.InteractionType.None;
            Load();

            Assert.Equal(warehouse, porter.PorterCheckDeliveryStart());
        }

        [Fact]
        public void A_missing_start_point_after_loading_blocks_the_game_start()
        {
            // Dropping the start point makes delivery start fail only after cargo is loaded. The
            // cargo is kept, the game's own start is blocked, and the porter stays at its station.
            MainGame.WorldData.gdPointsData.points.RemoveAt(0);
            Load();

            Assert.False(porter.PorterCheckDeliveryStart());

            Assert.Contains("partially loaded cargo; vanilla fallback is blocked", Log);
            Assert.Equal("boulder=1 log=2 stone=3", Cargo());
            Assert.Equal(1, porter.GetGameResInt("is_staying_at_porter_station"));
        }
    }
}
