/*
 * Unit tests for the pure rule helpers: log rate limiting, settings parsing, network build
 * classification, seed choice and carried-seed policy, the porter's pool-internal trip policy, and
 * reflective validation of the SharedStorage API shape. Each helper is called directly with plain
 * values and delegates, with no game world, so each row pins one branch of a decision.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GK2.SharedStorage;
using Xunit;

namespace GK2.ZombieLogistics.Tests
{
    public sealed class RulesTests
    {
        [Fact]
        public void Rate_limiter_holds_a_key_for_its_interval_across_the_tick_wrap_and_forgets_the_oldest_key()
        {
            // Each key is held for 100 ticks, and only 1 key is remembered.
            LogRateLimiter limiter = new LogRateLimiter(100, 1);
            Assert.True(limiter.ShouldLog("a", int.MaxValue - 10));
            // Counted across the wrap from int.MaxValue - 10, int.MinValue + 50 is only 61 ticks
            // later, so it is suppressed.
            Assert.False(limiter.ShouldLog("a", int.MinValue + 50));
            // Exactly 100 ticks have passed, so the key logs again.
            Assert.True(limiter.ShouldLog("a", int.MinValue + 89));
            Assert.True(limiter.ShouldLog("b", int.MinValue + 90));
            // Logging b pushed a out, so a logs again only 2 ticks after it last did.
            Assert.True(limiter.ShouldLog("a", int.MinValue + 91));
            Assert.True(limiter.ShouldLog("", 0));
        }

        [Fact]
        public void Settings_parser_reads_roles_in_any_case_and_separator_and_keeps_container_ids_as_typed()
        {
            // Roles split on semicolons, bars, commas and spaces, and case is ignored. The unknown
            // role is dropped, leaving 4. Container ids are trimmed, empty entries are dropped,
            // and their case is kept.
            SettingsData parsed = SettingsParser.Parse(" Porter; GARDENER|caretaker,conveyor_transporter, bogus ", " chest_a ,, Chest_B ");

            Assert.Equal(4, parsed.DisabledZombieTypes.Count);
            Assert.Equal(new[] { "chest_a", "Chest_B" }, parsed.ExcludedContainerIds);
            Assert.Empty(SettingsParser.Parse(null, " ").ExcludedContainerIds);
        }

        /// <summary>
        /// No snapshot gives Unavailable. Candidates that are ineligible, or that lack an anchor,
        /// are BlockedByExclusion. No local candidates and no anchor gives Unavailable.
        /// </summary>
        [Theory]
        [InlineData(false, true, true, true, "Unavailable")]
        [InlineData(true, true, false, true, "BlockedByExclusion")]
        [InlineData(true, true, true, true, "Ready")]
        [InlineData(true, true, true, false, "BlockedByExclusion")]
        [InlineData(true, false, true, false, "Unavailable")]
        public void Network_build_decision(bool snapshot, bool localCandidates, bool eligible, bool anchor, string status)
        {
            Assert.Equal(status, NetworkBuildDecision.Classify(snapshot, localCandidates, eligible,
                anchor ? new FakeSource("anchor", 1f, 0) : null).ToString());
        }

        /// <summary>
        /// The stock is 1 red and 5 blue. A need of 3 skips red and picks blue, while a need of 0
        /// picks red, the first usable candidate. The blank candidate is never chosen. A need of 6,
        /// or refusing blue, leaves nothing; a throwing filter gives Failed.
        /// </summary>
        [Theory]
        [InlineData(3, null, "Resolved", "seed_blue")]
        [InlineData(0, null, "Resolved", "seed_red")]
        [InlineData(6, null, "Insufficient", null)]
        [InlineData(3, "seed_blue", "Insufficient", null)]
        [InlineData(3, "throw", "Failed", null)]
        public void Seed_resolver_takes_the_first_allowed_candidate_with_enough(int need, string refused, string resolution, string seed)
        {
            string chosen;
            Assert.Equal(resolution, GardenerSeedResolver.TryResolve(new[] { "", "seed_red", "seed_blue" }, need,
                id => { if (refused == "throw") { throw new InvalidOperationException(); } return id != refused; },
                id => id == "seed_red" ? 1 : 5, out chosen).ToString());
            Assert.Equal(seed, chosen);
            // Null delegates with only a blank candidate give Failed.
            Assert.Equal(GardenerSeedResolution.Failed, GardenerSeedResolver.TryResolve(new[] { "" }, 1, null, null, out chosen));
        }

        [Fact]
        public void Seed_inventory_policy_counts_carried_seeds_towards_the_need()
        {
            // The need minus the carried count, clamped at 0. So 5 - 2 is 3, carrying 7 leaves 0,
            // a need of 0 stays 0, and a negative carried count counts as none.
            Assert.Equal(new[] { 3, 0, 0, 5 }, new[]
            {
                GardenerSeedInventoryPolicy.GetRemainingNeed(5, 2), GardenerSeedInventoryPolicy.GetRemainingNeed(5, 7),
                GardenerSeedInventoryPolicy.GetRemainingNeed(0, 1), GardenerSeedInventoryPolicy.GetRemainingNeed(5, -1)
            });
            // Returns the first candidate carried in a positive amount. A dictionary with no entry
            // for any candidate gives null.
            Assert.Equal("b", GardenerSeedInventoryPolicy.SelectCarriedCandidate(new[] { "a", "b" }, new Dictionary<string, int> { { "a", 0 }, { "b", 2 } }));
            Assert.Null(GardenerSeedInventoryPolicy.SelectCarriedCandidate(new[] { "a" }, new Dictionary<string, int>()));
        }

        /// <summary>
        /// With custom targets, a trip is internal only when every target is inside, as in 2 of 2.
        /// Zero targets are never internal. Without custom targets the zone decides, unless
        /// something else happens on the trip.
        /// </summary>
        [Theory]
        [InlineData(true, 2, 2, false, false, true)]
        [InlineData(true, 2, 1, false, false, false)]
        [InlineData(true, 0, 0, true, false, false)]
        [InlineData(false, 0, 0, true, false, true)]
        [InlineData(false, 0, 0, true, true, false)]
        public void Porter_trip_is_pool_internal_only_when_every_target_is_inside_and_nothing_else_happens(
            bool custom, int targets, int inside, bool zoneInside, bool sideEffect, bool internalTrip)
        {
            Assert.Equal(internalTrip, PorterTransportPolicy.IsPoolInternalDestination(custom, targets, inside, zoneInside, sideEffect));
            // Skipping happens only when the setting is on and the trip is internal.
            Assert.Equal(internalTrip, PorterTransportPolicy.ShouldSkipTransport(true, internalTrip));
            Assert.False(PorterTransportPolicy.ShouldSkipTransport(false, true));
        }

        /// <summary>
        /// Validate runs its checks in a fixed order and reports the first that fails. Each fixture
        /// passes every earlier check and breaks exactly the next one. A null API type fails the
        /// first check.
        /// </summary>
        [Theory]
        [InlineData(null, typeof(StorageSnapshot), typeof(SharedContainer), "one or more required API types are missing")]
        [InlineData(typeof(NoVersion), typeof(StorageSnapshot), typeof(SharedContainer), "ApiVersion must be a public const int")]
        [InlineData(typeof(Version2), typeof(StorageSnapshot), typeof(SharedContainer), "ApiVersion must be 1")]
        [InlineData(typeof(NoOperational), typeof(StorageSnapshot), typeof(SharedContainer), "IsOperational must be a public static bool property")]
        [InlineData(typeof(NoSnapshot), typeof(StorageSnapshot), typeof(SharedContainer), "TryGetSnapshot has the wrong signature")]
        [InlineData(typeof(IntSnapshot), typeof(StorageSnapshot), typeof(SharedContainer), "TryGetSnapshot must return bool")]
        [InlineData(typeof(RefSnapshot), typeof(StorageSnapshot), typeof(SharedContainer), "TryGetSnapshot must accept (WorldZoneData, out StorageSnapshot)")]
        [InlineData(typeof(NoEligible), typeof(StorageSnapshot), typeof(SharedContainer), "IsCurrentZoneEligible must be public static bool(WorldZoneData)")]
        [InlineData(typeof(Api<ListSnapshot>), typeof(ListSnapshot), typeof(SharedContainer), "StorageSnapshot.LocalContainers has the wrong type")]
        [InlineData(typeof(Api<LocalOnly>), typeof(LocalOnly), typeof(SharedContainer), "StorageSnapshot.OtherZoneContainers has the wrong type")]
        [InlineData(typeof(Api<Snapshot<NoWgo>>), typeof(Snapshot<NoWgo>), typeof(NoWgo), "SharedContainer.WgoData has the wrong type")]
        [InlineData(typeof(Api<Snapshot<NoInventory>>), typeof(Snapshot<NoInventory>), typeof(NoInventory), "SharedContainer.Inventory has the wrong type")]
        [InlineData(typeof(Api<Snapshot<NoZone>>), typeof(Snapshot<NoZone>), typeof(NoZone), "SharedContainer.Zone has the wrong type")]
        [InlineData(typeof(Api<Snapshot<NoCurrent>>), typeof(Snapshot<NoCurrent>), typeof(NoCurrent), "SharedContainer.IsCurrentZone has the wrong type")]
        public void Api_shape_check_names_the_first_mismatch(Type api, Type snapshot, Type container, string failure)
        {
            string reason;
            Assert.False(SharedStorageApiShape.Validate(api, snapshot, container, typeof(WorldZoneData), typeof(WgoData), typeof(Inventory), out reason));
            Assert.Equal(failure, reason);
        }

        /// <summary>
        /// API stubs that pass ever more checks, from no version up to a TryGetSnapshot with the
        /// wrong return type or parameter modifier.
        /// </summary>
        private static class NoVersion { }
        private static class Version2 { public const int ApiVersion = 2; }
        private static class NoOperational { public const int ApiVersion = 1; }
        private static class NoSnapshot { public const int ApiVersion = 1; public static bool IsOperational { get { return true; } } }

        private static class IntSnapshot
        {
            public const int ApiVersion = 1;
            public static bool IsOperational { get { return true; } }
            public static int TryGetSnapshot(WorldZoneData zone, out StorageSnapshot snapshot) { snapshot = null; return 0; }
        }

        private static class RefSnapshot
        {
            public const int ApiVersion = 1;
            public static bool IsOperational { get { return true; } }
            public static bool TryGetSnapshot(WorldZoneData zone, ref StorageSnapshot snapshot) { return false; }
        }

        private static class NoEligible
        {
            public const int ApiVersion = 1;
            public static bool IsOperational { get { return true; } }
            public static bool TryGetSnapshot(WorldZoneData zone, out StorageSnapshot snapshot) { snapshot = null; return false; }
        }

        /// <summary>
        /// Passes every API-level check, so the snapshot type argument decides the outcome.
        /// </summary>
        private static class Api<TSnapshot>
        {
            public const int ApiVersion = 1;
            public static bool IsOperational { get { return true; } }
            public static bool TryGetSnapshot(WorldZoneData zone, out TSnapshot snapshot) { snapshot = default(TSnapshot); return false; }
            public static bool IsCurrentZoneEligible(WorldZoneData zone) { return true; }
        }

        /// <summary>
        /// A List rather than an IReadOnlyList fails the local list check; LocalOnly lacks the
        /// other-zone list.
        /// </summary>
        private sealed class ListSnapshot { public List<SharedContainer> LocalContainers { get; } }
        private sealed class LocalOnly { public IReadOnlyList<SharedContainer> LocalContainers { get; } }

        /// <summary>
        /// A correctly shaped snapshot, so its container type decides. The container fixtures below
        /// each add one more property, in the order WgoData, Inventory, Zone, IsCurrentZone.
        /// </summary>
        private sealed class Snapshot<TContainer>
        {
            public IReadOnlyList<TContainer> LocalContainers { get; }
            public IReadOnlyList<TContainer> OtherZoneContainers { get; }
        }

        private sealed class NoWgo { }
        private sealed class NoInventory { public WgoData WgoData { get; } }
        private sealed class NoZone { public WgoData WgoData { get; } public Inventory Inventory { get; } }
        private sealed class NoCurrent { public WgoData WgoData { get; } public Inventory Inventory { get; } public WorldZoneData Zone { get; } }
    }
}
