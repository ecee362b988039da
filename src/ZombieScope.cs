/*
 * Tracks, per thread, a stack of frames holding the zombie role and key now being processed, so
 * deeper code can ask which role it runs under. Each Enter needs a matching Exit on the same
 * thread, and only the innermost frame is ever read.
 */
using System.Collections.Generic;

namespace GK2.ZombieLogistics
{
    internal static class ZombieScope
    {
        /// <summary>
        /// The field starts null on each thread and is created lazily in Enter.
        /// </summary>
        [System.ThreadStatic]
        private static Stack<Frame> frames;

        internal static void Enter(ZombieRole role)
        {
            Enter(role, null);
        }

        internal static void Enter(ZombieRole role, string key)
        {
            if (frames == null)
            {
                frames = new Stack<Frame>();
            }

            frames.Push(new Frame(role, key));
        }

        internal static void Exit()
        {
            // An Exit with no open frame is ignored rather than throwing.
            if (frames == null || frames.Count == 0)
            {
                return;
            }

            frames.Pop();
        }

        internal static bool Is(ZombieRole role)
        {
            // Only the top frame counts, so a nested scope of another role hides the outer one.
            return frames != null && frames.Count > 0 && frames.Peek().Role == role;
        }

        internal static string CurrentKey
        {
            get
            {
                if (frames == null || frames.Count <= 0)
                {
                    return null;
                }

                // Null when the innermost frame was entered without a key.
                return frames.Peek().Key;
            }
        }

        private sealed class Frame
        {
            internal readonly ZombieRole Role;
            internal readonly string Key;

            internal Frame(ZombieRole role, string key)
            {
                this.Role = role;
                this.Key = key;
            }
        }
    }
}
