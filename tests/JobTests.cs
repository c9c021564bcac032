using System.IO;
using Xunit;

namespace CommandItemQueue.Tests
{
    public class JobTests
    {
        [Fact]
        public void AutoPickTakesQueuedItemsInOrderThenLeavesTheChooserOpen()
        {
            using var play = new Play();
            play.OpenQueue();
            play.Click("Sharp Lens");
            play.Click("Light Boots");
            Assert.Contains("Chosen: ItemIndex.Lens", play.Do("cube CommandCube Tier1Def"));
            Assert.Contains("Chosen: ItemIndex.Boots", play.Do("cube CommandCube Tier1Def"));
            Assert.Contains("The chooser is open", play.Do("cube CommandCube Tier1Def"));
            Assert.Equal(0, play.Queue("item:Tier1Def").TotalCount);
        }
    }
}
