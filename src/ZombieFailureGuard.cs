/*
 * Keeps a process-wide set of marked zombie-and-role pairs behind one lock, so any thread can
 * mark, query or clear it. Marks persist until ClearAll.
 */
using System;
using System.Collections.Generic;
using LazyBearTechnology;

namespace GK2.ZombieLogistics
{
    internal static class ZombieFailureGuard
    {
        private static readonly object Sync = new object();
        private static readonly HashSet<string> Marked = new HashSet<string>(StringComparer.Ordinal);

        internal static void Mark(string zombieKey, ZombieRole role)
        {
            if (string.IsNullOrEmpty(zombieKey))
            {
                // Null or empty keys are ignored here and always read as unmarked.
                return;
            }

            lock (Sync)
            {
                // The stored key joins the role's enum name and the zombie key, for example
                // "Gardener:abc", so one zombie is marked separately for each role.
                Marked.Add(role + ":" + zombieKey);
            }
        }

        internal static bool IsMarked(string zombieKey, ZombieRole role)
        {
            if (string.IsNullOrEmpty(zombieKey))
            {
                return false;
            }

            lock (Sync)
            {
                return Marked.Contains(role + ":" + zombieKey);
            }
        }

        internal static void ClearAll()
        {
            lock (Sync)
            {
                Marked.Clear();
            }
        }
    }
}
