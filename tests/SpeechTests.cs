/*
 * Tests start the game through the Game harness with plugin setting files written beforehand, then
 * check three outputs: log markers, the utterances from game.Spoken(), and the files left behind.
 * Each utterance is an interrupt flag, a tab, then the text. Status drives the loading reader.
 * Count counts literal occurrences in the log. PatchOwners asks Harmony through reflection which
 * owners still hold hooks, so start and quit can be checked for installing and removing them.
 * Settings must be written before new Game(), because each session reads them while starting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Soltaza.Accessibility.Ui;
using UnityEngine;
using Xunit;

namespace Soltaza.Accessibility.Tests
{
    public class SpeechTests
    {
        /// <summary>
        /// The speech probe says this text when speech-probe.xml enables it; tests expect it as an
        /// utterance with flag 0.
        /// </summary>
        private const string Probe = "Speech test: the accessibility plug-in is speaking.";

        // The game's loading indicator: each play is one status the loading reader speaks.
        private static void Status(loadingCtrl loading, loadingCtrl.Type type) { loading.stop(); loading.play(type); }

        /// <summary>
        /// Regex.Escape makes the text match literally, so dots and brackets in markers are not
        /// read as patterns; matches never overlap.
        /// </summary>
        private static int Count(string log, string text) { return Regex.Matches(log, Regex.Escape(text)).Count; }

        // Owners still holding a patch on any method Harmony has seen (Harmony is the copy the loader loaded).
        private static List<string> PatchOwners()
        {
            // throwOnError true makes a missing Harmony assembly fail the test with an exception
            // instead of yielding null and a later null reference.
            Type harmony = Type.GetType("HarmonyLib.Harmony, 0Harmony", true);
            var owners = new List<string>();
            // Both Harmony methods are static, so they are invoked with a null target; every
            // method Harmony has patched in this process is visited.
            foreach (MethodBase method in (IEnumerable<MethodBase>)harmony.GetMethod("GetAllPatchedMethods").Invoke(null, null))
            {
                object info = harmony.GetMethod("GetPatchInfo").Invoke(null, new object[] { method });
                // A method with no patch info adds nothing. Owners repeat once per hooked method,
                // which does no harm because callers only test whether any owner has the plugin
                // prefix.
                if (info != null) owners.AddRange((IEnumerable<string>)info.GetType().GetProperty("Owners").GetValue(info));
            }
            return owners;
        }

        [Fact]
        public void StartAppendsOneBootstrapLineStartsSpeechThenUiAndQuitReleasesEverythingOnce()
        {
            // The bootstrap log is seeded with one earlier line so the test can tell appending
            // from overwriting: after start it must hold exactly that line and one new marker
            // line.
            string bootstrap = Path.Combine(Game.BepInExRoot, "Soltaza.Accessibility.bootstrap.log");
            File.WriteAllText(bootstrap, "earlier start\n");
            // debug="true" turns on UI event tracing, which is what later writes event=help_closed
            // to the log.
            Game.WritePluginFile("ui-settings.xml", "<accessibility debug=\"true\"/>");
            using (var game = new Game())
            {
                string[] lines = File.ReadAllLines(bootstrap);
                Assert.Equal(2, lines.Length);
                Assert.Equal("earlier start", lines[0]);
                Assert.StartsWith("SOLTAZA_A11Y_BOOTSTRAP utc=", lines[1]);
                string log = game.Log();
                // Speech must be ready before the UI installs its readers.
                Assert.True(log.IndexOf("SOLTAZA_A11Y_TOLK_READY") < log.IndexOf("SOLTAZA_A11Y_UI_INSTALLED"));
                // While the game runs, at least one hook must belong to an owner id starting with
                // soltaza.accessibility.; after quit none may remain.
                Assert.Contains(PatchOwners(), o => o.StartsWith("soltaza.accessibility."));

                // A held cursor loop stops when the game loses focus.
                Game.Add<soundCtrl>();
                var cursor = new CursorFeedbackAudio();
                // With mouse button 0 held, committing a cursor target starts se156 as a loop,
                // recorded as "play:se156+loop". Losing focus must end it with "stop:se156".
                StandInPlayer.MouseButton(0, true);
                game.Frames(1);
                cursor.Commit(Game.Add<loadingCtrl>(), Vector3.zero, null);
                Assert.Equal(new[] { "play:se156+loop" }, StandInPlayer.Sounds);
                StandInPlayer.Focus(false);
                Assert.Equal("stop:se156", StandInPlayer.Sounds.Last());
                // Focus is given back so the rest of the session runs as a focused game.
                StandInPlayer.Focus(true);

                // The open help panel is closed by the UI's disposal, before speech is released.
                game.Tap(KeyCode.F1);
                // The game quits while the help panel that F1 opened is still open.
                game.Quit();
                log = game.Log();
                // Speech is released exactly once in this quit; a second release would show as a
                // second marker.
                Assert.Equal(1, Count(log, "SOLTAZA_A11Y_TOLK_RELEASED"));
                Assert.True(log.IndexOf("event=help_closed") < log.IndexOf("SOLTAZA_A11Y_TOLK_RELEASED"));
                // Quit clears the static current runtime.
                Assert.Null(UiRuntime.Current);
                Assert.DoesNotContain(PatchOwners(), o => o.StartsWith("soltaza.accessibility."));
            }
        }

        [Fact]
        public void DisposingAnOlderUiRuntimeLeavesTheNewerOnesHooksInPlace()
        {
            using (var game = new Game())
            {
                // older is the runtime the session started. newer shares its speech object, so one
                // Tolk output serves both.
                UiRuntime older = UiRuntime.Current;
                UiRuntime newer = UiRuntime.Start(new BepInEx.Logging.ManualLogSource("second"), older.Speech, Game.Add<loadingCtrl>(), Game.PluginDir);
                // The finally disposes newer even when an assertion fails, so its hooks do not
                // outlive this test.
                try
                {
                    // Disposing the older runtime must neither clear Current nor remove the newer
                    // runtime's hooks for the same readers.
                    older.Dispose();
                    Assert.Same(newer, UiRuntime.Current);
                    // Return is a user press before the status. In the default screen-reader mode
                    // the status is still spoken at once with flag 0.
                    game.Tap(KeyCode.Return);
                    Status(Game.Add<loadingCtrl>(), loadingCtrl.Type.SAVING);
                    // Exactly one utterance: the newer runtime speaks the status, and the older
                    // one no longer does.
                    Assert.Equal(new[] { "0\tSaving…" }, game.Spoken());
                }
                finally { newer.Dispose(); }
            }
        }

        [Fact]
        public void ScreenReaderModeSpeaksAtOnceAndModInputKeepsOnlyTheNewestPressWithInterrupt()
        {
            using (var game = new Game())
            {
                var loading = Game.Add<loadingCtrl>();
                // The first session uses default preferences, which are screen-reader mode: text
                // after a press is spoken at once, with no interrupt flag.
                game.Tap(KeyCode.Return);
                Status(loading, loadingCtrl.Type.SAVING);
                Assert.Equal(new[] { "0\tSaving…" }, game.Spoken());
            }
            // interruptions="0" selects the input batching mode. In that mode, text after a press
            // waits, and a newer press replaces it.
            Game.WritePluginFile("accessibility.xml", "<accessibilityPreferences guides=\"1\" interruptions=\"0\"/>");
            using (var game = new Game())
            {
                var loading = Game.Add<loadingCtrl>();
                game.Tap(KeyCode.Return);
                Status(loading, loadingCtrl.Type.SAVING);
                // The batch runs on the real clock. The sleeps set the gap between the two
                // presses, and later let the wait run out.
                Thread.Sleep(35);
                StandInPlayer.Press(KeyCode.Escape);
                game.Frames(1);
                Status(loading, loadingCtrl.Type.LOADING);
                // Both statuses are still held. SAVING belonged to the Return press and is dropped
                // in favour of LOADING, which follows the newer Escape press.
                Assert.Empty(game.Spoken());
                Thread.Sleep(150);
                game.Frames(2);
                // Only the newest text is spoken, and with flag 1, because it follows a press in
                // this mode.
                Assert.Equal(new[] { "1\tLoading…" }, game.Spoken());
            }
        }

        [Theory]
        [InlineData("<accessibilityPreferences guides=\"3\" interruptions=\"0\"/>")]
        [InlineData("<accessibilityPreferences guides=\"1\"/>")]
        [InlineData("<accessibilityPreferences guides=\"1\" interruptions=\"0\" puzzleAdaptation=\"yes\"/>")]
        [InlineData("<preferences guides=\"1\" interruptions=\"0\"/>")]
        public void InvalidPreferencesStayUntouchedAndTheSessionSpeaksWithDefaults(string xml)
        {
            // Each row breaks the file a different way: guides="3" lies outside the 0 to 2 that
            // valid files in these tests use, interruptions is missing, an unknown attribute is
            // present, or the root element is wrong.
            Game.WritePluginFile("accessibility.xml", xml);
            using (var game = new Game())
            {
                Assert.Contains("Accessibility preferences invalid", game.Log());
                var speech = UiRuntime.Current.Speech;
                // The session falls back to the defaults: screen-reader interruptions and guides
                // once per run.
                Assert.Equal(InterruptionHandling.ScreenReader, speech.Preferences.Interruptions);
                Assert.Equal(GuideAnnouncement.OncePerRun, speech.Preferences.Guides);
                game.Tap(KeyCode.Return);
                Status(Game.Add<loadingCtrl>(), loadingCtrl.Type.LOADING);
                // Say refuses empty and whitespace-only text. It returns false and adds no
                // utterance, so Spoken holds only the loading status.
                Assert.False(speech.Say(""));
                Assert.False(speech.Say(" \n "));
                Assert.Equal(new[] { "0\tLoading…" }, game.Spoken());
                // The invalid file is left byte for byte as written; it is not replaced by
                // defaults.
                Assert.Equal(xml, File.ReadAllText(Path.Combine(Game.PluginDir, "accessibility.xml")));
            }
        }

        [Fact]
        public void CtrlPageKeysReplayHistoryWithinItsEndsAndAltOrShiftCancel()
        {
            using (var game = new Game())
            {
                game.Tap(KeyCode.LeftControl, KeyCode.PageUp);
                // With nothing spoken yet, Ctrl+PageUp answers with a notice, and that notice
                // itself enters history.
                Assert.Equal(new[] { "0\tNo speech to review yet." }, game.Spoken());
                var loading = Game.Add<loadingCtrl>();
                Status(loading, loadingCtrl.Type.SAVING);
                Status(loading, loadingCtrl.Type.LOADING);
                // History is now the notice, Saving and Loading, with the cursor on the newest.
                // PageUp gives Saving; Right Control with PageUp gives the notice; a third PageUp
                // stays on the oldest and repeats it; PageDown gives Saving again.
                game.Tap(KeyCode.LeftControl, KeyCode.PageUp);
                game.Tap(KeyCode.RightControl, KeyCode.PageUp);
                game.Tap(KeyCode.LeftControl, KeyCode.PageUp);
                game.Tap(KeyCode.LeftControl, KeyCode.PageDown);
                // Adding Alt or Shift cancels the command, and PageUp without Control does
                // nothing, so these three taps add no utterance.
                game.Tap(KeyCode.LeftControl, KeyCode.LeftAlt, KeyCode.PageDown);
                game.Tap(KeyCode.LeftControl, KeyCode.LeftShift, KeyCode.PageDown);
                game.Tap(KeyCode.PageUp);
                Assert.Equal(new[] { "0\tNo speech to review yet.", "0\tSaving…", "0\tLoading…", "0\tSaving…",
                    "0\tNo speech to review yet.", "0\tNo speech to review yet.", "0\tSaving…" }, game.Spoken());
                // Replays are not recorded, so history still holds the three spoken lines.
                Assert.Equal(3, UiRuntime.Current.Speech.History.Count);
            }
        }

        [Fact]
        public void HistoryKeepsTheNewestTwentyAndClampsAtBothEnds()
        {
            var history = new SpeechReviewHistory();
            Assert.Null(history.Move(-1));
            for (int i = 0; i < 25; i++) history.Add("line " + i);
            Assert.Equal(20, history.Count);
            // The cursor starts on the newest line. Moving past either end stops there instead of
            // returning null.
            Assert.Equal("line 24", history.Move(1));
            Assert.Equal("line 23", history.Move(-1));
            Assert.Equal("line 5", history.Move(-100));
            Assert.Equal("line 5", history.Move(-1));
            history.Add("line 25");
            Assert.Equal("line 24", history.Move(-1));
        }

        [Fact]
        public void InputBatchReplacesOlderPressesAndSpacesInterruptingOutput()
        {
            var policy = new InputSpeechPolicy();
            // With no press, Consume returns 0.
            Assert.Equal(0, policy.Consume(0));
            policy.Pressed(0); policy.Pressed(10);
            // Presses at 0 and 10 are handed out together as 1. Once consumed, they are not
            // returned again at 25.
            Assert.Equal(1, policy.Consume(20));
            Assert.Equal(0, policy.Consume(25));
            policy.Pressed(40);
            // The press at 40 is not handed out at 741, which is 701 later. The next press, at
            // 800, is given 3, so the count moved past the dropped press.
            Assert.Equal(0, policy.Consume(741));
            policy.Pressed(800);
            Assert.Equal(3, policy.Consume(800));

            var batch = new InputSpeechBatch();
            // Add returns null while it only queues. Texts with the same press number, 1 here, are
            // joined.
            Assert.Null(batch.Add("a", true, 1, 1000, false));
            Assert.Null(batch.Add("b", true, 1, 1010, false));
            Assert.Null(batch.Due(1099));
            // The first text came at 1000, so the batch is due at 1100 and not at 1099. It comes
            // out joined with a line break and set to interrupt.
            var first = batch.Due(1100);
            Assert.Equal("a\nb", first.Text);
            Assert.True(first.Interrupt);
            batch.Add("c", true, 2, 1110, false);
            batch.Add("d", true, 3, 1120, false);
            // Press 3 replaces press 2, so only "d" remains. By the 100 rule it would be due at
            // 1220, but it is still held at 1300 because the last interrupting output left at
            // 1100; it comes out by 1360.
            Assert.Null(batch.Due(1300));
            var second = batch.Due(1360);
            Assert.Equal("d", second.Text);
            // Without a press the text waits 100 after the last addition and does not interrupt.
            batch.Add("e", true, 0, 2000, false);
            batch.Add("f", true, 0, 2050, false);
            Assert.Null(batch.Due(2100));
            // f came at 2050, so 2100 is too early and 2150 is due.
            var quiet = batch.Due(2150);
            Assert.Equal("e\nf", quiet.Text);
            Assert.False(quiet.Interrupt);
            // A change of the remember flag hands back the older batch first.
            batch.Add("g", true, 0, 3000, false);
            // The returned batch keeps g's remember flag. h starts a new batch, which Due at 3200
            // returns with Remember false.
            var boundary = batch.Add("h", false, 0, 3010, false);
            Assert.Equal("g", boundary.Text);
            Assert.True(boundary.Remember);
            Assert.False(batch.Due(3200).Remember);
        }

        [Theory]
        [InlineData("<speechProbe enabled=\"true\" language=\"en\"/>", true, true)]
        [InlineData("<speechProbe enabled=\"false\" language=\"en\"/>", false, true)]
        [InlineData("<speechProbe enabled=\"yes\" language=\"en\"/>", false, false)]
        [InlineData("<probe enabled=\"true\" language=\"en\"/>", false, false)]
        [InlineData("<speechProbe enabled=\"true\" language=\"en\">", false, false)]
        [InlineData("<speechProbe enabled=\"true\" language=\"xx\"/>", false, false)]
        public void SpeechProbeSpeaksOnceWhenEnabledAndABadFileTurnsSpeechOff(string xml, bool probe, bool speech)
        {
            // The rows are a valid enabled file and a valid disabled file, then a non-boolean
            // enabled value, a wrong root element, unclosed XML and an unknown language. Each of
            // the last four stops speech for the session.
            Game.WritePluginFile("speech-probe.xml", xml);
            using (var game = new Game(3))
            {
                string log = game.Log();
                // The probe logs one line, with its language and a successful API result, and only
                // when it is enabled.
                Assert.Equal(probe ? 1 : 0, Count(log, "SOLTAZA_A11Y_SPEECH_TEST language=en languageSource=probe-config interrupt=false apiResult=True"));
                Assert.Equal(speech ? 0 : 1, Count(log, "SOLTAZA_A11Y_SPEECH_START_FAILED"));
                // The UI installs its 39 groups even when speech failed to start.
                Assert.Contains("SOLTAZA_A11Y_UI_INSTALLED groups=39", log);
                Status(Game.Add<loadingCtrl>(), loadingCtrl.Type.LOADING);
                var expected = new List<string>();
                if (probe) expected.Add("0\t" + Probe);
                // With speech off, nothing at all reaches Spoken, not even the loading status.
                if (speech) expected.Add("0\tLoading…");
                Assert.Equal(expected, game.Spoken());
            }
        }

        [Fact]
        public void UiSettingsSwitchReadersOffAndDebugTracesUpToItsBudget()
        {
            // Turning off three readers leaves 36 of the default 39 groups. "False" with a capital
            // letter is accepted here.
            Game.WritePluginFile("ui-settings.xml", "<accessibility mainMenu=\"false\" startPrompt=\"False\" loadingStatus=\"false\"/>");
            using (var game = new Game())
            {
                Assert.Contains("SOLTAZA_A11Y_UI_INSTALLED groups=36 debug=False", game.Log());
                Status(Game.Add<loadingCtrl>(), loadingCtrl.Type.LOADING);
                // The loading reader is off, so the status is not spoken.
                Assert.Empty(game.Spoken());
            }
            Game.WritePluginFile("ui-settings.xml", "<accessibility debug=\"true\" traceBudget=\"32\"/>");
            using (var game = new Game())
            {
                var loading = Game.Add<loadingCtrl>();
                // 40 statuses meet a budget of 32. Tracing stops at seq 32 and logs the exhaustion
                // notice once, while speech is not limited and all 40 are spoken.
                for (int i = 0; i < 40; i++) Status(loading, loadingCtrl.Type.LOADING);
                string log = game.Log();
                Assert.Equal(32, Count(log, "SOLTAZA_A11Y_UI event="));
                Assert.Contains("SOLTAZA_A11Y_UI event=loading_status seq=32 ", log);
                Assert.Equal(1, Count(log, "Page/UI debug budget exhausted"));
                Assert.Equal(40, game.Spoken().Count);
            }
        }

        [Fact]
        public void PageTraceLogsSceneRequestsPagesAndWindows()
        {
            Game.WritePluginFile("ui-settings.xml", "<accessibility debug=\"true\" tracePages=\"true\"/>");
            using (var game = new Game())
            {
                // tracePages adds a fortieth group for page tracing.
                Assert.Contains("SOLTAZA_A11Y_UI_INSTALLED groups=40 debug=True tracePages=True", game.Log());
                Assert.Contains("event=page_trace_installed", game.Log());
                var root = Game.Add<titleCtrlRoot>();
                // Requesting the TITLE scene and opening the options page must each leave a trace
                // line. Dots in method names are escaped in the patterns.
                root.Scene(titleCtrlRoot.SceneType.TITLE);
                Game.Add<optionCtrl>().Open();
                string log = game.Log();
                                Assert.Matches("event=scene_request seq=\\d+ utc=\\S+ scene=TITLE index=1 target=mainTitleCtrl", log);
                Assert.Matches("event=page_lifecycle seq=\\d+ utc=\\S+ stage=call page=mainTitleCtrl method=mainTitleCtrl\\.Play", log);
                Assert.Matches("event=page_lifecycle seq=\\d+ utc=\\S+ stage=flag=True page=optionCtrl method=optionCtrl\\.set_is_open", log);
            }
        }

        [Theory]
        [InlineData("<settings debug=\"true\"/>")]
        [InlineData("<accessibility debug=\"yes\"/>")]
        [InlineData("<accessibility traceBudget=\"31\"/>")]
        [InlineData("<accessibility traceBudget=\"8193\"/>")]
        [InlineData("<accessibility traceBudget=\"many\"/>")]
        public void InvalidUiSettingsAreRefusedAndSpeechGoesOn(string xml)
        {
            // The rows are a wrong root, a non-boolean debug, a trace budget of 31 or of 8193, and
            // a non-numeric budget; a budget of 32 is accepted in the budget test above.
            Game.WritePluginFile("ui-settings.xml", xml);
            Game.WritePluginFile("speech-probe.xml", "<speechProbe enabled=\"true\" language=\"en\"/>");
            using (var game = new Game())
            {
                string log = game.Log();
                // A refused settings file stops the whole UI, so no groups install and Current
                // stays null.
                Assert.Contains("UI initialization failed", log);
                Assert.DoesNotContain("SOLTAZA_A11Y_UI_INSTALLED", log);
                Assert.Null(UiRuntime.Current);
                // Speech runs apart from the UI, so the probe is still spoken.
                Assert.Equal(new[] { "0\t" + Probe }, game.Spoken());
            }
        }
    }
}
