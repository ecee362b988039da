/*
 * Parses two delimited settings strings into a SettingsData. Role names become disabled zombie
 * roles, and container tokens become excluded container ids. Both strings go through one splitter,
 * so a comma, semicolon or pipe separates entries, surrounding whitespace is trimmed and empty
 * entries are dropped.
 */
using System;
using System.Collections.Generic;

namespace GK2.ZombieLogistics
{
    internal static class SettingsParser
    {
        internal static SettingsData Parse(string roles, string containers)
        {
            SettingsData settings = new SettingsData();

            foreach (string token in Split(roles))
            {
                // Unknown role names are skipped without error, so a misspelled role disables
                // nothing.
                if (TryParseRole(token, out ZombieRole role))
                {
                    settings.DisabledZombieTypes.Add(role);
                }
            }

            foreach (string token in Split(containers))
            {
                // Container ids keep their case, and the set's default string comparer matches
                // them exactly, so case matters.
                settings.ExcludedContainerIds.Add(token);
            }

            return settings;
        }

        private static IEnumerable<string> Split(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                yield break;
            }

            // For example "gardener; Porter|," yields "gardener" and "Porter"; repeated tokens
            // collapse in the target sets.
            string[] parts = value.Split(',', ';', '|');
            for (int i = 0; i < parts.Length; i++)
            {
                string token = parts[i].Trim();
                if (token.Length > 0)
                {
                    yield return token;
                }
            }
        }

        private static bool TryParseRole(string value, out ZombieRole role)
        {
            // Matching ignores case, so "Porter" and "PORTER" both map to ZombieRole.Porter; other
            // spellings, such as with spaces or hyphens, do not match.
            switch (value.ToLowerInvariant())
            {
                case "caretaker":
                    role = ZombieRole.Caretaker;
                    return true;
                case "gardener":
                    role = ZombieRole.Gardener;
                    return true;
                case "porter":
                    role = ZombieRole.Porter;
                    return true;
                case "conveyor_transporter":
                    role = ZombieRole.ConveyorTransporter;
                    return true;
                default:
                    // The out value here is only there to satisfy the out parameter; callers use
                    // it only when true is returned.
                    role = ZombieRole.Caretaker;
                    return false;
            }
        }
    }

    internal sealed class SettingsData
    {
        internal readonly HashSet<ZombieRole> DisabledZombieTypes = new HashSet<ZombieRole>();
        internal readonly HashSet<string> ExcludedContainerIds = new HashSet<string>();
    }
}
