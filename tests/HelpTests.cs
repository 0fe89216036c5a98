/*
 * Builds game screens by adding components to a Game host, drives it frame by frame with key taps,
 * and compares the recorded speech lines and sound events against fixed expectations. Story and
 * Vase set up the shared screens, and Said returns only the speech recorded after a saved count.
 * Each check first records how many lines were already spoken, then acts, then inspects only the
 * newer lines. Tests that need preferences write the plugin file before creating their Game.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Soltaza.Accessibility.Ui;
using UnityEngine;
using Xunit;

namespace Soltaza.Accessibility.Tests
{
    public class HelpTests
    {
        /// <summary>
        /// The full text F1 is expected to speak over the vase screen. The Down arrow later speaks
        /// only its second and third sentences as one line, so help is also read line by line and
        /// not only as a whole.
        /// </summary>
        private const string VaseHelp = "Help. Turn the object with the arrow keys until every axis is aligned. F3 reads the angles. "
            + "F2 repeats, F3 reads vase angles, F4 reads health, Control with Page Up or Page Down reviews earlier speech. "
            + "Up and Down arrows read these lines again. Escape or F1 closes help.";
        /// <summary>
        /// Only the start of what F2 says on the vase screen; later text such as " Tilt lined up."
        /// follows it, so tests match it with StartsWith.
        /// </summary>
        private const string Scene = "Turn the vase until it looks right.";

        /// <summary>
        /// SetParent with false keeps the child's local position, rotation and scale rather than
        /// its world ones.
        /// </summary>
        private static GameObject Child(Component parent, string name) { var go = new GameObject(name); go.transform.SetParent(parent.transform, false); return go; }

        // The story screen in front, with the sound and input controllers.
        private static void Story()
        {
            Game.Add<soundCtrl>();
            Game.Add<padCtrl>();
            var adv = Game.Add<advCtrl>();
            adv.body = Child(adv, "body");
            adv.active = true;
        }

        // The vase turning screen over the story, shown and read once.
        private static VaseShowMiniGame Vase(Game game)
        {
            // The story screen is built first so the vase screen sits over it.
            Story();
            Game.Add<fadeCtrl>();
            var guide = Game.Add<keyGuideCtrl>();
            var vase = Game.Add<VaseShowMiniGame>();
            vase.body_ = Child(vase, "body");
            vase.vase_camera_ = Child(vase, "camera");
            // The tests later read the camera's activeSelf to tell whether Return reached the
            // game: it is active after setup, stays active while Return is held back, and turns
            // off once Return gets through.
            vase.vase_camera_.SetActive(false);
            vase.vase_ = Child(vase, "vase");
            vase.evidence_manager_ = Child(vase, "manager").AddComponent<evidenceObjectManager>();
            vase.Init();
            guide.setting(keyGuideBase.Type.VASE_SHOW, true);
            // Four frames let the screen show and speak its first reading, so the caller's later
            // count of spoken lines excludes that reading.
            game.Frames(4);
            return vase;
        }

        /// <summary>
        /// For example, with 7 recorded lines and from = 5, this returns the last two lines. Each
        /// line keeps its recorded "0\t" prefix.
        /// </summary>
        private static List<string> Said(Game game, int from) { return game.Spoken().Skip(from).ToList(); }

        [Fact]
        public void F1ReadsTheHelpOfTheModeInFrontAndHoldsTheGameBackUntilClosed()
        {
            using (var game = new Game())
            {
                var vase = Vase(game);
                // The held mouse button, the null Commit and the stick pushed right leave both
                // looping sounds running, so the test can see that opening help stops them.
                StandInPlayer.MouseButton(0, true);
                game.Frames(1);
                new CursorFeedbackAudio().Commit(vase, Vector3.zero, null);
                padCtrl.instance.axis_pos_L = new Vector2(1, 0);
                game.Frames(2);
                Assert.Contains("play:se132+loop", StandInPlayer.Sounds);
                Assert.Contains("play:se156+loop", StandInPlayer.Sounds);
                StandInPlayer.Sounds.Clear();
                int heard = game.Spoken().Count;

                // Opening help must stop both loops and add exactly one line: the help text.
                game.Tap(KeyCode.F1);
                game.Frames(2);
                Assert.Equal(new[] { "stop:se132", "stop:se156" }, StandInPlayer.Sounds);
                Assert.Equal(new[] { "0\t" + VaseHelp }, Said(game, heard));

                // Open: ordinary speech, hotkeys and the game's own keys are held back; the panel's keys and review work.
                padCtrl.instance.axis_pos_L = Vector2.zero;
                // The loading screen and F2 must add no speech while help is open, and Return must
                // not reach the game, so the camera stays active.
                Game.Add<loadingCtrl>().play(loadingCtrl.Type.LOADING);
                game.Tap(KeyCode.F2);
                game.Tap(KeyCode.Return);
                Assert.True(vase.vase_camera_.activeSelf);
                game.Tap(KeyCode.DownArrow);
                game.Tap(KeyCode.LeftControl, KeyCode.PageUp);
                game.Frames(2);
                // Three lines in order: the help from F1, the line read by the Down arrow, and the
                // earlier help replayed by Control with Page Up.
                Assert.Equal(new[] { "0\t" + VaseHelp, "0\tTurn the object with the arrow keys until every axis is aligned. F3 reads the angles.",
                    "0\t" + VaseHelp }, Said(game, heard));
                Assert.Equal(new[] { "stop:se132", "stop:se156" }, StandInPlayer.Sounds);

                // Closed: the closing key stays held back for its frame; then the hotkeys and the game's keys work again.
                padCtrl.instance.key_type_[(int)KeyType.Ok] = new long[] { (long)KeyCode.Escape, (long)KeyCode.Return };
                game.Tap(KeyCode.Escape);
                Assert.False(UiRuntime.Current.Assistance.IsOpen);
                Assert.True(vase.vase_camera_.activeSelf);
                game.Tap(KeyCode.F2);
                game.Frames(1);
                Assert.StartsWith("0\t" + Scene, Said(game, heard).Last());
                // Four lines: the three help lines plus the scene reading from F2.
                Assert.Equal(4, Said(game, heard).Count);
                game.Tap(KeyCode.Return);
                Assert.False(vase.vase_camera_.activeSelf);
            }
            // Closing drops help speech still waiting in the mod's input batch.
            Game.WritePluginFile("accessibility.xml", "<accessibilityPreferences guides=\"1\" interruptions=\"0\"/>");
            using (var game = new Game())
            {
                game.Tap(KeyCode.F1);
                game.Tap(KeyCode.Escape);
                // The pause gives delayed speech time to arrive before the frames run. The empty
                // list shows that none of it came through.
                Thread.Sleep(150);
                game.Frames(2);
                Assert.Empty(game.Spoken());
            }
        }

        [Theory]
        [InlineData(0, 0)]
        [InlineData(1, 1)]
        [InlineData(2, 2)]
        public void StoryGuideIsSpokenAsTheGuidePreferenceSays(int preference, int times)
        {
            // The expected count is the preference value. With 0 the guide is never read. With 1
            // it is read once, and showing the board again adds nothing. With 2 each new showing
            // of the board reads it again.
            Game.WritePluginFile("accessibility.xml", "<accessibilityPreferences guides=\"" + preference + "\" interruptions=\"1\"/>");
            using (var game = new Game())
            {
                Story();
                var board = Game.Add<messageBoardCtrl>();
                board.board(true, false);
                game.Frames(3);
                // The same text from the same guide on the same page is not repeated.
                board.guide_ctrl.settingSprite(guideCtrl.GuideType.MESSAGE);
                game.Frames(3);
                // Hidden and shown again: a new entry.
                board.board(false, false);
                game.Frames(3);
                board.board(true, false);
                game.Frames(3);
                // Counts only lines that carry the board's guide text, so other story speech does
                // not affect the result.
                Assert.Equal(times, game.Spoken().Count(l => l.Contains("Next Enter key Court Record Space bar")));
            }
        }

        [Fact]
        public void GuidePolicyRepeatsNothingOnAPageAndResetsOnLeaveOrPreferenceChange()
        {
            // Traced: Off and empty text never speak. The first "t" on page p for owner o speaks,
            // and repeating it stays silent even in EveryEntry. A new text "u" speaks, and so does
            // the same text from another owner.
            var policy = new GuideAnnouncementPolicy();
            Assert.False(policy.Announce("p", "o", "t", GuideAnnouncement.Off));
            Assert.False(policy.Announce("p", "o", "", GuideAnnouncement.EveryEntry));
            Assert.True(policy.Announce("p", "o", "t", GuideAnnouncement.OncePerRun));
            Assert.False(policy.Announce("p", "o", "t", GuideAnnouncement.EveryEntry));
            Assert.True(policy.Announce("p", "o", "u", GuideAnnouncement.EveryEntry));
            Assert.True(policy.Announce("p", "other", "u", GuideAnnouncement.OncePerRun));
            // A mark is kept in every mode, so once-per-run stays silent on a page already heard.
            Assert.True(policy.Announce("q", "o", "t", GuideAnnouncement.EveryEntry));
            Assert.False(policy.Announce("q", "o", "t", GuideAnnouncement.EveryEntry));
            Assert.False(policy.Announce("p", "o", "t", GuideAnnouncement.OncePerRun));
            Assert.False(policy.Announce("p", "o", "t", GuideAnnouncement.EveryEntry));
            policy.Leave();
            Assert.True(policy.Announce("p", "o", "t", GuideAnnouncement.EveryEntry));
            policy.ChangedPreference();
            Assert.True(policy.Announce("p", "o", "t", GuideAnnouncement.EveryEntry));
            policy.ChangedPreference();
            Assert.False(policy.Announce("p", "o", "t", GuideAnnouncement.OncePerRun));

            using (var game = new Game())
            {
                var help = UiRuntime.Current.Assistance;
                // AutomaticHint returns nothing for null text. It returns new text once, and the
                // same key with the same text then gives null. AutomaticGuide with a null key
                // still returns its text.
                Assert.Null(help.AutomaticHint("title-navigation", null));
                Assert.Equal("Arrows move.", help.AutomaticHint("title-navigation", "Arrows move."));
                Assert.Null(help.AutomaticHint("title-navigation", "Arrows move."));
                Assert.Equal("Arrows move.", help.AutomaticGuide(null, "Arrows move."));
            }
        }

        [Fact]
        public void HotkeysGoToTheReaderInFrontOncePerFrameAndOnlyWithFocusAndNoModifier()
        {
            using (var game = new Game())
            {
                // Of the six taps, only the plain F2, F3 and F4 with focus speak. Alt+F2, Shift+F3
                // and F3 without focus add nothing, which leaves three lines.
                var vase = Vase(game);
                int heard = game.Spoken().Count;
                game.Tap(KeyCode.F2);
                game.Tap(KeyCode.F3);
                game.Tap(KeyCode.F4);
                game.Tap(KeyCode.LeftAlt, KeyCode.F2);
                game.Tap(KeyCode.RightShift, KeyCode.F3);
                StandInPlayer.Focus(false);
                game.Tap(KeyCode.F3);
                StandInPlayer.Focus(true);
                game.Frames(1);
                var said = Said(game, heard);
                Assert.Equal(3, said.Count);
                Assert.StartsWith("0\t" + Scene + " Tilt lined up.", said[0]);
                Assert.StartsWith("0\tTilt 0, turn 0, roll 0 degrees.", said[1]);
                Assert.Equal("0\tNo health gauge is shown.", said[2]);

                // A key the game binds speaks the conflict, once however often the frame dispatches.
                padCtrl.instance.key_type_[0] = new long[] { (long)KeyCode.F3, 0 };
                StandInPlayer.Press(KeyCode.F3);
                game.Frames(1);
                UiRuntime.Current.StoryInput.Dispatch();
                StandInPlayer.Release(KeyCode.F3);
                game.Frames(2);
                Assert.Equal("0\tF3 is used by the game here", Said(game, heard).Last());
                Assert.Equal(4, Said(game, heard).Count);

                // With the vase gone, F2 repeats the story.
                game.Tap(KeyCode.Return);
                game.Tap(KeyCode.F2);
                Assert.Equal("0\tNo text on screen.", Said(game, heard).Last());
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void F7ReloadsTheInvestigationLabelsOnlyWithDebug(bool debug)
        {
            // F7 and Shift+F7 are both tapped. With debug, exactly one of them reports the missing
            // labels file. Without debug, neither tap adds any speech.
            Game.WritePluginFile("ui-settings.xml", "<accessibility debug=\"" + debug + "\"/>");
            using (var game = new Game())
            {
                // The examine cursor in front.
                Story();
                Game.Add<fadeCtrl>();
                Game.Add<systemCtrl>();
                Game.Add<bgCtrl>();
                advCtrl.instance.sub_window_.routine_.r.no_0 = 6;
                advCtrl.instance.sub_window_.routine_.r.no_1 = 2;
                var inspect = Game.Add<inspectCtrl>();
                inspect.StartCoroutine(inspect.CoroutinePlay());
                game.Frames(3);
                int heard = game.Spoken().Count;
                game.Tap(KeyCode.F7);
                game.Tap(KeyCode.LeftShift, KeyCode.F7);
                Assert.Equal(debug ? 1 : 0, Said(game, heard).Count(l => l == "0\tNo investigation labels file"));
                if (!debug) Assert.Empty(Said(game, heard));
            }
        }

        [Fact]
        public void IsBoundLooksAtTheFirstTwoSlotsOfEachGameBinding()
        {
            using (var game = new Game())
            {
                // No binding exists before a padCtrl is added. Its defaults include Return.
                Assert.False(StoryInputHandler.IsBound(KeyCode.Return));
                var pad = Game.Add<padCtrl>();
                Assert.True(StoryInputHandler.IsBound(KeyCode.Return));
                Assert.False(StoryInputHandler.IsBound(KeyCode.F2));
                // A key in slot 1 counts, a key in slot 2 does not, and a null binding is skipped
                // without failing the check.
                pad.key_type_[3] = new long[] { 0, (long)KeyCode.F2 };
                pad.key_type_[4] = new long[] { 0, 0, (long)KeyCode.F4 };
                pad.key_type_[5] = null;
                Assert.True(StoryInputHandler.IsBound(KeyCode.F2));
                Assert.False(StoryInputHandler.IsBound(KeyCode.F4));
            }
        }

        [Theory]
        [InlineData("options")]
        [InlineData("save")]
        [InlineData("message")]
        [InlineData("record")]
        [InlineData("help")]
        [InlineData("focus")]
        public void CursorSoundsFollowTheCursorAndStopWhenAWindowOpens(string window)
        {
            using (var game = new Game())
            {
                // With an effect rate of 0.8 and LeftBracket held for a frame, the movement
                // source's volume is expected to be 0.4.
                Game.Add<soundCtrl>().option_set_se_rate = 0.8f;
                var owner = Game.Add<padCtrl>();
                var cursor = new CursorFeedbackAudio();
                cursor.Commit(owner, Vector3.zero, "door");
                StandInPlayer.Press(KeyCode.LeftBracket);
                game.Frames(1);
                Assert.Equal(0.4f, ((AudioSource)Game.Get(cursor, "_movement")).volume, 3);
                cursor.Commit(owner, Vector3.zero, "desk");
                cursor.Commit(owner, Vector3.zero, null);
                cursor.Commit(owner, Vector3.zero, "door", 1);
                CursorFeedbackAudio.Edge();
                cursor.Commit(owner, Vector3.zero, "door");
                // The whole sound order produced by these Commit calls and Edge. It ends with the
                // se156 loop running, so every case below starts with that loop playing.
                Assert.Equal(new[] { "play:se156+loop", "oneshot:se51", "oneshot:se363", "oneshot:se51", "stop:se156",
                    "oneshot:se363", "oneshot:se53", "play:se156+loop" }, StandInPlayer.Sounds);
                StandInPlayer.Sounds.Clear();
                // Each case opens a different window or drops focus. Each one must stop the loop
                // exactly once.
                switch (window)
                {
                    case "options": Game.Add<optionCtrl>().Open(); break;
                    case "save": Game.Add<SaveLoadUICtrl>().Open(default(SaveLoadUICtrl.SlotType)); break;
                    case "message": Game.Add<messageBoxCtrl>().OpenWindow(); break;
                    case "record": Game.Add<piceDataCtrl>(); Game.Add<recordListCtrl>().playRecord(false); break;
                    case "help": game.Tap(KeyCode.F1); break;
                    case "focus": StandInPlayer.Focus(false); break;
                }
                game.Frames(2);
                Assert.Equal(new[] { "stop:se156" }, StandInPlayer.Sounds);
                StandInPlayer.Focus(true);
                StandInPlayer.Release(KeyCode.LeftBracket);
                game.Frames(2);
                // Restoring focus and releasing the bracket must not restart the loop or add any
                // sound.
                Assert.Equal(new[] { "stop:se156" }, StandInPlayer.Sounds);
            }
        }
    }
}
