/*
 * Drives three of the game's puzzles, the dying-message board, the security-tape confrontation and
 * the safe keypad, through the Game harness and checks the lines spoken and the sounds
 * StandInPlayer records. Each scene builder wires the game's controllers with Game.Add and
 * hand-made objects. Each input helper presses keys, runs one frame, calls the game's own
 * per-frame step, then releases the keys and runs two more frames so queued speech reaches Spoken.
 * Private members are reached by reflection through Game.Call and Game.Get. The last three tests
 * check the answer rules, the board editor and the tape clock without building a scene.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Soltaza.Accessibility.Ui;

namespace Soltaza.Accessibility.Tests
{
    public class DyingVideoSafeTests
    {
        // The board of the dying message: the story screen, its marker guide, the message board font and
        // the marks on the board 40 units apart.
        private static DyingMessageMiniGame DyingScene(int marks, out DyingMessageUtil util)
        {
            Game.Add<advCtrl>().active = true;
            Game.Add<padCtrl>(); Game.Add<soundCtrl>(); Game.Add<fadeCtrl>();
            var guide = Game.Add<keyGuideCtrl>(); guide.current_guide = keyGuideBase.Type.substance_marker; guide.active = true;
            Game.Add<messageBoardCtrl>().line_list[0].font = new Font();
            util = Game.Add<DyingMessageUtil>();
            util.cursor = Game.Add<MiniGameCursor>();
            var game = Game.Add<DyingMessageMiniGame>();
            // Each mark is a 10 by 10 square given as four corners. Mark i spans x 100+40i to
            // 110+40i and y 100 to 110, so the first mark covers (100..110, 100..110) and the
            // second starts at x 140.
            var points = new List<GSPoint4>();
            for (int i = 0; i < marks; i++)
            {
                float x = 100 + 40 * i;
                points.Add(new GSPoint4(x, 100, x + 10, 100, x + 10, 110, x, 110));
                var mark = new GameObject("mark" + i);
                // Every mark gets its own GameObject with a sprite on the shared 4x4 white
                // texture. Marks go into sprite_list_ in the same order as the points, and the
                // spoken mark numbers count from 1 in that order.
                var sprite = new AssetBundleSprite { sprite_renderer_ = mark.AddComponent<SpriteRenderer>() };
                sprite.sprite_renderer_.sprite = Sprite.Create(Texture2D.whiteTexture, new Rect(0, 0, 4, 4), Vector2.zero);
                game.sprite_list_.Add(new KeyValuePair<GameObject, AssetBundleSprite>(mark, sprite));
            }
            util.converted_point_ = points.ToArray();
            return game;
        }

        private static void DyingState(DyingMessageMiniGame game, int state)
        {
            // SwDiemesProc is a non-public nested enum, so the int is turned into that enum by
            // reflection before _chengeStaete is called. The tests use 2 while the board is being
            // edited and 3 before the answer is judged.
            Type type = typeof(DyingMessageMiniGame).GetNestedType("SwDiemesProc", System.Reflection.BindingFlags.NonPublic);
            Game.Call(game, "_chengeStaete", Enum.ToObject(type, state));
        }

        // One key press that the board's frame reads, then the frames that flush what the plug-in queued.
        private static void BoardKey(Game game, DyingMessageUtil util, KeyCode key)
        {
            StandInPlayer.Press(key); game.Frames(1);
            util.body_die_message();
            StandInPlayer.Release(key); game.Frames(2);
        }

        /// <summary>
        /// Returning an empty string when nothing was spoken makes Assert.Equal fail with a message
        /// instead of an index exception.
        /// </summary>
        private static string Last(Game game) { List<string> spoken = game.Spoken(); return spoken.Count == 0 ? "" : spoken[spoken.Count - 1]; }

        [Fact]
        public void DyingMessageBrailleBoardMovesPicksPlacesUndoesAndJudgesTheSubmission()
        {
            // The language is a static global seen by every test, so it is saved here and put back
            // in finally even if an assertion throws.
            Language saved = GSStatic.global_work_.language;
            GSStatic.global_work_.language = Language.UKBraille;
            try
            {
                using (var game = new Game())
                {
                    var board = DyingScene(5, out var util);
                    // StartDyingMessage, state 2 and two frames bring up the braille board. The
                    // opening line gives the instructions and then the focus, mark 1 among the
                    // free marks.
                    board.StartDyingMessage(); DyingState(board, 2); game.Frames(2);
                    Assert.Equal("0\tSpell the message: place the marks as dots in braille cells. Move with Left arrow key, Right arrow key, "
                        + "Up arrow key and Down arrow key. Enter key picks up or places a mark. Mark 1 free.", Last(game));
                    // Down steps through the free marks. Return then picks up mark 2, and the
                    // focus moves to cell 1, dot 1.
                    BoardKey(game, util, KeyCode.DownArrow);
                    Assert.Equal("0\tMark 2 free.", Last(game));
                    BoardKey(game, util, KeyCode.Return);
                    Assert.Equal("0\tPicked up mark 2. Cell 1, dot 1 empty Holding mark 2.", Last(game));
                    // Left at cell 1, dot 1 is the edge, so "Edge" comes before the unchanged
                    // focus.
                    BoardKey(game, util, KeyCode.LeftArrow);
                    Assert.Equal("0\tEdge Cell 1, dot 1 empty Holding mark 2.", Last(game));
                    Assert.Equal(new[] { "oneshot:se42", "oneshot:se52", "oneshot:se53" }, StandInPlayer.Sounds);
                    // Escape while a mark is held puts it back; a second Escape has no placement
                    // to undo.
                    BoardKey(game, util, KeyCode.Escape);
                    Assert.Equal("0\tMark put back. Cell 1, dot 1 empty", Last(game));
                    BoardKey(game, util, KeyCode.Escape);
                    Assert.Equal("0\tNothing to undo. Cell 1, dot 1 empty", Last(game));
                    // Two Right presses from the cell lead back to the free marks, where mark 1 is
                    // next. Two Returns then pick it up and place it, and the test expects it at
                    // cell 1, dot 4.
                    BoardKey(game, util, KeyCode.RightArrow); BoardKey(game, util, KeyCode.RightArrow);
                    Assert.Equal("0\tMark 1 free.", Last(game));
                    BoardKey(game, util, KeyCode.Return); BoardKey(game, util, KeyCode.Return);
                    Assert.Equal("0\tMark placed. Cell 1, dot 4 filled", Last(game));
                    // F2 repeats the whole cell, "Cell 1: 4." listing its filled dots, then the
                    // focus.
                    game.Tap(KeyCode.F2); game.Frames(1);
                    Assert.Equal("0\tCell 1: 4. Cell 1, dot 4 filled", Last(game));
                    // With no mark held, Escape undoes the last placement and empties dot 4 again.
                    BoardKey(game, util, KeyCode.Escape);
                    Assert.Equal("0\tLast placement undone. Cell 1, dot 4 empty", Last(game));
                    BoardKey(game, util, KeyCode.RightArrow);
                    // After a pick and a place, a further Return on the dot just filled takes the
                    // mark off again, so cell 1 ends empty for the judging below.
                    BoardKey(game, util, KeyCode.Return); BoardKey(game, util, KeyCode.Return); BoardKey(game, util, KeyCode.Return);
                    Assert.Equal("0\tMark removed. Cell 1, dot 4 empty", Last(game));
                    // An empty cell spells nothing in UK braille: the plug-in judges the submission, not the game.
                    DyingState(board, 3);
                    Assert.False((bool)Game.Call(board, "_checkDieMessage", Language.UKBraille));
                    DyingState(board, 2);
                    // The rest of the answer goes straight into the private editor instead of
                    // through keys.
                    var editor = (DyingMessageState)Game.Get(UiRuntime.Current.DyingMessage, "_editor");
                    // Each move is {mark, cell, dot index}, and a cell is added when a move names
                    // the next cell, so mark 2 starts cell 1. Cell 0 gets dot indexes 0 and 2
                    // (mask 1|4, dots 1 and 3), and cell 1 gets 0, 3 and 5 (mask 1|8|32, dots 1, 4
                    // and 6). That is the "13", "146" answer the theory below also accepts.
                    foreach (int[] move in new[] { new[] { 0, 0, 0 }, new[] { 1, 0, 2 }, new[] { 2, 1, 0 }, new[] { 3, 1, 3 }, new[] { 4, 1, 5 } })
                    {
                        if (move[1] == editor.CellCount) editor.AddCell();
                        editor.Pick(move[0]); editor.Place(move[1], move[2]);
                    }
                    DyingState(board, 3);
                    Assert.True((bool)Game.Call(board, "_checkDieMessage", Language.UKBraille));
                }
            }
            finally { GSStatic.global_work_.language = saved; }
        }

        [Fact]
        public void DyingMessageOverlayHidesUnderTheOptionsAndComesBackWhenTheyClose()
        {
            using (var game = new Game())
            {
                var board = DyingScene(3, out var util);
                board.StartDyingMessage(); DyingState(board, 2); game.Frames(2);
                // _view is private, so it is read by reflection to check whether the overlay
                // shows.
                var view = (DyingMessageView)Game.Get(UiRuntime.Current.DyingMessage, "_view");
                Assert.True(view.Visible);
                var options = Game.Add<optionCtrl>();
                // Opening the options hides the overlay at once, with no frame run in between.
                options.Init(); options.is_open = true;
                Assert.False(view.Visible);
                // Lines spoken before this point are skipped, so only speech caused by the Down
                // press under the options is checked.
                int count = game.Spoken().Count;
                BoardKey(game, util, KeyCode.DownArrow);
                Assert.DoesNotContain(game.Spoken().Skip(count), l => l.Contains("Mark"));
                // Once the options close, the board comes back and reads its focus. "Mark 1 free."
                // shows that the Down press under the options did not move it.
                options.Close(); game.Frames(2);
                Assert.True(view.Visible);
                Assert.Equal("0\tMark 1 free.", Last(game));
            }
        }

        [Fact]
        public void DyingMessageNativeBoardReadsTheMarkTheLineStartTheLinesAndTheEdge()
        {
            // The preferences file is written before the Game is made. With puzzleAdaptation
            // false, the test expects the game's own join-the-marks board to be read out instead
            // of the braille board.
            Game.WritePluginFile("accessibility.xml", "<accessibilityPreferences guides=\"1\" interruptions=\"1\" puzzleAdaptation=\"false\"/>");
            using (var game = new Game())
            {
                var board = DyingScene(3, out var util);
                board.StartDyingMessage(); DyingState(board, 2); game.Frames(2);
                Assert.Equal("0\tJoin the marks on the board to spell the message. Move with Left arrow key, Right arrow key, Up arrow key "
                    + "and Down arrow key. Enter key picks up or places a mark. No mark.", Last(game));
                // The game's cursor starts left of the first mark (x 100 to 110) with the stick
                // pushed right. After two board steps the test expects it to be read as on mark 1.
                util.cursor.cursor_position = new Vector3(81, 105, 0);
                padCtrl.instance.axis_pos_L = new Vector2(1, 0);
                util.body_die_message(); game.Frames(2);
                util.body_die_message(); game.Frames(2);
                Assert.Equal("0\tMark 1 0 lines drawn.", Last(game));
                padCtrl.instance.axis_pos_L = Vector2.zero;
                // Return on mark 1 starts a line there, while the count of lines drawn is still 0.
                BoardKey(game, util, KeyCode.Return);
                Assert.Equal("0\tMark 1 Line starts at mark 1. 0 lines drawn.", Last(game));
                // Near the left edge, with the stick and the Left key both pointing left, the
                // cursor is on no mark and at the edge. se53 is the only sound, the same one the
                // braille board gave at its edge.
                util.cursor.cursor_position = new Vector3(4, 105, 0);
                padCtrl.instance.axis_pos_L = new Vector2(-1, 0);
                BoardKey(game, util, KeyCode.LeftArrow);
                Assert.Equal("0\tNo mark. Line starts at mark 1. 0 lines drawn. Edge", Last(game));
                Assert.Equal(new[] { "oneshot:se53" }, StandInPlayer.Sounds);
            }
        }

        // The video confrontation: the tape on screen, the finger with its touch area, four spots 200 units apart
        // (spot 2 hidden) and the pointing guide, in routine 29 step 1.
        private static ConfrontWithMovie VideoScene(out RectTransform[] spots)
        {
            var adv = Game.Add<advCtrl>(); adv.active = true;
            adv.sub_window_.routine_.r.no_0 = 29; adv.sub_window_.routine_.r.no_1 = 1;
            Game.Add<padCtrl>(); Game.Add<soundCtrl>(); Game.Add<fadeCtrl>(); Game.Add<GSMain>();
            // movie is the parent of every spot and of the finger, so their local positions share
            // one space.
            var screen = new GameObject("movie", typeof(RectTransform));
            var confront = Game.Add<ConfrontWithMovie>();
            confront.controller = screen.AddComponent<MovieController>();
            confront.controller.screen = new GameObject("screen", typeof(RectTransform)).AddComponent<RawImage>();
            confront.controller.screen.texture = new Texture2D(4, 4);
            confront.collision_player = screen.AddComponent<MovieCollisionPlayer>();
            spots = new RectTransform[4];
            for (int i = 0; i < 4; i++)
            {
                spots[i] = (RectTransform)new GameObject("spot" + i, typeof(RectTransform)).transform;
                spots[i].SetParent(screen.transform, false);
                // Spots sit at x -300, -100, 100 and 300, all at y 100 and 60 by 60. The finger
                // keeps local position zero, which lies between spots 1 and 2 and on neither.
                spots[i].localPosition = new Vector3(-300 + 200 * i, 100, 0);
                spots[i].sizeDelta = new Vector2(60, 60);
            }
            // Spot 2 starts hidden, so the first list of targets names only three spots.
            spots[2].gameObject.SetActive(false);
            confront.collision_player.Rects = spots;
            var finger = new GameObject("finger", typeof(RectTransform));
            finger.transform.SetParent(screen.transform, false);
            confront.cursor = finger.AddComponent<FingerCursor>();
            confront.cursor.touch_rect = (RectTransform)new GameObject("touch", typeof(RectTransform)).transform;
            confront.cursor.touch_rect.SetParent(finger.transform, false);
            confront.cursor.touch_rect.sizeDelta = new Vector2(20, 20);
            // These two icons give the "Point Enter key Zoom Space bar" ending of the first
            // announcement.
            confront.movie_guide = Game.Add<keyGuideBoard>();
            confront.movie_guide.AddGuideIcon(KeyType.Ok, "Point");
            confront.movie_guide.AddGuideIcon(KeyType.START, "Zoom");
            confront.movie_guide.open(keyGuideBase.Type.MAINSTORY);
            return confront;
        }

        // One frame of pointing: the game's step reads the keys pressed for it; then the frames that flush.
        private static void Point(Game game, ConfrontWithMovie confront, params KeyCode[] keys)
        {
            // Keys are held across only the one frame and the game's sw_movie_thrust_main step.
            // With no keys given, Point runs a plain step.
            foreach (KeyCode key in keys) StandInPlayer.Press(key);
            game.Frames(1);
            confront.sw_movie_thrust_main(advCtrl.instance.sub_window_);
            foreach (KeyCode key in keys) StandInPlayer.Release(key);
            game.Frames(2);
        }

        [Fact]
        public void VideoTapeReadsTheSceneTargetsModesAndMovesTheFingerWithBrackets()
        {
            using (var game = new Game())
            {
                var confront = VideoScene(out var spots);
                // Spot 3 moves far to the right, to x 1500, so the last bracket move below cannot
                // reach it.
                spots[3].localPosition = new Vector3(1500, 100, 0);
                // Play and the first step give the opening announcement: the tape state, the scene
                // with its clock time, the targets in spot order (0, 1 and 3, as spot 2 is hidden)
                // and then the guide.
                confront.controller.Play(null); game.Frames(2);
                Point(game, confront);
                Assert.Equal("0\t20:15:00: The security tape is playing. Playing. 20:15:00: The lobby is empty. "
                    + "20:15:00: You can point at: the front door; the front desk; the coat. Point Enter key Zoom Space bar", Last(game));
                Assert.Equal(new[] { "oneshot:se363" }, StandInPlayer.Sounds);
                // Frame 50 is past frame 41, so the clock reads 20:15:04 as VideoTapeClock gives
                // in the last test. Only the new scene line is spoken.
                confront.controller.Frame = 50; Point(game, confront);
                Assert.Equal("0\t20:15:04: A man walks in through the front door.", Last(game));
                // Showing spot 2 is announced as a new target, the clock.
                spots[2].gameObject.SetActive(true); confront.controller.Frame = 51; Point(game, confront);
                Assert.Equal("0\t20:15:04: You can point at: the clock.", Last(game));
                int count = game.Spoken().Count;
                // Hiding spot 0 is silent, so the count of spoken lines must not change.
                spots[0].gameObject.SetActive(false); confront.controller.Frame = 52; Point(game, confront);
                Assert.Equal(count, game.Spoken().Count);
                Assert.Equal(new[] { "oneshot:se363", "oneshot:se363", "oneshot:se51" }, StandInPlayer.Sounds);
                // Auto-play speed 2 is read as "Fast forward."
                confront.controller.SetAutoPlaySpeed(2); game.Frames(2);
                Assert.Equal("0\tFast forward.", Last(game));
                // With spot 0 hidden, ] steps through the visible spots in order: spot 1, then
                // spot 2, then spot 3, which the finger cannot reach at x 1500.
                game.Tap(KeyCode.RightBracket); game.Frames(1);
                Assert.Equal("0\tthe front desk", Last(game));
                game.Tap(KeyCode.RightBracket); game.Frames(1);
                Assert.Equal("0\tthe clock", Last(game));
                game.Tap(KeyCode.RightBracket); game.Frames(1);
                Assert.Equal("0\tThe finger cannot reach that spot.", Last(game));
                // F2 repeats the speed, the current scene and the finger's target. It still names
                // the clock, so the failed move left the finger there.
                game.Tap(KeyCode.F2); game.Frames(1);
                Assert.Equal("0\tFast forward. 20:15:04: A man walks in through the front door. the clock", Last(game));
            }
        }

        [Fact]
        public void VideoTapeSaysOutsideAndNoTargetsAndNamesEveryTargetAfterTheCloseUp()
        {
            using (var game = new Game())
            {
                var confront = VideoScene(out var spots);
                confront.controller.Play(null); game.Frames(2);
                // The finger rests at the origin, outside spot 1 (x -130 to -70) and spot 2
                // (hidden, x 70 to 130), so F2 ends on "Not on a marked spot."
                Point(game, confront);
                game.Tap(KeyCode.F2); game.Frames(1);
                Assert.EndsWith("Not on a marked spot.", Last(game));
                // Space opens the close-up. Escape then leaves it, and the whole state is read
                // again with every target named.
                Point(game, confront, KeyCode.Space);
                Assert.True(confront.IsDetailing);
                Point(game, confront, KeyCode.Escape);
                Assert.Equal("0\tPlaying. 20:15:00: The lobby is empty. 20:15:00: You can point at: the front door; the front desk; the coat. "
                    + "Not on a marked spot.", Last(game));
                // With every spot hidden, [ has nothing to move to.
                foreach (RectTransform spot in spots) spot.gameObject.SetActive(false);
                confront.controller.Frame = 2; Point(game, confront);
                game.Tap(KeyCode.LeftBracket); game.Frames(1);
                Assert.Equal("0\tNothing to point at.", Last(game));
            }
        }

        [Fact]
        public void VideoTapePausesUnderTheHelpPanelAndPlaysOnWhenItCloses()
        {
            using (var game = new Game())
            {
                var confront = VideoScene(out _);
                confront.controller.Play(null); game.Frames(2);
                Point(game, confront);
                // F1 opens the help panel and pauses the tape at once; Escape closes it and
                // playback goes on.
                game.Tap(KeyCode.F1);
                Assert.True(confront.controller.isPausing);
                Assert.Contains("Brackets move the finger between the marked spots", Last(game));
                game.Tap(KeyCode.Escape);
                Assert.False(confront.controller.isPausing);
            }
        }

        // The safe keypad over the story screen.
        private static KinkoMiniGame SafeScene()
        {
            var adv = Game.Add<advCtrl>();
            adv.body = new GameObject("body"); adv.active = true;
            Game.Add<padCtrl>(); Game.Add<fadeCtrl>();
            var safe = Game.Add<KinkoMiniGame>();
            safe.body_ = new GameObject("keypad").transform;
            return safe;
        }

        // One frame of the keypad with the keys pressed for it, then the frames that flush.
        private static void Keypad(Game game, KinkoMiniGame safe, params KeyCode[] keys)
        {
            foreach (KeyCode key in keys) StandInPlayer.Press(key);
            game.Frames(1);
            safe.Process();
            foreach (KeyCode key in keys) StandInPlayer.Release(key);
            game.Frames(2);
        }

        [Fact]
        public void SafePasswordReadsTheKeypadEachDigitAndDeleteAndHoldsItUnderTheHelpPanel()
        {
            using (var game = new Game())
            {
                // After Init, one keypad frame gives the opening line with the focus on key 1 and
                // nothing entered.
                var safe = SafeScene();
                safe.Init(); Keypad(game, safe);
                Assert.StartsWith("0\tSafe keypad. Key 1. Entered: nothing", Last(game));
                // The keys form rows of three, so Down from key 1 gives key 4 and Right from key 4
                // gives key 5.
                Keypad(game, safe, KeyCode.DownArrow);
                Assert.Equal("0\tKey 4.", Last(game));
                Keypad(game, safe, KeyCode.RightArrow);
                Assert.Equal("0\tKey 5.", Last(game));
                // Return enters the focused key as the next digit and Escape deletes the last one.
                // With no digits left, a second Escape says nothing.
                Keypad(game, safe, KeyCode.Return);
                Assert.Equal("0\tDigit 1: 5", Last(game));
                Keypad(game, safe, KeyCode.Escape);
                Assert.Equal("0\tDigit 1 deleted.", Last(game));
                int count = game.Spoken().Count;
                Keypad(game, safe, KeyCode.Escape);
                Assert.Equal(count, game.Spoken().Count);
                // Return enters 5 again because the cursor is still on key 5, and F2 then reads
                // the whole keypad line.
                Keypad(game, safe, KeyCode.Return);
                game.Tap(KeyCode.F2); game.Frames(1);
                Assert.Equal("0\tSafe keypad. Key 5. Entered: 5", Last(game));
                // While the help panel is open the keypad ignores Up, so cursor_y stays 1, the row
                // of key 5. After Escape closes the help, Up reaches key 2.
                game.Tap(KeyCode.F1);
                Keypad(game, safe, KeyCode.UpArrow);
                Assert.Equal(1, safe.cursor_y);
                game.Tap(KeyCode.Escape);
                Keypad(game, safe, KeyCode.UpArrow);
                Assert.Equal("0\tKey 2.", Last(game));
            }
        }

        [Fact]
        public void SafePasswordSpeaksTheSeventhDigitDuringTheCheckAndClosesWhenTheSafeOpens()
        {
            using (var game = new Game())
            {
                var safe = SafeScene();
                safe.Init(); Keypad(game, safe);
                // The cursor stays on key 1, so seven Returns enter seven 1s. The seventh digit
                // moves the safe to CheckAnim and is still spoken during the check.
                for (int i = 0; i < 7; i++) Keypad(game, safe, KeyCode.Return);
                Assert.Equal(KinkoMiniGame.State.CheckAnim, safe.state_);
                Assert.Equal("0\tDigit 7: 1", Last(game));
                // Two more keypad frames finish the check. is_end is set and the plug-in's _owner
                // goes back to null.
                Keypad(game, safe); Keypad(game, safe);
                Assert.True(safe.is_end);
                Assert.Null(Game.Get(UiRuntime.Current.SafePassword, "_owner"));
            }
        }

        [Fact]
        public void DyingMessageInStoryModeLeavesTheGamesOwnBoardToTheGame()
        {
            using (var game = new Game())
            {
                var board = DyingScene(3, out var util);
                // story_mode_ is set before the board starts, so the test expects no overlay and
                // no speech about marks.
                Game.Add<autoPlayCtrl>().story_mode_ = true;
                board.StartDyingMessage(); DyingState(board, 2); game.Frames(2);
                // The cursor at (105, 105) lies on the first mark, the square from 100 to 110, and
                // the game's own Return handling moves stete_ to 2.
                util.cursor.cursor_position = new Vector3(105, 105, 0);
                BoardKey(game, util, KeyCode.Return);
                Assert.Equal(2, util.stete_);
                Assert.False(((DyingMessageView)Game.Get(UiRuntime.Current.DyingMessage, "_view")).Visible);
                Assert.DoesNotContain(game.Spoken(), l => l.Contains("Mark"));
            }
        }

        /// <summary>
        /// The same cells can be judged differently per language: "15", "16", "3" fails in
        /// UKBraille but passes in UKBrailleEasyRead. An extra empty cell or one wrong dot after a
        /// USA answer fails it.
        /// </summary>
        [Theory]
        [InlineData(Language.UKBraille, true, "13", "146")]
        [InlineData(Language.UKBraille, true, "125", "24")]
        [InlineData(Language.UKBraille, false, "15", "16", "3")]
        [InlineData(Language.UKBrailleEasyRead, true, "15", "16", "3")]
        [InlineData(Language.UKBrailleEasyRead, true, "245", "2345", "5")]
        [InlineData(Language.IPABraille, true, "1", "16", "1234")]
        [InlineData(Language.ILBGilliesFrench, true, "126", "124", "14", "1345")]
        [InlineData(Language.ILBGilliesFrench, false, "15", "134", "1")]
        [InlineData(Language.USA, true, "15", "134", "1")]
        [InlineData(Language.USA, false, "15", "134", "1", "")]
        [InlineData(Language.USA, false, "15", "134", "2")]
        public void DyingMessageAnswersAreJudgedByTheLanguageAndTheExactCells(Language language, bool accepted, params string[] cells)
        {
            // Each string lists one cell's dots, and dot d sets bit d-1 (the shift binds before
            // |). So "146" gives 1 | 8 | 32 = 41, and an empty string gives 0.
            int[] masks = cells.Select(c => c.Aggregate(0, (m, d) => m | 1 << (d - '1'))).ToArray();
            Assert.Equal(accepted, DyingMessageAnswers.BaseAccept(language, masks));
            // A null list of cells is never accepted, whatever the language.
            Assert.False(DyingMessageAnswers.BaseAccept(language, null));
        }

        [Fact]
        public void DyingMessageEditorPlacesEachMarkOnceUndoesInOrderAndKeepsOneToEightCells()
        {
            // Three marks, indexes 0 to 2, and one empty cell to start.
            var state = new DyingMessageState(3);
            // Only one mark can be held at a time, and neither a placed mark nor an index past the
            // last mark can be picked.
            Assert.True(state.Pick(0));
            Assert.False(state.Pick(1));
            Assert.True(state.Place(0, 2));
            Assert.False(state.Pick(0));
            Assert.False(state.Pick(3));
            // Placing on a filled dot fails, and nothing can be removed while a mark is held. Back
            // then drops the held mark, leaving Held at -1.
            Assert.True(state.Pick(1));
            Assert.False(state.Place(0, 2));
            Assert.False(state.Remove(0, 2));
            Assert.True(state.Back());
            Assert.Equal(-1, state.Held);
            // Dot index 5 joins index 2 in cell 0, so the mask is 4 | 32 = 36.
            Assert.True(state.Pick(1)); Assert.True(state.Place(0, 5));
            Assert.Equal(new[] { 4 | 32 }, state.Masks());
            // Remove takes mark 0's placement out of the history. One Back then undoes mark 1's
            // placement, and a second Back finds nothing, leaving mask 0.
            Assert.True(state.Remove(0, 2));
            Assert.True(state.Back());
            Assert.False(state.Back());
            Assert.Equal(new[] { 0 }, state.Masks());
            // The only cell cannot be removed. Removing cell 1 also frees its mark and that mark's
            // undo step, so Back fails and mark 2 is unused.
            Assert.False(state.RemoveLastCell());
            Assert.True(state.AddCell());
            Assert.True(state.Pick(2)); Assert.True(state.Place(1, 0));
            Assert.True(state.RemoveLastCell());
            Assert.False(state.Back());
            Assert.False(state.Used(2));
            // Cells grow from one up to MaximumCells and no further, and a board with no marks is
            // refused.
            for (int i = 1; i < DyingMessageState.MaximumCells; i++) Assert.True(state.AddCell());
            Assert.False(state.AddCell());
            Assert.Throws<ArgumentOutOfRangeException>(() => new DyingMessageState(0));
        }

        [Fact]
        public void VideoClockAndScenesFollowTheFrameRanges()
        {
            // Frames 1 to 40 share one clock time, and frame 41 is four seconds later. Frame 1420
            // is the last frame with a time.
            Assert.Equal("20:15:00", VideoTapeClock.At(1));
            Assert.Equal("20:15:00", VideoTapeClock.At(40));
            Assert.Equal("20:15:04", VideoTapeClock.At(41));
            Assert.Equal("20:17:16", VideoTapeClock.At(1420));
            Assert.Throws<ArgumentOutOfRangeException>(() => VideoTapeClock.At(1421));
            // SceneAt gives -1 outside frames 1 to 1420. Frame 115 is already in scene 1, 116
            // starts scene 2, and the last frame is in scene 23.
            Assert.Equal(-1, VideoTapeHandler.SceneAt(0));
            Assert.Equal(0, VideoTapeHandler.SceneAt(1));
            Assert.Equal(1, VideoTapeHandler.SceneAt(115));
            Assert.Equal(2, VideoTapeHandler.SceneAt(116));
            Assert.Equal(23, VideoTapeHandler.SceneAt(1420));
            Assert.Equal(-1, VideoTapeHandler.SceneAt(1421));
        }
    }
}
