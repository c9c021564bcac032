/*
 * Unit tests for the queue rules: entry order, merging and cursor handling in one group queue,
 * filing a saved build into the live queues and taking a snapshot back, reading and writing the
 * build file, mapping pickups to group keys and names, tracking which pickups a run makes
 * available, naming config category switches, and turning the game's rich text into plain colour
 * tags. Each test sets up its own state, and the ones that need the catalogs or a run create a
 * Play and dispose it at the end.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using RoR2;
using Xunit;
using static CommandItemQueue.Tests.JobTests;

namespace CommandItemQueue.Tests
{
    public class GroupQueueTests
    {
        /// <summary>
        /// Order prints each entry as pickup value and count, so A, B and C show as 0, 1 and 2.
        /// </summary>
        private static readonly PickupIndex A = new PickupIndex(0), B = new PickupIndex(1), C = new PickupIndex(2);

        /// <summary>
        /// Each pickup becomes its own entry with count 1, kept in the given order.
        /// </summary>
        private static GroupQueue Make(params PickupIndex[] pickups)
        {
            var queue = new GroupQueue("k");
            foreach (var p in pickups) queue.Entries.Add(new QueueEntry(p, 1));
            return queue;
        }

        private static string Order(GroupQueue q) => string.Join(",", q.Entries.Select(e => e.Pickup.value + "*" + e.Count));

        [Fact]
        public void NeighboursWithTheSamePickupAreMerged()
        {
            // Moving B from A,B,A to the final gap gives A,A,B, and the two neighbouring A entries
            // merge into one entry with count 2.
            var queue = Make(A, B, A);
            queue.MoveTo(1, 3);
            Assert.Equal("0*2,1*1", Order(queue));
        }

        [Fact]
        public void CursorFollowsItsEntryWhenAnotherIsRemoved()
        {
            // The cursor starts on C at index 2, so removing index 0 shifts both C and the cursor
            // to index 1.
            var queue = Make(A, B, C);
            queue.Repeat = true;
            queue.Cursor = 2;
            queue.RemoveEntry(0);
            Assert.Equal(1, queue.Cursor);
            // Removing the entry under the cursor resets the used count at the cursor to 0.
            queue.UsedAtCursor = 1;
            queue.Entries[1].Count = 3;
            queue.RemoveEntry(1);
            Assert.Equal(0, queue.UsedAtCursor);
        }

        [Fact]
        public void MoveToUsesInsertionGaps()
        {
            var queue = Make(A, B, C);
            // Targets are gaps from 0 to Count, so gap 1 sits right after A and moving A there
            // changes nothing, while gap 3 is the end.
            queue.MoveTo(0, 1);
            Assert.Equal("0*1,1*1,2*1", Order(queue));
            queue.MoveTo(0, 3);
            Assert.Equal("1*1,2*1,0*1", Order(queue));
            // A is now at index 2, and gap 0 brings it back to the front.
            queue.MoveTo(2, 0);
            Assert.Equal("0*1,1*1,2*1", Order(queue));
        }

        [Fact]
        public void InsertEnlargesANeighbourAndKeepsTheCursorEntry()
        {
            var queue = Make(A, B);
            // Gap 1 touches the B entry, so inserting B raises its count to 2 instead of adding a
            // new entry.
            queue.Insert(1, B);
            Assert.Equal("0*1,1*2", Order(queue));
            queue.Cursor = 1;
            // C matches neither neighbour and becomes a new first entry, so the cursor moves from
            // 1 to 2 to stay on B.
            queue.Insert(0, C);
            Assert.Equal("2*1,0*1,1*2", Order(queue));
            Assert.Equal(2, queue.Cursor);
        }

        [Fact]
        public void LeavingRepeatTrimsWhatThisCycleTook()
        {
            var queue = Make(A, B);
            // With repeat on, A with count 3 serves both takes, and leaving repeat subtracts those
            // 2 from the count, which leaves 1.
            queue.Entries[0].Count = 3;
            queue.SetRepeat(true);
            Assert.True(queue.TryTake(p => 0, out _, out _));
            Assert.True(queue.TryTake(p => 0, out _, out _));
            queue.SetRepeat(false);
            Assert.Equal("0*1,1*1", Order(queue));
        }

        [Fact]
        public void TryTakeSkipsWhatIsNotOfferedAndRepeatWraps()
        {
            var queue = Make(A, B);
            // The selector returns an option index for an offered pickup and -1 otherwise, so A is
            // skipped and B is taken at option 5; B's only copy goes and A remains.
            Assert.True(queue.TryTake(p => p == B ? 5 : -1, out var option, out var taken));
            Assert.Equal((5, B), (option, taken));
            Assert.Equal("0*1", Order(queue));
            // When nothing is offered the take fails and the queue stays as it is.
            Assert.False(queue.TryTake(p => -1, out _, out _));

            queue = Make(A, B);
            queue.SetRepeat(true);
            queue.Cursor = 1;
            // With repeat on and the cursor on B, only A is offered, so the take wraps round to A,
            // keeps the entry and leaves the cursor at 1.
            Assert.True(queue.TryTake(p => p == A ? 0 : -1, out _, out taken));
            Assert.Equal(A, taken);
            Assert.Equal(1, queue.Cursor);
            // A peek that allows every pickup points at the cursor entry, while one that allows
            // only A looks past B to index 0.
            Assert.Equal(1, queue.PeekNextIndex(p => true));
            Assert.Equal(0, queue.PeekNextIndex(p => p == A));
        }
    }

    public class QueueManagerTests
    {
        [Fact]
        public void ApplyFilesEntriesByTheirPickupAndCountsMissingOnes()
        {
            using var play = new Play();
            var build = new BuildData { Name = "b" };
            // The build stores Lens under a Tier3Def key, but Apply files it by its own pickup
            // into Tier1Def; the name it cannot resolve is counted, so Apply returns 1.
            build.Queues["item:Tier3Def"] = new() { new BuildEntry { InternalName = "ItemIndex.Lens", Count = 2 }, new BuildEntry { InternalName = "Nope", Count = 1 } };
            // A repeat key is applied even when the build has no entries for that queue.
            build.RepeatKeys.Add("equip:lunar");
            Assert.Equal(1, play.Plugin.Queues.Apply(build));
            Assert.Equal("Sharp Lens*2", play.Entries("item:Tier1Def"));
            Assert.True(play.Queue("equip:lunar").Repeat);

            // The snapshot lists only queues that have entries, keeps the repeat key of the empty
            // lunar queue, and stores entries by internal name.
            var snapshot = play.Plugin.Queues.Snapshot("s");
            Assert.Equal(new[] { "item:Tier1Def" }, snapshot.Queues.Keys);
            Assert.Equal(new[] { "equip:lunar" }, snapshot.RepeatKeys);
            Assert.Equal("ItemIndex.Lens", snapshot.Queues["item:Tier1Def"].Single().InternalName);
        }
    }

    public class BuildStoreTests
    {
        [Fact]
        public void ParsingSkipsWhatDoesNotFit()
        {
            using var play = new Play();
            var path = Path.Combine(play.Dir, "b.txt");
            // A line before any header is ignored; keys and the header match case-insensitively; a
            // repeat part without a colon is dropped; a token without a count gets 1; count 0
            // drops the token; a count that does not parse keeps the whole token as the name with
            // count 1; and a queue with no valid entries is left out.
            File.WriteAllText(path, string.Join("\n",
                "name=before any header", "[BUILD]", "# comment", "NAME = First", "AutoLoad=TRUE", "created=2026-03-04 05:06",
                "repeat=item:a; plain ;other:b", "queue=melee=a*3,b, c*0,d*x", "queue=empty=e*-1", "[build]", "created=bad date"));
            var store = new BuildStore(path);
            store.Load();
            var first = store.Builds[0];
            Assert.Equal(("First", true, new DateTime(2026, 3, 4, 5, 6, 0)), (first.Name, first.AutoLoad, first.Created));
            Assert.Equal(new[] { "item:a", "other:b" }, first.RepeatKeys.OrderBy(k => k));
            Assert.Equal("a*3,b*1,d*x*1", string.Join(",", first.Queues["melee"].Select(e => e.InternalName + "*" + e.Count)));
            Assert.False(first.Queues.ContainsKey("empty"));
            // The second header starts another build, which gets the default name, and its
            // unparseable created value falls back to the current time.
            Assert.Equal("Build", store.Builds[1].Name);
            Assert.True(DateTime.Now - store.Builds[1].Created < TimeSpan.FromMinutes(1));
        }

        [Fact]
        public void SavedBuildsReadBackWithOneAutoLoadBuild()
        {
            using var play = new Play();
            var path = Path.Combine(play.Dir, "b.txt");
            // Add and SetAutoLoad write the file themselves, because the second store reads it
            // back without any explicit save.
            var store = new BuildStore(path);
            var one = new BuildData { Name = "One", Created = new DateTime(2026, 1, 2, 3, 4, 59) };
            one.Queues["item:x"] = new() { new BuildEntry { InternalName = "I", Count = 2 } };
            one.RepeatKeys.Add("item:x");
            var two = new BuildData { Name = "Two\nlines" };
            store.Add(one);
            store.Add(two);
            // Setting auto-load on the second build clears it on the first, so at most one build
            // auto-loads.
            store.SetAutoLoad(one, true);
            store.SetAutoLoad(two, true);

            var read = new BuildStore(path);
            read.Load();
            // The build added last is listed first, and the line break in its name comes back as a
            // space.
            Assert.Equal(new[] { "Two lines", "One" }, read.Builds.Select(b => b.Name));
            Assert.Equal("Two lines", read.GetAutoLoadBuild().Name);
            Assert.False(read.Builds[1].AutoLoad);
            // The saved created time keeps only minutes, so the 59 seconds are lost.
            Assert.Equal(new DateTime(2026, 1, 2, 3, 4, 0), read.Builds[1].Created);
            Assert.Equal("I*2", string.Join(",", read.Builds[1].Queues["item:x"].Select(e => e.InternalName + "*" + e.Count)));
            Assert.Equal(new[] { "item:x" }, read.Builds[1].RepeatKeys);
        }
    }

    public class PickupGroupsTests
    {
        /// <summary>
        /// The lookup goes from internal name to pickup index to group key, so these tests need the
        /// catalogs that a Play sets up.
        /// </summary>
        private static string Key(string internalName) => PickupGroups.KeyFor(PickupCatalog.FindPickupIndex(internalName));

        [Fact]
        public void KeysFollowTierEquipmentKindAndNamePrefix()
        {
            using var play = new Play();
            // Items take their tier definition's name, and an item that maps to no group gives
            // null.
            Assert.Equal("item:Tier1Def", Key("ItemIndex.Lens"));
            Assert.Equal("item:VoidTier2Def", Key("ItemIndex.VoidFeather"));
            Assert.Null(Key("ItemIndex.Marker"));
            Assert.Equal("equip:normal", Key("EquipmentIndex.Lantern"));
            var moon = EquipmentCatalog.equipmentDefs.Single(e => e.name == "Moon");
            Assert.Equal("equip:lunar", Key("EquipmentIndex.Moon"));
            // Boss status outranks lunar; the flag is reset in finally so that later tests see the
            // unchanged definition.
            moon.isBoss = true;
            try { Assert.Equal("equip:boss", Key("EquipmentIndex.Moon")); }
            finally { moon.isBoss = false; }
            // Other pickups use their internal name up to the first dot, the whole name when it
            // has no dot, and the whole name again when the dot comes first.
            Assert.Equal("other:VoidCoin", Key("VoidCoin.Coin0"));
            Assert.Equal("other:Plain", PickupGroups.KeyFor(new PickupDef { internalName = "Plain" }));
            Assert.Equal("other:.Dot", PickupGroups.KeyFor(new PickupDef { internalName = ".Dot" }));
            Assert.Null(PickupGroups.KeyFor(PickupIndex.none));
        }

        [Fact]
        public void PrettifySplitsWordsAndDropsSuffixes()
        {
            // Words split at capitals and at digits, and trailing Tier and Def suffixes are
            // dropped unless they are the whole name; underscores become spaces with the letter
            // case kept.
            Assert.Equal("Foo Bar", PickupGroups.Prettify("FooBarTierDef"));
            Assert.Equal("Void Tier 1", PickupGroups.Prettify("VoidTier1"));
            Assert.Equal("Tier", PickupGroups.Prettify("Tier"));
            Assert.Equal("Def", PickupGroups.Prettify("Def"));
            Assert.Equal("my tier", PickupGroups.Prettify("my_tier"));
        }

        [Fact]
        public void LoadDiscoveredKeepsOnlyOtherKeys()
        {
            using var play = new Play();
            // Blank parts and item keys are dropped, and only other:A comes through the load and
            // serialize round trip.
            PickupGroups.LoadDiscovered("other:A; other:B;;item:C;other:ItemTier");
            Assert.Equal("other:A", PickupGroups.SerializeDiscovered());
        }

        [Fact]
        public void AvailabilityComesFromTheRunAndFromCubes()
        {
            using var play = new Play();
            var locket = PickupCatalog.FindPickupIndex("ItemIndex.Locket");
            // Outside a run the Tier 2 group offers the locket, and starting a run without it
            // removes it.
            Assert.Contains(locket, PickupGroups.Find("item:Tier2Def").Available);
            play.Do("run Hunter");
            Assert.DoesNotContain(locket, PickupGroups.Find("item:Tier2Def").Available);
            // A pickup learned from offered options counts as available again until the next run
            // starts.
            PickupGroups.LearnFromOptions(new[] { locket });
            Assert.Contains(locket, PickupGroups.Find("item:Tier2Def").Available);
            // A cube that offers the locket makes it available in the new run, and a later run
            // without that cube removes it again.
            play.Do("run Hunter", "cube CommandCube Locket Feather");
            Assert.Contains(locket, PickupGroups.Find("item:Tier2Def").Available);
            play.Do("run Hunter");
            Assert.DoesNotContain(locket, PickupGroups.Find("item:Tier2Def").Available);
        }
    }

    public class PluginConfigTests
    {
        [Fact]
        public void CategoryNamesAreMadeSafeAndUnique()
        {
            var dir = Path.Combine(Path.GetTempPath(), "ciq-cfg-" + Guid.NewGuid().ToString("N"));
            // The config file lives in a fresh temporary folder, which is deleted at the end.
            var config = new PluginConfig(new ConfigFile(Path.Combine(dir, "c.cfg")));
            var first = config.CategoryToggle(new PickupGroup { Key = "item:Lunar", DisplayName = "Lunar" });
            var second = config.CategoryToggle(new PickupGroup { Key = "other:Lunar", DisplayName = "Lunar" });
            var unsafeName = config.CategoryToggle(new PickupGroup { Key = "other:X", DisplayName = "[A=B]; \"c\"" });
            // Brackets, equals signs, semicolons and quotes turn into spaces and the ends are
            // trimmed; a display name already in use gets the group key, with its colon turned
            // into a space, added to it.
            Assert.Equal(new[] { "Lunar", "Lunar other Lunar", "A B    c" }, new[] { first, second, unsafeName }.Select(e => e.Definition.Key));
            // Toggles are cached by group key, so the same key returns the same entry even when
            // the display name differs.
            Assert.Same(first, config.CategoryToggle(new PickupGroup { Key = "item:Lunar", DisplayName = "Other" }));
            Directory.Delete(dir, true);
        }
    }

    public class QueueWindowTests
    {
        private static string Rich(string s) =>
            (string)typeof(QueueWindow).GetMethod("GameRichText", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { s });

        [Fact]
        public void StyleTagsBecomeColoursAndOtherTagsGo()
        {
            // Known style tags become colour tags, an unknown style tag or a sprite tag is removed
            // while its text stays, and other tags such as bold are kept.
            Assert.Equal("<color=#E5C962>a</color> b c <b>d</b>", Rich("<style=cIsDamage>a</style> <style=cNope>b</style> <sprite=1>c <b>d</b>"));
            // Nested style tags become nested colour tags, each with its own closing tag.
            Assert.Equal("<color=#E25F5F>x <color=#E5C962>y</color></color>", Rich("<style=cIsHealth>x <style=cIsDamage>y</style></style>"));
        }
    }
}
