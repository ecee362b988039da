/*
 * Lists the Harmony patch classes twice: once as a flat list, and once split into the Caretaker,
 * Gardener and Porter groups that the plugin installs group by group. Each of the ten classes in
 * All appears in exactly one group. A class must also be placed in a group to be patched by the
 * plugin's Awake loop.
 */
using System;
using System.Collections.Generic;

namespace GK2.ZombieLogistics
{
    // One patch group: a set of Harmony patch classes controlled as a unit.
    internal sealed class PatchGroup
    {
        internal readonly string Name;
        internal readonly List<Type> Types;

        /// <summary>
        /// A null types array yields an empty group. Name also forms the group's Harmony id and log
        /// label in the plugin.
        /// </summary>
        internal PatchGroup(string name, params Type[] types)
        {
            this.Name = name;
            this.Types = new List<Type>(types ?? new Type[0]);
        }
    }

    // Single source of truth for loaded patch classes.
    internal static class PatchRegistry
    {
        internal static readonly List<Type> All = new List<Type>();
        internal static readonly List<PatchGroup> Groups = new List<PatchGroup>();

        /// <summary>
        /// The static constructor fills both lists on first access to PatchRegistry, so Groups is
        /// complete before Awake iterates it.
        /// </summary>
        static PatchRegistry()
        {
            All.Add(typeof(Patch_CaretakerTryGetNewOrder));
            All.Add(typeof(Patch_CanDeliveryOrder));
            All.Add(typeof(Patch_CaretakerAnchor));
            All.Add(typeof(Patch_CaretakerPickup));
            All.Add(typeof(Patch_GardenerTryGetNewOrder));
            All.Add(typeof(Patch_CanPlantOrder));
            All.Add(typeof(Patch_GardenerPickup));
            All.Add(typeof(Patch_PorterCheckDeliveryStart));
            All.Add(typeof(Patch_PorterSourceCount));
            All.Add(typeof(Patch_PorterFill));

            Groups.Add(new PatchGroup("Caretaker",
                typeof(Patch_CaretakerTryGetNewOrder),
                typeof(Patch_CanDeliveryOrder),
                typeof(Patch_CaretakerAnchor),
                typeof(Patch_CaretakerPickup)));
            Groups.Add(new PatchGroup("Gardener",
                typeof(Patch_GardenerTryGetNewOrder),
                typeof(Patch_CanPlantOrder),
                typeof(Patch_GardenerPickup)));
            Groups.Add(new PatchGroup("Porter",
                typeof(Patch_PorterCheckDeliveryStart),
                typeof(Patch_PorterSourceCount),
                typeof(Patch_PorterFill)));
        }
    }
}
