using System.IO;
using RiskOfOptions;
using Xunit;

namespace CommandItemQueue.Tests
{
    public class RiskOfOptionsTests
    {
        [Fact]
        public void SettingsAndCategorySwitchesAreListedOnlyWithRiskOfOptions()
        {
            var icon = Path.Combine(Path.GetDirectoryName(typeof(CommandItemQueuePlugin).Assembly.Location), "icon.png");
            File.WriteAllBytes(icon, new byte[] { 137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13, 73, 72, 68, 82, 0, 0, 0, 16, 0, 0, 0, 8 });
            try
            {
                using var play = new Play(riskOfOptions: true);
                var options = play.Do("options");
                Assert.Contains("SliderOption    [UI] Scale = 1", options);
                Assert.Contains("ChoiceOption    [UI] DefaultView = RememberLast", options);
                Assert.Contains("KeyBindOption   [General] ManualPickKey = LeftAlt", options);
                Assert.Contains("CheckBoxOption  [Categories] Common = true", options);
                Assert.DoesNotContain("[Internal]", options);
                Assert.Equal(16, ModSettingsManager.icon.texture.width);

                play.OpenQueue();
                Assert.True(play.Shows("Common"));
                play.Do("set Common false");
                Assert.False(play.Shows("Common"));
            }
            finally { File.Delete(icon); }

            using var without = new Play();
            Assert.Contains("No Mod Options entries.", without.Do("options"));
        }
    }
}
