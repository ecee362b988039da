/*
 * Decides whether a porter's delivery stays inside the storage pool, and whether the transport may
 * therefore be skipped.
 */
namespace GK2.ZombieLogistics
{
    internal static class PorterTransportPolicy
    {
        internal static bool IsPoolInternalDestination(
            bool usesCustomTargets,
            int destinationCount,
            int destinationsInsidePool,
            bool targetZoneInsidePool,
            bool hasVanillaSideEffect)
        {
            // A vanilla side effect always makes the destination count as external, so the
            // transport is never skipped.
            if (hasVanillaSideEffect)
            {
                return false;
            }

            if (usesCustomTargets)
            {
                // Every custom destination must lie inside the pool, and zero destinations never
                // counts as internal.
                return destinationCount > 0 && destinationsInsidePool == destinationCount;
            }

            return targetZoneInsidePool;
        }

        internal static bool ShouldSkipTransport(bool skipEnabled, bool poolInternalDestination)
        {
            return skipEnabled && poolInternalDestination;
        }
    }
}
