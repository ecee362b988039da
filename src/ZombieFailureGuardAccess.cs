/*
 * Wraps ZombieFailureGuard so callers can ask whether a zombie, or the zombie of the current
 * scope, is marked for a role, and can mark one. A zombie is keyed by the string form of its
 * UniqueId. A positive check also logs a rate-limited hard-stop error.
 */
namespace GK2.ZombieLogistics
{
    // Thin access layer between the patch files and ZombieFailureGuard.
    // Failures inside the guard never propagate to the caller.
    internal static class ZombieFailureGuardAccess
    {
        internal static bool ShouldSkip(ZombieWgoData zombie, ZombieRole role)
        {
            if (!IsMarked(zombie, role))
            {
                return false;
            }
            // The error text depends only on the role, so the rate limiter lets one such error per
            // role through per interval, however many zombies are stopped.
            LogHardStopped(role);
            return true;
        }

        internal static bool ShouldSkipCurrentScope(ZombieRole role)
        {
            if (!ZombieFailureGuard.IsMarked(ZombieScope.CurrentKey, role))
            {
                return false;
            }
            LogHardStopped(role);
            return true;
        }

        internal static void Mark(ZombieWgoData zombie, ZombieRole role)
        {
            try { ZombieFailureGuard.Mark(GetKey(zombie), role); }
            catch { }
        }

        internal static string GetKey(ZombieWgoData zombie)
        {
            try
            {
                // A null zombie, a null id or any exception while reading the id gives a null key,
                // which is passed to the guard as is.
                if (zombie == null || zombie.UniqueId == null)
                {
                    return null;
                }
                return zombie.UniqueId.ToString();
            }
            catch
            {
                return null;
            }
        }

        private static bool IsMarked(ZombieWgoData zombie, ZombieRole role)
        {
            // A throwing guard reads as not marked, so the zombie is not skipped.
            try { return ZombieFailureGuard.IsMarked(GetKey(zombie), role); }
            catch { return false; }
        }

        private static void LogHardStopped(ZombieRole role)
        {
            SharedStorageBridge.ErrorRateLimited("Zombie " + role + " is hard-stopped"
                + " after an unrecoverable failure; reload the plugin or rebuild the zombie.");
        }
    }
}
