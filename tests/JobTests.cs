using System.IO;
using System.Linq;
using HarmonyLib;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace CommandItemQueue.Tests
{
    /// <summary>One test a job, through the plug-in as the host starts it.</summary>
    public class JobTests
    {
        /// <summary>
        /// Adds the "ItemIndex." prefix, so P("Lens") looks up "ItemIndex.Lens". AutoPickerTests
        /// uses it through using static.
        /// </summary>
        internal static PickupIndex P(string name) => PickupCatalog.FindPickupIndex("ItemIndex." + name);

        /// <summary>
        /// Reads the config file the plug-in writes in the session folder, so assertions see what
        /// was saved to disk and not only the values in memory.
        /// </summary>
        private static string ConfigText(Play play) => File.ReadAllText(Path.Combine(play.Dir, "BrivoVik.CommandItemQueue.cfg"));

        [Fact]
        public void LoadBindsConfigReadsBuildsAndInstallsTheHook()
        {
            // Each run gets its own folder, so the builds file written next is the only one there.
            var dir = Path.Combine(Path.GetTempPath(), "ciq-load-" + System.Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // The file is written before Play is constructed, so it already exists when the
            // plug-in reads its builds during load.
            File.WriteAllText(Path.Combine(dir, "CommandItemQueue.builds.txt"), "[build]\nname=Kept\nqueue=item:Tier1Def=ItemIndex.Lens*2\n");
            using var play = new Play(dir: dir);
            Assert.Contains("Command cube hook installed.", play.All);
            // The config file holds this default right after load, which shows the settings were
            // bound and written out.
            Assert.Contains("KeepQueueBetweenRuns = false", ConfigText(play));
            Assert.Equal("Kept", play.Plugin.Builds.Builds.Single().Name);
        }

        [Fact]
        public void GameLoadCreatesOneSwitchPerCategory()
        {
            using var play = new Play();
            var text = ConfigText(play);
            Assert.Contains("[Categories]", text);
            // The leading newline keeps "Common = true" from matching the end of "Uncommon = true"
            // or "Void Uncommon = true".
            foreach (var name in new[] { "Common", "Void Uncommon", "Equipment", "Lunar Equipment", "Boss Equipment" })
                Assert.Contains("\n" + name + " = true", text);
        }

        [Fact]
        public void AutoPickTakesQueuedItemsInOrderThenLeavesTheChooserOpen()
        {
            using var play = new Play();
            play.OpenQueue();
            play.Click("Sharp Lens");
            play.Click("Light Boots");
            // Two clicks queued Lens and then Boots, and the cubes take them in that order. The
            // third cube finds the queue empty and leaves the choice to the player, and a
            // TotalCount of 0 shows that each pick used up one entry.
            Assert.Contains("Chosen: ItemIndex.Lens", play.Do("cube CommandCube Tier1Def"));
            Assert.Contains("Chosen: ItemIndex.Boots", play.Do("cube CommandCube Tier1Def"));
            Assert.Contains("The chooser is open", play.Do("cube CommandCube Tier1Def"));
            Assert.Equal(0, play.Queue("item:Tier1Def").TotalCount);
        }

        [Fact]
        public void OfferedOtherPickupsFoundACategoryRememberedAcrossSessions()
        {
            using var play = new Play();
            // Offering a Lunar Coin is enough to write other:LunarCoin into the config.
            play.Do("run Hunter", "cube CommandCube LunarCoin.Coin0");
            Assert.Contains("other:LunarCoin", ConfigText(play));
            play.Do("quit");
            // A new process starts with no categories discovered; Awake reads them back.
            PickupGroups.LoadDiscovered("");
            // Restarts the plug-in in the same folder. The Lunar Coin can only show in the window
            // if the category was read back from the config.
            play.Start();
            play.Do("run Hunter", "down Tab");
            play.Click("Item Queue");
            Assert.True(play.Shows("Lunar Coin"));
        }

        [Fact]
        public void RunStartClearsOrKeepsQueuesAndAppliesTheAutoBuild()
        {
            using var play = new Play();
            play.Do("run Hunter");
            play.Queue("item:Tier1Def").Add(P("Lens"));
            play.Queue("item:Tier1Def").SetRepeat(true);
            // KeepQueueBetweenRuns is still false, as the load test showed, so a new run empties
            // every queue and turns repeat off.
            play.Do("run Hunter");
            Assert.Equal(0, play.Plugin.Queues.TotalQueued);
            Assert.False(play.Queue("item:Tier1Def").Repeat);

            CommandItemQueuePlugin.Cfg.KeepQueueBetweenRuns.Value = true;
            play.Queue("item:Tier1Def").Add(P("Lens"));
            play.Do("run Hunter");
            // With the setting on, the Lens queued before the run is still there afterwards.
            Assert.Equal(1, play.Plugin.Queues.TotalQueued);

            var build = new BuildData { Name = "Auto" };
            build.Queues["item:Tier3Def"] = new() { new BuildEntry { InternalName = "ItemIndex.Hammer", Count = 2 } };
            play.Plugin.Builds.Add(build);
            play.Plugin.Builds.SetAutoLoad(build, true);
            // Starting a run applies the auto-load build: Tier3 gets its two Hammers, and Tier1,
            // which the build does not name, still holds the kept Lens.
            Assert.Contains("Auto-loaded build 'Auto'", play.Do("run Hunter"));
            Assert.Equal(2, play.Queue("item:Tier3Def").TotalCount);
            Assert.Equal("Sharp Lens*1", play.Entries("item:Tier1Def"));
        }

        [Fact]
        public void WindowIsOfferedOverTheScoreboardAndKeepOpenPinsIt()
        {
            using var play = new Play();
            play.Do("run Hunter", "down Tab");
            Assert.True(play.Shows("Item Queue"));
            // Holding Tab shows the scoreboard with an Item Queue button. Clicking the button
            // hides the scoreboard's own content.
            Assert.Contains("Scoreboard open, its content hidden", play.Click("Item Queue"));
            play.Click("Keep open");
            play.Do("up Tab");
            // With Keep open clicked, releasing Tab leaves the window up. A later Tab press closes
            // both the window and the scoreboard.
            Assert.True(play.Shows("Pinned · Tab closes"));
            Assert.Contains("Scoreboard closed", play.Do("press Tab"));
            Assert.False(play.Shows("Item Queue"));

            // A run started with "nocommand" still opens the scoreboard but offers no Item Queue
            // button.
            play.Do("run Hunter nocommand", "down Tab");
            Assert.Contains("Scoreboard open", play.All);
            Assert.False(play.Shows("Item Queue"));

            play.Do("run Hunter");
            var board = HUD.readOnlyInstanceList[0].scoreboardPanel.GetComponent<CanvasGroup>();
            // After this run starts, the scoreboard's CanvasGroup alpha is 0. Ending the run sets
            // it back to 1.
            Assert.Equal(0f, board.alpha);
            play.Do("end");
            Assert.Equal(1f, board.alpha);
        }

        [Fact]
        public void OpeningViewFollowsDefaultViewTheLastViewAndTheSwitchKey()
        {
            using var play = new Play();
            play.OpenQueue();
            play.Do("up Tab", "down Tab");
            // Reopening the scoreboard shows the queue view ("Categories") again, because that
            // view was open last.
            Assert.True(play.Shows("Categories"));
            CommandItemQueuePlugin.Cfg.DefaultView.Value = StartView.Scoreboard;
            play.Do("up Tab", "down Tab");
            // Once DefaultView is Scoreboard, the scoreboard opens on its own view even though the
            // queue view was open last.
            Assert.False(play.Shows("Categories"));
            CommandItemQueuePlugin.Cfg.SwitchViewKey.Value = new BepInEx.Configuration.KeyboardShortcut(KeyCode.F2);
            play.Do("press F2");
            Assert.True(play.Shows("Categories"));
            play.Do("press F2");
            // A second F2 press switches back from the queue view, and the saved last view is no
            // longer the queue.
            Assert.False(CommandItemQueuePlugin.Cfg.LastViewWasQueue.Value);
        }

        [Fact]
        public void CategoriesPanelSelectsHidesAndClearsAllWithASecondClick()
        {
            using var play = new Play();
            play.OpenQueue();
            play.Click("Uncommon", first: true);
            // Clicking the Uncommon category shows its items, Soft Feather among them.
            Assert.True(play.Shows("Soft Feather"));

            play.Click("Show / hide categories");
            play.Click("Hide", first: true);
            play.Click("Done");
            Assert.False(play.Shows("Common"));
            Assert.True(play.Shows("Show / hide categories (1 hidden)"));
            // Hiding the first category (Common) removes it from the window, counts it on the
            // panel button and writes Common = false to the config.
            Assert.Contains("\nCommon = false", ConfigText(play));

            play.Queue("item:Tier2Def").Add(P("Feather"));
            play.Click("Clear all queues");
            play.Do("wait 4");
            // After four seconds the first click has lapsed, so this click only asks again and the
            // Feather stays queued. Only clicking the confirm label clears the queues.
            play.Click("Clear all queues");
            Assert.Equal(1, play.Plugin.Queues.TotalQueued);
            play.Click("Click again to clear all");
            Assert.Equal(0, play.Plugin.Queues.TotalQueued);
        }

        [Fact]
        public void QueueSlotsAndGridReactToEachMouseButton()
        {
            using var play = new Play();
            play.OpenQueue();
            var queue = play.Queue("item:Tier1Def");
            play.Click("Sharp Lens");
            play.Click("Light Boots");
            play.Click("Light Boots");
            // Trace: Lens*1, then Boots*2 after two left clicks. The right click takes Boots down
            // to 1.
            play.Click("Light Boots", "right");
            Assert.Equal(1, queue.CountOf(P("Boots")));
            play.Click("Sharp Lens", first: true);
            // A left click on the first Sharp Lens label raises its entry to 2, and a right click
            // lowers it back to 1.
            Assert.Equal(2, queue.Entries[0].Count);
            play.Click("Sharp Lens", "right", first: true);
            Assert.Equal(1, queue.Entries[0].Count);
            Assert.Equal("NEXT", play.Label("NEXT")?.text);
            play.Click("Sharp Lens", "middle", first: true);
            // A middle click removes the whole Lens entry, however large its count.
            Assert.Equal("Light Boots*1", play.Entries("item:Tier1Def"));

            play.Click("Repeat");
            Assert.True(queue.Repeat);
            play.Click("Run once");
            Assert.False(queue.Repeat);
            // "Clear" is also the start of "Clear all queues". first: false picks the last label
            // drawn with that text, which clears only this queue.
            play.Click("Clear", first: false);
            Assert.Empty(queue.Entries);
        }

        [Fact]
        public void DraggingReordersRemovesAndInserts()
        {
            using var play = new Play();
            play.OpenQueue();
            play.Click("Sharp Lens");
            play.Click("Light Boots");
            // Dropped on the right half of the second slot: the gap after it.
            var boots = play.Label("Light Boots", first: true).Value.screenRect;
            // Dropping Lens at the right edge of the Boots slot moves Lens behind Boots.
            play.Do($"drag {play.At("Sharp Lens", first: true)} {boots.xMax:0} 260");
            Assert.Equal("Light Boots*1,Sharp Lens*1", play.Entries("item:Tier1Def"));

            // Dragging Quick Needle from the grid to the front of the row inserts it ahead of both
            // entries.
            play.Do($"drag {play.At("Quick Needle")} 395 260");
            Assert.Equal("Quick Needle*1,Light Boots*1,Sharp Lens*1", play.Entries("item:Tier1Def"));

            // Dropping a slot far outside the queue row removes the entry and shows a message.
            play.Do($"drag {play.At("Light Boots", first: true)} 900 700");
            Assert.Equal("Quick Needle*1,Sharp Lens*1", play.Entries("item:Tier1Def"));
            Assert.True(play.Shows("Removed Light Boots from the queue."));
        }

        [Fact]
        public void BuildsAreSavedRenamedLoadedUpdatedAndDeleted()
        {
            using var play = new Play();
            play.OpenQueue();
            play.Click("Save queue as new build");
            // Saving an empty queue makes no build and says so instead.
            Assert.True(play.Shows("The queue is empty – nothing to save."));

            play.Click("Sharp Lens");
            play.Click("Save queue as new build");
            var build = play.Plugin.Builds.Builds.Single();
            Assert.StartsWith("Hunter · ", build.Name);
            // The new build's name is open for editing straight away. Typing a space and A, then
            // Return, appends " A" to the default "Hunter · " name.
            play.Do("type  A", "press Return");
            Assert.EndsWith(" A", build.Name);
            play.Click("Rename");
            // Escape throws away the typed "zz".
            play.Do("type zz", "press Escape");
            Assert.EndsWith(" A", build.Name);
            play.Click("Rename");
            play.Do("type !");
            play.Click("Save name");
            Assert.EndsWith(" A!", build.Name);
            play.Click("Rename");
            play.Do("type ?");
            // Cancel throws away the typed "?", just as Escape did.
            play.Click("Cancel");
            Assert.EndsWith(" A!", build.Name);

            play.Click("Light Boots");
            play.Click("Update");
            Assert.Equal(1, build.TotalCount);
            // Update only takes effect after "Sure?": the build keeps 1 item until then and has 2
            // afterwards.
            play.Click("Sure?");
            Assert.Equal(2, build.TotalCount);
            play.Click("Auto");
            Assert.True(build.AutoLoad);

            play.Click("Clear", first: false);
            play.Click("Load");
            // The queue was cleared, so both items come back from the build.
            Assert.Equal(2, play.Plugin.Queues.TotalQueued);
            var path = Path.Combine(play.Dir, "CommandItemQueue.builds.txt");
            // The appended build names an unknown item and gives Lens no count.
            File.AppendAllText(path, "[build]\nname=Old\nqueue=item:Tier1Def=ItemIndex.Gone*1,ItemIndex.Lens\n");
            var store = new BuildStore(path);
            store.Load();
            Assert.True(store.Builds[0].AutoLoad);
            // A fresh store reads the saved file: the first build keeps its auto-load flag and
            // stores internal names with counts.
            Assert.Equal("ItemIndex.Lens*1,ItemIndex.Boots*1", string.Join(",", store.Builds[0].Queues["item:Tier1Def"].Select(e => e.InternalName + "*" + e.Count)));
            play.Plugin.Builds.Load();
            play.Do("move 0 0");
            play.Click("Load");
            // Loading Old skips the one unknown item and reads the bare Lens as a count of 1.
            Assert.True(play.Shows("Loaded 'Old' (1 unknown items skipped)."));
            Assert.Equal("Sharp Lens*1", play.Entries("item:Tier1Def"));

            play.Click("Delete");
            play.Click("Sure?");
            Assert.Single(play.Plugin.Builds.Builds);
            // Delete also asks "Sure?". Afterwards only the first build is left, and Old is gone
            // from the file as well.
            Assert.DoesNotContain("name=Old", File.ReadAllText(path));
        }

        [Fact]
        public void HoveringAnIconShowsItsTextsWithTheStyleTagsAsColours()
        {
            using var play = new Play();
            play.OpenQueue();
            play.Do("move " + play.At("Quick Needle"));
            // Hovering a grid icon shows its name and description. The description's style markup
            // is drawn as a rich-text colour tag.
            Assert.True(play.Shows("Attack faster.\n\nIncreases <color=#E5C962>attack speed</color>"));
            // A hint on how to add the item is shown under the description.
            Assert.Equal("Click to add to the queue.", play.Label("Click to add")?.text);
        }

        [Fact]
        public void CursorIsTheGameImageOrTheFallbackArrowOnTop()
        {
            using var play = new Play();
            play.OpenQueue();
            play.Do("wait 1", "move 500 600");
            var image = (Image)LocalUserManager.GetFirstLocalUser().eventSystem.cursorIndicatorController;
            // After a frame, the game's cursor sprite is the last texture drawn, at the pointer
            // (500, 600) and 24 pixels square, so it lies above the window.
            Assert.Same(image.sprite.texture, GUI.lastTexture);
            Assert.Equal(new Rect(500, 600, 24, 24).ToString(), GUI.lastTextureRect.ToString());

            image.sprite = null;
            play.Do("wait 1");
            // Without a sprite, a 32-pixel fallback texture is drawn at the same point instead.
            Assert.Equal(new Rect(500, 600, 32, 32).ToString(), GUI.lastTextureRect.ToString());
            Assert.Equal(32, GUI.lastTexture.width);
        }

        [Fact]
        public void UnloadRemovesThePatchAndShowsTheScoreboardAgain()
        {
            using var play = new Play();
            play.OpenQueue();
            var board = HUD.readOnlyInstanceList[0].scoreboardPanel.GetComponent<CanvasGroup>();
            Assert.Equal(0f, board.alpha);
            Object.Destroy(play.Plugin.gameObject);
            // Destroying the plug-in's object makes the scoreboard visible again and removes the
            // postfix from OnDisplayBegin.
            Assert.Equal(1f, board.alpha);
            Assert.Null(Harmony.GetPatchInfo(AccessTools.Method(typeof(PickupPickerController), "OnDisplayBegin"))?.Postfixes.FirstOrDefault());
        }
    }
}
