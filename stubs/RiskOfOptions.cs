// Stand-in for the Risk of Options mod menu: only the members the plug-in calls. It records each
// option with its config entry, so the host can list them and change one as the menu does.
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;
using UnityEngine;

namespace RiskOfOptions
{
    // Present in the chainloader only when the host starts with Risk of Options.
    [BepInPlugin("com.rune580.riskofoptions", "RiskOfOptions", "2.8.0")]
    public class RiskOfOptionsPlugin : BaseUnityPlugin { }

    public static class ModSettingsManager
    {
        public static readonly List<BaseOption> options = new List<BaseOption>();
        public static string description;
        public static Sprite icon;

        public static void AddOption(BaseOption option) => options.Add(option);
        public static void SetModDescription(string text) => description = text;
        public static void SetModIcon(Sprite sprite) => icon = sprite;
    }
}

namespace RiskOfOptions.OptionConfigs
{
    public class SliderConfig
    {
        public float min, max;
    }
}

namespace RiskOfOptions.Options
{
    public abstract class BaseOption
    {
        public readonly ConfigEntryBase entry;

        protected BaseOption(ConfigEntryBase entry) { this.entry = entry; }
    }

    public class CheckBoxOption : BaseOption
    {
        public CheckBoxOption(ConfigEntry<bool> entry) : base(entry) { }
    }

    public class KeyBindOption : BaseOption
    {
        public KeyBindOption(ConfigEntry<KeyboardShortcut> entry) : base(entry) { }
    }

    public class ChoiceOption : BaseOption
    {
        public ChoiceOption(ConfigEntryBase entry) : base(entry) { }
    }

    public class SliderOption : BaseOption
    {
        public SliderOption(ConfigEntry<float> entry, SliderConfig config) : base(entry) { }
    }
}
