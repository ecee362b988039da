/*
 * Declares three plain enums naming zombie roles and the outcomes of building a network or running
 * a porter.
 */
using Logic.BesiegedBases.Expansions.Upgrades.Graveyard.Teams;
using UnityEngine;

namespace GK2.ZombieLogistics
{
    internal enum ZombieRole
    {
        Caretaker,
        Gardener,
        Porter,
        ConveyorTransporter
    }

    internal enum NetworkBuildStatus
    {
        Ready,
        Unavailable,
        BlockedByExclusion
    }

    internal enum PorterExecutionStatus
    {
        /// <summary>
        /// Ready is the first member, so it is the default value of any PorterExecutionStatus left
        /// unset.
        /// </summary>
        Ready,
        Unavailable,
        PartialFailure,
        Skipped
    }
}
