using Xunit;
using static CommandItemQueue.Tests.JobTests;

namespace CommandItemQueue.Tests
{
    /// <summary>The branches of picking from a queue when a cube opens.</summary>
    public class AutoPickerTests
    {
        [Fact]
        public void EntriesTheCubeDoesNotOfferAreSkippedAndCategoriesWithoutAQueueToo()
        {
            using var play = new Play();
            play.Do("run Hunter");
            play.Queue("item:Tier1Def").Add(P("Lens"));
            play.Queue("item:Tier1Def").Add(P("Boots"));
            // The cube offers Feather, Boots and Needle but not the queued Lens, so Lens is passed
            // over and Boots is chosen, while Lens keeps its place in the queue.
            Assert.Contains("Chosen: ItemIndex.Boots", play.Do("cube CommandCube Feather Boots Needle"));
            Assert.Equal("Sharp Lens*1", play.Entries("item:Tier1Def"));
        }

        [Fact]
        public void HoldingTheManualPickKeyLeavesTheChoiceToThePlayer()
        {
            using var play = new Play();
            // With LeftAlt held nothing is picked. The player's choice leaves the queued Lens
            // alone, and the offered Lunar Coin is saved as a discovered category.
            play.Do("run Hunter", "down LeftAlt");
            play.Queue("item:Tier1Def").Add(P("Lens"));
            Assert.Contains("The chooser is open", play.Do("cube CommandCube Tier1Def LunarCoin.Coin0"));
            Assert.Contains("Chosen: ItemIndex.Boots", play.Do("choose 1"));
            Assert.Equal("Sharp Lens*1", play.Entries("item:Tier1Def"));
            Assert.Equal("other:LunarCoin", CommandItemQueuePlugin.Cfg.DiscoveredCategories.Value);
        }

        [Fact]
        public void VoidPotentialsArePickedOnlyWithTheSetting()
        {
            using var play = new Play();
            play.Do("run Hunter");
            play.Queue("item:Tier1Def").Add(P("Lens"));
            Assert.Contains("The chooser is open", play.Do("cube OptionPickup Boots Lens"));
            CommandItemQueuePlugin.Cfg.ApplyToVoidPotentials.Value = true;
            Assert.Contains("Chosen: ItemIndex.Lens", play.Do("cube OptionPickup Boots Lens"));
        }

        [Fact]
        public void RepeatCyclesThroughTheQueue()
        {
            using var play = new Play();
            play.Do("run Hunter");
            var queue = play.Queue("item:Tier1Def");
            queue.Add(P("Lens"), 2);
            queue.Add(P("Boots"));
            queue.SetRepeat(true);
            // The queue holds Lens*2 and Boots*1, so picks go Lens, Lens, Boots and then start
            // over with Lens. With repeat on, the entries afterwards are the same as before.
            foreach (var expected in new[] { "Lens", "Lens", "Boots", "Lens" })
                Assert.Contains("Chosen: ItemIndex." + expected, play.Do("cube CommandCube Tier1Def"));
            Assert.Equal("Sharp Lens*2,Light Boots*1", play.Entries("item:Tier1Def"));
        }
    }
}
