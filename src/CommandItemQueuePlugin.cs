/*
 * Starts the plugin as a BepInEx Unity component. Awake publishes the singleton, reads the
 * configuration and restores previously discovered pickup categories. It then builds the queue,
 * the build store, the scoreboard bridge and the window, hands a Harmony instance to the auto
 * picker, and subscribes to game events. Category switches are created once the application has
 * loaded, each run start resets per-run queue state and may apply an auto-load build, and run end
 * shows the scoreboard again. Update and OnGUI forward per-frame work to the auto picker and the
 * window.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;

namespace CommandItemQueue
{
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency("com.rune580.riskofoptions", BepInDependency.DependencyFlags.SoftDependency)]
    public class CommandItemQueuePlugin : BaseUnityPlugin
    {
        public const string PluginAuthor = "BrivoVik";
        public const string PluginName = "CommandItemQueue";
        public const string PluginGUID = PluginAuthor + "." + PluginName;
        public const string PluginVersion = "1.2.1";

        internal static CommandItemQueuePlugin Instance { get; private set; }
        internal static PluginConfig Cfg { get; private set; }
        internal QueueManager Queues { get; private set; }
        internal BuildStore Builds { get; private set; }
        internal ScoreboardBridge Scoreboard { get; private set; }
        internal QueueWindow Window { get; private set; }

        private Harmony harmony;

        public void Awake()
        {
            // Instance is set first because other classes reach the plugin through it, for example
            // PickupGroups when it saves newly discovered categories.
            Instance = this;
            Log.Init(Logger);
            Cfg = new PluginConfig(Config);
            // Discovered categories must be loaded before any rebuild, because Rebuild only
            // creates "other:" groups whose keys are in the discovered set.
            PickupGroups.LoadDiscovered(Cfg.DiscoveredCategories.Value);
            RiskOfOptionsCompat.TryRegister(Cfg, Info.Location);

            Queues = new QueueManager();
            // Builds are kept in a text file in the BepInEx config folder, named after the plugin.
            Builds = new BuildStore(Path.Combine(Paths.ConfigPath, PluginName + ".builds.txt"));
            Builds.Load();
            Scoreboard = new ScoreboardBridge();
            Window = new QueueWindow(this);

            harmony = new Harmony(PluginGUID);
            AutoPicker.Install(harmony);

            // Category switches wait for RoR2Application.onLoad so that the groups are built from
            // the loaded pickup catalog rather than during Awake.
            RoR2Application.onLoad += CreateCategorySwitches;
            Run.onRunStartGlobal += OnRunStart;
            Run.onRunDestroyGlobal += OnRunDestroy;
        }

        public void OnDestroy()
        {
            Run.onRunStartGlobal -= OnRunStart;
            Run.onRunDestroyGlobal -= OnRunDestroy;
            // A failed unpatch is only logged, so the scoreboard is still restored afterwards.
            try { harmony?.UnpatchSelf(); }
            catch (Exception e) { Log.Warning(e); }
            // Restore the scoreboard if the plugin is unloaded mid-run.
            Scoreboard?.SetHidden(false);
        }

        private static void CreateCategorySwitches()
        {
            try
            {
                // Invalidate makes the following GetAll rebuild instead of reusing groups built
                // earlier.
                PickupGroups.Invalidate();
                // Creates the category switches (and a Risk of Options checkbox for each of them).
                foreach (var group in PickupGroups.GetAll())
                    Cfg.CategoryToggle(group);
            }
            catch (Exception e) { Log.Error("Could not create category settings: " + e); }
        }

        private void OnRunStart(Run run)
        {
            try
            {
                PickupGroups.Invalidate();
                // Order matters: the queue is cleared before the auto-load build is applied, so
                // with KeepQueueBetweenRuns off a new run starts with only that build.
                if (!Cfg.KeepQueueBetweenRuns.Value)
                    Queues.ClearAll();
                Queues.ResetRepeat();
                Queues.ResetCursors();

                var auto = Builds.GetAutoLoadBuild();
                if (auto != null)
                {
                    Queues.Apply(auto, false);
                    Log.Info("Auto-loaded build '" + auto.Name + "'.");
                }
            }
            catch (Exception e) { Log.Error(e); }
        }

        private void OnRunDestroy(Run run)
        {
            PickupGroups.Invalidate();
            Scoreboard?.SetHidden(false);
        }

        public void Update()
        {
            // Each call has its own try, so an exception in the auto picker does not stop the
            // window from updating in the same frame.
            try { AutoPicker.Update(); } catch (Exception e) { Log.Error(e); }
            try { Window.Update(); } catch (Exception e) { Log.Error(e); }
        }

        public void OnGUI()
        {
            Window.OnGUI();
        }

        /// <summary>
        /// Called when a new "other:" category is learned; writing the config entry keeps it across
        /// sessions.
        /// </summary>
        internal void SaveDiscoveredCategories()
        {
            Cfg.DiscoveredCategories.Value = PickupGroups.SerializeDiscovered();
        }
    }
}
