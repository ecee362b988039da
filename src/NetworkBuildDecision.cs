/*
 * Classifies whether a storage network can be used, from a snapshot flag, local candidates, zone
 * eligibility and the chosen anchor.
 */
namespace GK2.ZombieLogistics
{
    internal static class NetworkBuildDecision
    {
        internal static NetworkBuildStatus Classify(
            bool snapshotAvailable,
            bool hasLocalCandidates,
            bool currentZoneEligible,
            IInventorySource anchor)
        {
            if (!snapshotAvailable)
            {
                return NetworkBuildStatus.Unavailable;
            }

            // An ineligible zone blocks only when local candidates exist; without any, control
            // falls through to the anchor check.
            if (!currentZoneEligible && hasLocalCandidates)
            {
                return NetworkBuildStatus.BlockedByExclusion;
            }

            if (anchor != null)
            {
                return NetworkBuildStatus.Ready;
            }

            // Reached with no anchor: candidates present means blocked, none means unavailable.
            return hasLocalCandidates
                ? NetworkBuildStatus.BlockedByExclusion
                : NetworkBuildStatus.Unavailable;
        }
    }
}
