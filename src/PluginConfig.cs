/*
 * Declares every user setting of the plugin as BepInEx config entries in the General, UI and
 * Internal sections. It also creates one visibility switch per pickup category on demand.
 * StartView selects the view shown when the scoreboard opens. Category switches are bound lazily
 * under the Categories section with names cleaned of certain characters, cached by category key,
 * and also registered with Risk of Options.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace CommandItemQueue
{
    /// <summary>
    /// Which view is shown when the scoreboard opens. RememberLast uses LastViewWasQueue.
    /// </summary>
    public enum StartView
    {
        Scoreboard,
        ItemQueue,
        /// <summary>
        /// With RememberLast, the stored LastViewWasQueue decides which view opens.
        /// </summary>
        RememberLast
    }

    internal sealed class PluginConfig
    {
        public readonly ConfigEntry<bool> KeepQueueBetweenRuns;
        public readonly ConfigEntry<bool> OnlyWithArtifactOfCommand;
        public readonly ConfigEntry<bool> ApplyToVoidPotentials;
        public readonly ConfigEntry<KeyboardShortcut> ManualPickKey;
        public readonly ConfigEntry<StartView> DefaultView;
        public readonly ConfigEntry<KeyboardShortcut> SwitchViewKey;
        public readonly ConfigEntry<float> UiScale;
        public readonly ConfigEntry<bool> ShowUnavailableItems;
        public readonly ConfigEntry<bool> ShowTooltips;
        /// <summary>
        /// The file is kept so that category entries can be bound after construction, once the
        /// categories are known.
        /// </summary>
        private readonly ConfigFile file;

        public readonly ConfigEntry<bool> LastViewWasQueue;
        public readonly ConfigEntry<string> DiscoveredCategories;

        /// <summary>
        /// Keyed by category key rather than name, so every later call for the same group returns
        /// the same entry.
        /// </summary>
        private readonly Dictionary<string, ConfigEntry<bool>> categoryVisibility = new Dictionary<string, ConfigEntry<bool>>();
        /// <summary>
        /// Config names already taken, so two categories with the same display name do not bind the
        /// same entry.
        /// </summary>
        private readonly HashSet<string> usedCategoryNames = new HashSet<string>();

        public PluginConfig(ConfigFile cfg)
        {
            file = cfg;
            KeepQueueBetweenRuns = cfg.Bind("General", "KeepQueueBetweenRuns", false,
                "Keep the current queue when a new run starts. If false, the queue is cleared (an auto-load build is still applied).");
            OnlyWithArtifactOfCommand = cfg.Bind("General", "OnlyWithArtifactOfCommand", true,
                "Only show the Item Queue tab in the scoreboard when the Artifact of Command is enabled.");
            ApplyToVoidPotentials = cfg.Bind("General", "ApplyToVoidPotentials", false,
                "Also auto-pick from Void Potentials / option pickups if one of the offered items is in your queue.");
            ManualPickKey = cfg.Bind("General", "ManualPickKey",
                new KeyboardShortcut(KeyCode.LeftAlt),
                "Hold this key while opening a command cube to ignore the queue and choose manually.");

            DefaultView = cfg.Bind("UI", "DefaultView", StartView.RememberLast,
                "Which view is shown when you open the scoreboard (Tab).");
            SwitchViewKey = cfg.Bind("UI", "SwitchViewKey", KeyboardShortcut.Empty,
                "Optional key to switch between Scoreboard and Item Queue while the scoreboard is open (you can always click the tabs).");
            // AcceptableValueRange keeps the scale between 0.6 and 1.
            UiScale = cfg.Bind("UI", "Scale", 1f,
                new ConfigDescription("Size of the Item Queue window. 1 = as large as fits the screen, smaller values shrink it.",
                    new AcceptableValueRange<float>(0.6f, 1f)));
            ShowUnavailableItems = cfg.Bind("UI", "ShowUnavailableItems", false,
                "Also show items that cannot drop in the current run (locked, disabled expansion, ...). They are skipped when picking.");
            ShowTooltips = cfg.Bind("UI", "ShowTooltips", true,
                "Show item name and description when hovering an icon.");

            LastViewWasQueue = cfg.Bind("Internal", "LastViewWasQueue", false,
                "Remembers the last selected view. No need to edit.");
            DiscoveredCategories = cfg.Bind("Internal", "DiscoveredCategories", "",
                "Extra command categories that were discovered at runtime (non-item, non-equipment pickups). No need to edit.");
        }

        /// <summary>Whether a command category is shown in the window. Hiding a category only affects the window, never the auto picker.</summary>
        public ConfigEntry<bool> CategoryToggle(PickupGroup group)
        {
            ConfigEntry<bool> entry;
            // IsCategoryVisible also goes through here, so asking for visibility creates the entry
            // on first use.
            if (categoryVisibility.TryGetValue(group.Key, out entry))
                return entry;

            var name = ConfigSafe(group.DisplayName);
            // Example: if a second group named "Foo" has key "equip:lunar", its config name
            // becomes "Foo equip lunar", because ConfigSafe replaces the colon.
            if (string.IsNullOrEmpty(name) || usedCategoryNames.Contains(name))
                name = ConfigSafe(group.DisplayName + " " + group.Key);
            usedCategoryNames.Add(name);

            // Defaults to true, so each newly found category is visible until turned off.
            entry = file.Bind("Categories", name, true,
                "Show the " + group.DisplayName + " category in the Item Queue window. Hiding only affects the window; queued items of a hidden category are still picked.");
            categoryVisibility[group.Key] = entry;
            RiskOfOptionsCompat.AddCategoryToggle(entry);
            return entry;
        }

        public bool IsCategoryVisible(PickupGroup group)
        {
            return CategoryToggle(group).Value;
        }

        private static string ConfigSafe(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            // Each listed character is replaced with a space before trimming, so "A=B" becomes "A
            // B".
            foreach (var c in new[] { '=', '\n', '\t', '\\', '"', '\'', '[', ']', ':', ';' })
                s = s.Replace(c.ToString(), " ");
            return s.Trim();
        }
    }
}
