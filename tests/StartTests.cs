/*
 * Tests that the plugin starts through the loader, installs every UI group and speaks. They also
 * check that a changed Tolk library is refused without stopping the game.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Soltaza.Accessibility.Tests
{
    public class StartTests
    {
        [Fact]
        public void PluginStartsThroughTheLoaderInstallsEveryGroupAndSpeaks()
        {
            Game.WritePluginFile("speech-probe.xml", "<speechProbe enabled=\"true\" language=\"en\"/>");
            using (var game = new Game())
            {
                string bootstrap = File.ReadAllText(Path.Combine(Game.BepInExRoot, "Soltaza.Accessibility.bootstrap.log"));
                // Only one line may carry the bootstrap marker, whatever else the file holds.
                Assert.Single(bootstrap.Split('\n'), l => l.StartsWith("SOLTAZA_A11Y_BOOTSTRAP "));
                string log = game.Log();
                Assert.Contains("SOLTAZA_A11Y_TOLK_READY", log);
                Assert.Contains("SOLTAZA_A11Y_UI_INSTALLED groups=39", log);
                // There is one group marker per group, matching the total of 39.
                Assert.Equal(39, Regex.Matches(log, "SOLTAZA_A11Y_UI_GROUP_INSTALLED group=").Count);
                Assert.DoesNotContain("UI feature isolated", log);
                // At least one non-empty utterance must carry flag 0.
                Assert.Contains(game.Spoken(), l => l.StartsWith("0\t") && l.Length > 2);
                game.Quit();
                Assert.Contains("SOLTAZA_A11Y_TOLK_RELEASED", game.Log());
            }
        }

        [Fact]
        public void ChangedTolkIsRefusedAndTheGameGoesOn()
        {
            string tolk = Path.Combine(Game.PluginDir, "native", "x86", "Tolk.dll");
            byte[] original = File.ReadAllBytes(tolk);
            // The finally writes the original bytes back even on failure, so later tests load the
            // unchanged library.
            try
            {
                // One extra zero byte changes the file. The test then expects speech start to
                // fail, Tolk never to be ready, and the UI still to install.
                File.WriteAllBytes(tolk, original.Concat(new byte[] { 0 }).ToArray());
                Game.WritePluginFile("speech-probe.xml", "<speechProbe enabled=\"true\" language=\"en\"/>");
                using (var game = new Game(3))
                {
                    string log = game.Log();
                    Assert.Contains("SOLTAZA_A11Y_SPEECH_START_FAILED", log);
                    Assert.DoesNotContain("SOLTAZA_A11Y_TOLK_READY", log);
                    Assert.Contains("SOLTAZA_A11Y_UI_INSTALLED", log);
                    Assert.Empty(game.Spoken());
                }
            }
            finally { File.WriteAllBytes(tolk, original); }
        }
    }
}
