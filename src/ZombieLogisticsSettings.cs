/*
 * Binds five config entries and keeps parsed set copies of the two comma-separated lists. Both
 * sets are re-parsed whenever either raw string changes. Readers use DisabledZombieTypes and
 * ExcludedContainerIds, whose values are the sets returned by SettingsParser.Parse. Enabled is
 * read only at startup, and its change handler just warns.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;

namespace GK2.ZombieLogistics
{
    // All configuration values and the parsed (set form) copies are held in this
    // class. SettingChanged refreshes the parsed copies, so hot-path reads never
    // split a string. Reading ConfigEntry.Value is the only access; the plugin
    // never writes ConfigEntry.Value.
    internal sealed class ZombieLogisticsSettings
    {
        /// <summary>
        /// Bind returns an entry holding the config file's value if one exists, otherwise the
        /// default given below.
        /// </summary>
        internal readonly ConfigEntry<bool> Enabled;
        internal readonly ConfigEntry<string> DisabledZombieTypesRaw;
        internal readonly ConfigEntry<string> ExcludedContainerIdsRaw;
        internal readonly ConfigEntry<bool> VerboseLogging;
        internal readonly ConfigEntry<bool> PorterSkipPoolInternalTransport;

        /// <summary>
        /// The setters are private, so only RefreshParsedSets assigns these sets.
        /// </summary>
        internal HashSet<ZombieRole> DisabledZombieTypes { get; private set; }
        internal HashSet<string> ExcludedContainerIds { get; private set; }

        internal ZombieLogisticsSettings(ConfigFile config)
        {
            Enabled = config.Bind("General", "Enabled", true,
                "Master switch. Changing this value at runtime requires a restart.");
            DisabledZombieTypesRaw = config.Bind("General", "DisabledZombieTypes", "",
                "Comma separated role blacklist. Takes effect immediately.");
            ExcludedContainerIdsRaw = config.Bind("General", "ExcludedContainerIds", "",
                "Comma separated WgoData id blacklist. Takes effect immediately.");
            VerboseLogging = config.Bind("Advanced", "VerboseLogging", false,
                "Verbose log output; takes effect immediately.");
            PorterSkipPoolInternalTransport = config.Bind("Advanced", "PorterSkipPoolInternalTransport", true,
                "true: when every delivery target of a porter station belongs to the " +
                "shared storage pool, the porter stays at its station instead of " +
                "hauling goods inside that pool (such a trip empties the pool for the " +
                "whole walk without giving you anything new). false: restore the old behaviour. " +
                "Takes effect immediately.");

            // Parsed before the handlers are attached, so the sets are assigned as soon as the
            // constructor returns and IsRoleDisabled can be called right away.
            RefreshParsedSets();
            DisabledZombieTypesRaw.SettingChanged += OnParsedSettingChanged;
            ExcludedContainerIdsRaw.SettingChanged += OnParsedSettingChanged;
            Enabled.SettingChanged += OnEnabledChanged;
        }

        /// <summary>
        /// Reads the current parsed set, so a config change applies from the next call.
        /// </summary>
        internal bool IsRoleDisabled(ZombieRole role)
        {
            return DisabledZombieTypes.Contains(role);
        }

        internal void LogVerbose(string message)
        {
            if (!VerboseLogging.Value || ZombieLogisticsPlugin.Log == null)
            {
                return;
            }
            ZombieLogisticsPlugin.Log.LogInfo(message);
        }

        /// <summary>
        /// Both raw entries share this handler, so a change to either re-parses both strings.
        /// </summary>
        private void OnParsedSettingChanged(object sender, EventArgs e)
        {
            RefreshParsedSets();
            LogVerbose("Configuration reloaded: disabledRoles=" + DisabledZombieTypes.Count
                + ", excludedContainers=" + ExcludedContainerIds.Count + ".");
        }

        private void OnEnabledChanged(object sender, EventArgs e)
        {
            if (ZombieLogisticsPlugin.Log != null)
            {
                ZombieLogisticsPlugin.Log.LogWarning("Enabled changed in config; this setting requires a restart.");
            }
        }

        /// <summary>
        /// Both sets come from a single Parse call over the current raw values, so they always
        /// reflect the same moment.
        /// </summary>
        private void RefreshParsedSets()
        {
            SettingsData parsed = SettingsParser.Parse(DisabledZombieTypesRaw.Value, ExcludedContainerIdsRaw.Value);
            DisabledZombieTypes = parsed.DisabledZombieTypes;
            ExcludedContainerIds = parsed.ExcludedContainerIds;
        }
    }
}
