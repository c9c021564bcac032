using System;
using System.IO;
using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using RiskOfOptions;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;
using UnityEngine;

namespace CommandItemQueue
{
    /// <summary>
    /// Adds the settings to the Risk of Options menu when that mod is loaded. Every method that
    /// names a Risk of Options type is only called after the check, so the soft dependency holds
    /// when its assembly is absent.
    /// </summary>
    internal static class RiskOfOptionsCompat
    {
        private const string RiskOfOptionsGUID = "com.rune580.riskofoptions";

        private static bool registered;

        public static void TryRegister(PluginConfig cfg, string pluginLocation)
        {
            registered = false;
            if (!Chainloader.PluginInfos.ContainsKey(RiskOfOptionsGUID)) return;
            try
            {
                Register(cfg, pluginLocation);
                registered = true;
            }
            catch (Exception e) { Log.Warning("Could not add the Mod Options entries: " + e); }
        }

        public static void AddCategoryToggle(ConfigEntry<bool> entry)
        {
            if (!registered) return;
            try { AddCheckBox(entry); }
            catch (Exception e) { Log.Warning(e); }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Register(PluginConfig cfg, string pluginLocation)
        {
            ModSettingsManager.SetModDescription("Queue the items that command cubes should give you, per category, from the scoreboard (Tab).");

            // The Internal section is the plugin's own state and stays out of the menu.
            AddCheckBox(cfg.KeepQueueBetweenRuns);
            AddCheckBox(cfg.OnlyWithArtifactOfCommand);
            AddCheckBox(cfg.ApplyToVoidPotentials);
            ModSettingsManager.AddOption(new KeyBindOption(cfg.ManualPickKey));
            ModSettingsManager.AddOption(new ChoiceOption(cfg.DefaultView));
            ModSettingsManager.AddOption(new KeyBindOption(cfg.SwitchViewKey));
            ModSettingsManager.AddOption(new SliderOption(cfg.UiScale, new SliderConfig { min = 0.6f, max = 1f }));
            AddCheckBox(cfg.ShowUnavailableItems);
            AddCheckBox(cfg.ShowTooltips);

            var icon = Path.Combine(Path.GetDirectoryName(pluginLocation) ?? "", "icon.png");
            if (!File.Exists(icon)) return;
            var texture = new Texture2D(2, 2);
            if (texture.LoadImage(File.ReadAllBytes(icon)))
                ModSettingsManager.SetModIcon(Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f)));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void AddCheckBox(ConfigEntry<bool> entry)
        {
            ModSettingsManager.AddOption(new CheckBoxOption(entry));
        }
    }
}
