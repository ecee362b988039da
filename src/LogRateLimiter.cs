/*
 * Throttles repeated log messages per key. A key may log again only once the tick has passed the
 * point recorded at its last allowed log. At most capacity keys are remembered, and the
 * earliest-added keys are dropped first.
 */
using System;
using System.Collections.Generic;

namespace GK2.ZombieLogistics
{
    internal sealed class LogRateLimiter
    {
        private readonly int intervalMilliseconds;
        private readonly int capacity;
        private readonly Dictionary<string, int> nextAllowedTick =
            new Dictionary<string, int>(StringComparer.Ordinal);
        private readonly Queue<string> order = new Queue<string>();

        internal LogRateLimiter(int intervalMilliseconds, int capacity)
        {
            this.intervalMilliseconds = Math.Max(0, intervalMilliseconds);
            this.capacity = Math.Max(1, capacity);
        }

        internal bool ShouldLog(string key, int nowTick)
        {
            if (string.IsNullOrEmpty(key))
            {
                // Empty or null keys are never throttled and are not stored.
                return true;
            }

            if (nextAllowedTick.TryGetValue(key, out int allowed)
                && (nowTick - allowed) < 0)
            {
                return false;
            }

            if (!nextAllowedTick.ContainsKey(key))
            {
                order.Enqueue(key);
                // The queue holds keys in first-seen order. Logging a known key again does not
                // move it, so eviction follows when a key was added, not when it was last used.
                while (order.Count > capacity)
                {
                    string oldest = order.Dequeue();
                    if (oldest != key)
                    {
                        nextAllowedTick.Remove(oldest);
                    }
                }
            }

            // With an interval of 0, a stored key is never blocked, because nowTick minus an
            // earlier tick is never negative.
            nextAllowedTick[key] = nowTick + intervalMilliseconds;
            return true;
        }
    }
}
