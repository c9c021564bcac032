/*
 * Checks that the options listing, which shows each setting with its option kind, section, key and
 * value and leaves out the Internal section, appears only when the play starts with the
 * riskOfOptions flag, and that a category switch set there changes what the open queue shows.
 */
using Xunit;

namespace CommandItemQueue.Tests
{
    public class RiskOfOptionsTests
    {
        [Fact]
        public void SettingsAndCategorySwitchesAreListedOnlyWithRiskOfOptions()
        {
            using (var play = new Play(riskOfOptions: true))
            {
                var options = play.Do("options");
                Assert.Contains("Icon: 256 x 256", options);
                Assert.Contains("SliderOption    [UI] Scale = 1", options);
                Assert.Contains("ChoiceOption    [UI] DefaultView = RememberLast", options);
                Assert.Contains("KeyBindOption   [General] ManualPickKey = LeftAlt", options);
                Assert.Contains("CheckBoxOption  [Categories] Common = true", options);
                Assert.DoesNotContain("[Internal]", options);

                play.OpenQueue();
                Assert.True(play.Shows("Common"));
                // Turning the Common switch off removes that category from the queue already open,
                // without reopening it.
                play.Do("set Common false");
                Assert.False(play.Shows("Common"));
            }

            // Without the flag the same command still answers, and reports that it has no entries.
            using var without = new Play();
            Assert.Contains("No Mod Options entries.", without.Do("options"));
        }
    }
}
