/*
 * Chooses the gardener pickup action: UseVanilla only when the network build is Ready and the seed
 * is Resolved, otherwise ReleaseOrder.
 */
namespace GK2.ZombieLogistics
{
    internal static class GardenerPickupPolicy
    {
        internal static GardenerPickupAction ForResolution(NetworkBuildStatus buildStatus, GardenerSeedResolution resolution)
        {
            return buildStatus == NetworkBuildStatus.Ready
                && resolution == GardenerSeedResolution.Resolved
                    ? GardenerPickupAction.UseVanilla
                    : GardenerPickupAction.ReleaseOrder;
        }
    }
}
