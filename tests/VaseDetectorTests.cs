/*
 * Checks the spoken lines and the sound cues recorded by StandInPlayer for three mini games: the
 * vase puzzle, the vase show and the detector. Helper methods build each scene on a shared base of
 * sound, fade, pad, key guide and story controllers, then set the fields the game itself would
 * set. Tests drive play by calling game methods, moving the pad axis or tapping keys, and step
 * frames so deferred reads and cues land before asserting. Some tests change game statics, such as
 * the current title, the detector targets and the first sound record, and restore them in finally
 * blocks so later tests start unchanged.
 */
using System;
using System.Linq;
using Soltaza.Accessibility.Ui;
using UnityEngine;
using Xunit;

namespace Soltaza.Accessibility.Tests
{
    /// <summary>
    /// Sounds are matched as recorded strings such as oneshot:, play:…+loop and stop:, in the order
    /// they were issued.
    /// </summary>
    public class VaseDetectorTests
    {
        // ---- vase puzzle ----

        [Fact]
        public void VasePuzzleReadsPiecesTurnsCuesAndResults()
        {
            using (var game = new Game())
            {
                // Each angle_id step is 90 degrees, as the spoken lines show: 0 reads 0 degrees, 1
                // reads 90, 2 reads 180 and 3 reads 270.
                PiecesStatus[] pieces = { new PiecesStatus(), new PiecesStatus { angle_id = 1 } };
                // Each answer row names a piece index and its angle_id: the first fit wants piece
                // 2 at 180 degrees, the second wants piece 1 at 0 degrees.
                var vase = PuzzleScene(pieces, new VasePuzzleUtil.CorrectData(1, 2), new VasePuzzleUtil.CorrectData(0, 0));
                var model = Game.Add<VasePuzzleModelCtrl>();
                keyGuideCtrl.instance.open(keyGuideBase.Type.TN_PIESE);
                vase.startVasePuzzle(false);
                model.setPiecesStatus(pieces, 0);
                model.setFlashing(true);
                // The opening line joins the instructions with the focused piece; piece 1 is not
                // the expected one, so no cue sounds.
                game.Frames(3);
                Assert.Equal(new[] { "0\tRebuild the vase: choose a piece, turn it, then fit it. Piece 1: 0 degrees." }, game.Spoken());
                Assert.Empty(StandInPlayer.Sounds);

                vase.icon_cursor_ = 1; model.setPiecesStatus(pieces, 1); game.Frames(2);   // the expected piece
                pieces[1].angle_id = 2; model.setPiecesStatus(pieces, 1); game.Frames(2);  // its expected turn
                // A turn alone reads only the new angle, while F2 repeats the full piece line.
                game.Tap(KeyCode.F2); game.Frames(2);
                Assert.Equal(new[] { "0\tPiece 2: 90 degrees.", "0\t180 degrees.", "0\tPiece 2: 180 degrees." }, game.Spoken().Skip(1));
                // se365 sounded when the cursor reached the expected piece, and se419 when that
                // piece reached its expected turn.
                Assert.Equal(new[] { "oneshot:se365", "oneshot:se419" }, StandInPlayer.Sounds);

                vase._assemble_vase(); game.Frames(2);
                Assert.Equal("0\tThe piece fits.", game.Spoken().Last());
                Select(vase);
                // Piece 2 is already fitted, so focusing it again is refused without speech; the
                // count stays at five.
                model.setPiecesStatus(pieces, 1); game.Frames(2);                          // a fitted piece is refused
                Assert.Equal(5, game.Spoken().Count);
                vase.icon_cursor_ = 0; pieces[0].angle_id = 3;
                model.setPiecesStatus(pieces, 0); game.Frames(2);
                vase._assemble_vase(); game.Frames(2);
                // The cue pair for the second row plays here on piece 1; at 270 degrees it is read
                // as not fitting.
                Assert.Equal(new[] { "0\tPiece 1: 270 degrees.", "0\tThe piece does not fit." }, game.Spoken().Skip(5));
                Select(vase);
                pieces[0].angle_id = 0;
                model.setPiecesStatus(pieces, 0); game.Frames(2);
                vase._assemble_vase(); game.Frames(2);
                // Turning back on the same piece reads only the angle, and the final correct fit
                // reads the completion line.
                Assert.Equal(new[] { "0\t0 degrees.", "0\tThe vase is whole again." }, game.Spoken().Skip(7));
                Assert.Equal(new[] { "oneshot:se365", "oneshot:se419", "oneshot:se365", "oneshot:se419" }, StandInPlayer.Sounds);
                // The log must show no native-side error during the whole run.
                Assert.DoesNotContain("Native", game.Log());
            }
        }

        [Fact]
        public void VasePuzzleCuesFollowTheRestartRowAndABadTurnFailsTheRead()
        {
            using (var game = new Game())
            {
                PiecesStatus[] pieces = { new PiecesStatus(), new PiecesStatus(), new PiecesStatus() };
                // Row 0 wants piece 1 and row 1 wants piece 3; restert_step_ = 1 with a restart
                // makes row 1 the one whose cues apply.
                var vase = PuzzleScene(pieces, new VasePuzzleUtil.CorrectData(0, 0), new VasePuzzleUtil.CorrectData(2, 0));
                var model = Game.Add<VasePuzzleModelCtrl>();
                keyGuideCtrl.instance.open(keyGuideBase.Type.TN_PIESE);
                vase.restert_step_ = 1;
                vase.startVasePuzzle(true);
                game.Frames(3);
                model.setPiecesStatus(pieces, 0); game.Frames(2);   // row 0 would want piece 1: restart 1 wants piece 3
                Assert.Empty(StandInPlayer.Sounds);
                // Only the piece cue plays: piece 3 already sits at its answer angle, and the turn
                // cue is not given without a turn.
                vase.icon_cursor_ = 2; model.setPiecesStatus(pieces, 2); game.Frames(2);
                Assert.Equal(new[] { "oneshot:se365" }, StandInPlayer.Sounds);
                Assert.Equal("0\tPiece 3: 0 degrees.", game.Spoken().Last());

                // angle_id 4 has no orientation, so the read fails with a generic line and a log
                // entry instead of a wrong angle.
                pieces[2].angle_id = 4; model.setPiecesStatus(pieces, 2); game.Frames(2);
                Assert.Equal("0\tThis item could not be read.", game.Spoken().Last());
                Assert.Contains("Invalid native vase orientation", game.Log());
            }
        }

        // ---- vase show ----

        [Fact]
        public void VaseShowReadsTheTurnAxesLoopAndKeys()
        {
            using (var game = new Game())
            {
                // Answers at turn 90 and 270 degrees with a 5-degree tolerance; Init speaks the
                // prompt with se363.
                var show = ShowScene(new Vector3(0, 90, 0), new Vector3(0, 270, 0), 5);
                var pad = padCtrl.instance;
                show.Init();
                game.Frames(3);
                Assert.Equal(new[] { "0\tTurn the vase until it looks right." }, game.Spoken());
                Assert.Equal(new[] { "oneshot:se363" }, StandInPlayer.Sounds);

                pad.axis_pos_L = new Vector2(-1, 0);                 // 2 degrees of turn a frame
                // 46 frames at 2 degrees each take the turn from 0 to 92: it is read as nearly
                // once within ten degrees of 90, then as lined up within five.
                game.Frames(46);
                pad.axis_pos_L = Vector2.zero;
                game.Frames(3);
                Assert.Equal(new[] { "0\tTurn nearly lined up.", "0\tTurn lined up. The vase matches; confirm to present it." }, game.Spoken().Skip(1));
                // The se132 loop runs only while the stick moves; se116 marks the turn lining up,
                // se64 the full match, and the loop stops when the stick rests.
                Assert.Equal(new[] { "oneshot:se363", "play:se132+loop", "oneshot:se116", "oneshot:se64", "stop:se132" }, StandInPlayer.Sounds);

                // F3 reads the angles with each axis state; F2 reads the prompt with the same
                // states.
                game.Tap(KeyCode.F3); game.Frames(2);
                game.Tap(KeyCode.F2); game.Frames(2);
                Assert.Equal(new[] {
                    "0\tTilt 0, turn 92, roll 0 degrees. Tilt lined up. Turn lined up. Roll lined up. The vase matches; confirm to present it.",
                    "0\tTurn the vase until it looks right. Tilt lined up. Turn lined up. Roll lined up. The vase matches; confirm to present it." }, game.Spoken().Skip(3));

                StandInPlayer.Sounds.Clear();
                pad.axis_pos_L = new Vector2(-1, 0);
                // Each drop in level is spoken as Turn off. with se51: 96 leaves lined up for
                // nearly, and 100 is ten degrees off, which counts as off.
                game.Frames(6);                                        // 92 -> 104: nearly, then off the answer
                Assert.Equal(new[] { "0\tTurn off.", "0\tTurn off." }, game.Spoken().Skip(5));
                Assert.Equal(new[] { "play:se132+loop", "oneshot:se51", "oneshot:se51" }, StandInPlayer.Sounds);
                // Losing window focus stops the loop while the stick is held, and regaining focus
                // restarts it.
                StandInPlayer.Focus(false); game.Frames(1);
                Assert.Equal("stop:se132", StandInPlayer.Sounds.Last());
                StandInPlayer.Focus(true); game.Frames(1);
                Assert.Equal("play:se132+loop", StandInPlayer.Sounds.Last());
                // Opening help with F1 also stops the loop, giving the second stop in this run.
                game.Tap(KeyCode.F1);
                Assert.Equal("stop:se132", StandInPlayer.Sounds.Last());
                Assert.Equal(2, StandInPlayer.Sounds.Count(s => s == "stop:se132"));

                pad.axis_pos_L = Vector2.zero;
                game.Tap(KeyCode.F1);                                  // the help panel closes
                game.Tap(KeyCode.Return); game.Frames(2);              // the game closes the camera
                // After help closes and Return is pressed, the last cue is se51.
                Assert.Equal("oneshot:se51", StandInPlayer.Sounds.Last());
            }
        }

        [Fact]
        public void VaseShowGivesEachAxisItsOwnSoundAndIsSilentUnderAFade()
        {
            using (var game = new Game())
            {
                // Answers at (3,6,9) and a far second answer, with a 1-degree tolerance, so only
                // the first answer can line up.
                var show = ShowScene(new Vector3(3, 6, 9), new Vector3(100, 100, 100), 1);
                show.Init();
                game.Frames(3);
                var manager = show.evidence_manager_;
                // Under FADE_IN a rotation neither speaks nor sounds, but the tilt it lined up is
                // announced with the next change.
                fadeCtrl.instance.status = fadeCtrl.Status.FADE_IN;
                manager.AddRotate(3, 0, 0); game.Frames(2);
                Assert.Equal(new[] { "oneshot:se363" }, StandInPlayer.Sounds);
                fadeCtrl.instance.status = fadeCtrl.Status.NONE;
                manager.AddRotate(0, 6, 0); game.Frames(2);
                manager.AddRotate(0, 0, 9); game.Frames(2);
                manager.AddRotate(0, -6, 0); game.Frames(2);
                // Each axis has its own cue when it lines up: se428 for tilt, se116 for turn,
                // se362 for roll; se64 follows the full match and se51 the turn going off.
                Assert.Equal(new[] { "oneshot:se363", "oneshot:se428", "oneshot:se116", "oneshot:se362", "oneshot:se64", "oneshot:se51" },
                    StandInPlayer.Sounds.Where(s => s.StartsWith("oneshot:")));
                Assert.Equal(new[] { "0\tTilt lined up. Turn lined up.", "0\tRoll lined up. The vase matches; confirm to present it.", "0\tTurn off." },
                    game.Spoken().Skip(1));
            }
        }

        [Theory]
        // rotation, first answer, second answer, tolerance -> axes (2 aligned, 1 under ten degrees, 0 off)
        [InlineData(0f, 90f, 0f, 0f, 90f, 0f, 0f, 270f, 0f, 5f, "2,2,2")]
        [InlineData(5f, 85f, -5f, 0f, 90f, 0f, 0f, 270f, 0f, 5f, "2,2,2")]        // at the tolerance
        [InlineData(0f, 260.5f, 359f, 0f, 90f, 0f, 0f, 270f, 0f, 5f, "2,1,2")]    // the nearer answer; 359 is -1
        [InlineData(728f, -188f, 10f, 0f, 180f, 0f, 0f, 0f, 0f, 5f, "1,1,0")]     // 728 is 8, -188 is 172; ten is off
        [InlineData(0f, 0f, 0f, 0f, 6f, 0f, 0f, -6f, 0f, 5f, "2,1,2")]            // a tie takes the first
        public void VaseShowStateMeasuresAgainstTheNearerAnswer(float rx, float ry, float rz, float ax, float ay, float az, float bx, float by, float bz, float tolerance, string axes)
        {
            // Third row traced: 260.5 is 9.5 from 270 and 170.5 from 90, so 270 is the nearer
            // answer; 9.5 is under ten but over five, giving level 1. 359 wraps to -1, within five
            // of 0, giving level 2.
            var state = new VaseShowState(new Vector3(rx, ry, rz), new Vector3(ax, ay, az), new Vector3(bx, by, bz), new Vector3(tolerance, tolerance, tolerance));
            Assert.Equal(axes, string.Join(",", state.Axes));
            Assert.Equal(axes == "2,2,2", state.AllAligned);
            // Rotation is reported wrapped into -180 to 180 whatever the input, as 728 and -188
            // show.
            Assert.InRange(state.Rotation.x, -180f, 180f);
            Assert.InRange(state.Rotation.y, -180f, 180f);
        }

        // ---- detector ----

        [Fact]
        public void DetectorPlaysMovementTargetAndEdgeSoundsAndNamesTheScreenSide()
        {
            // The current title is saved and replaced, then restored in finally, because it is
            // process-wide state shared with other tests.
            TitleId title = GSStatic.global_work_.title;
            GSStatic.global_work_.title = TitleId.TITLE_GS2;   // a title whose own record 451 names another file
            try
            {
                using (var game = new Game())
                {
                    var sw = DetectorScene();
                    var detector = TanchikiMiniGame.instance;
                    detector.cursor_.cursor_position = new Vector3(270, 250, 0);
                    padCtrl.instance.axis_pos_L = new Vector2(1, 0);
                    // From x 270, 22 frames at 8 units a frame reach 446. Every frame plays se0e3;
                    // crossing target 1 adds se363 then se51, and the left-screen line is spoken
                    // once.
                    Run(game, sw, 22);                                   // across target 1, 8 units a frame
                    Assert.Equal(new[] { "oneshot:se363", "oneshot:se51" }, StandInPlayer.Sounds.Where(s => s != "oneshot:se0e3"));
                    Assert.Equal(22, StandInPlayer.Sounds.Count(s => s == "oneshot:se0e3"));
                    Assert.Single(game.Spoken(), l => l.StartsWith("0\tLeft screen."));

                    // With the background scrolled to 1920, Scroll reports the right screen.
                    bgCtrl.instance.bg_pos_x = 1920;
                    SubWindow_Tanchiki.Scroll(sw); game.Frames(2);
                    Assert.Equal("0\tRight screen.", game.Spoken().Last());

                    StandInPlayer.Sounds.Clear();
                    detector.cursor_.cursor_position = new Vector3(8, 0, 0);
                    padCtrl.instance.axis_pos_L = new Vector2(-1, 0);
                    // From x 8 the first step reaches 0 with a move cue; pushing against the edge
                    // gives se53 and the Edge line only once, not on each held frame.
                    Run(game, sw, 3);                                    // onto the closing row at the origin, then against the edge
                    Assert.Equal(new[] { "oneshot:se0e3", "oneshot:se53" }, StandInPlayer.Sounds);
                    Assert.Equal("0\tEdge", game.Spoken().Last());

                    sw.routine_.r.no_1 = 3;                              // another step of the sub window
                    padCtrl.instance.axis_pos_L = new Vector2(1, 0);
                    Run(game, sw, 2);
                    // In another routine step the detector adds no sounds, so the count stays at
                    // two.
                    Assert.Equal(2, StandInPlayer.Sounds.Count);
                }
            }
            finally { GSStatic.global_work_.title = title; }
        }

        [Fact]
        public void DetectorRefusesMissingTargetsOrAChangedMovementRecord()
        {
            // The original targets and first sound record are kept so finally can put them back
            // after each case.
            GSPoint4[] targets = TanchikiMiniGame.find_target;
            soundData record = soundDataCtrl.sound_data_se_gs1[0];
            var cases = new Action[] {
                () => TanchikiMiniGame.find_target = new[] { targets[0] },
                () => soundDataCtrl.sound_data_se_gs1[0] = new soundData(451, "se0e4", "/Sound/se/wsd/"),
            };
            foreach (Action change in cases)
            {
                try
                {
                    change();
                    using (var game = new Game())
                    {
                        var sw = DetectorScene();
                        TanchikiMiniGame.instance.cursor_.cursor_position = new Vector3(290, 250, 0);
                        padCtrl.instance.axis_pos_L = new Vector2(1, 0);
                        Run(game, sw, 3);
                        Assert.Empty(StandInPlayer.Sounds);
                        // Either change makes the detector silent apart from the generic
                        // read-failure line, instead of playing wrong cues.
                        Assert.Equal("0\tThis item could not be read.", game.Spoken().Last());
                    }
                }
                finally { TanchikiMiniGame.find_target = targets; soundDataCtrl.sound_data_se_gs1[0] = record; }
            }
        }

        // ---- scenes ----

        /// <summary>The shared scene; the detector also needs the story body shown (its sounds follow the story's foreground).</summary>
        private static void Common(bool storyBody = false)
        {
            Game.Add<soundCtrl>();
            Game.Add<fadeCtrl>();
            Game.Add<padCtrl>();
            Game.Add<keyGuideCtrl>();
            var adv = Game.Add<advCtrl>();
            // Only the detector passes storyBody; its sounds depend on the story's foreground.
            if (storyBody) adv.body = new GameObject("adv body");
            adv.active = true;
        }

        private static VasePuzzleMiniGame PuzzleScene(PiecesStatus[] pieces, params VasePuzzleUtil.CorrectData[] answers)
        {
            Common();
            // Answers are installed before the puzzle is added, so the puzzle sees them when it
            // starts.
            Game.Add<VasePuzzleUtil>().puzzle_correct_data = answers;
            var vase = Game.Add<VasePuzzleMiniGame>();
            vase.pieces_status_ = pieces;
            return vase;
        }

        /// <summary>The game's way back to choosing after a try: the selection phase, waiting for input.</summary>
        private static void Select(VasePuzzleMiniGame vase)
        {
            // Proc is a private nested enum, so its value 3 is built by reflection and passed to
            // the private _chengeStaete; local_proc_step_ = 1 then leaves it waiting for input.
            Type proc = typeof(VasePuzzleMiniGame).GetNestedType("Proc", System.Reflection.BindingFlags.NonPublic);
            Game.Call(vase, "_chengeStaete", Enum.ToObject(proc, 3));
            vase.local_proc_step_ = 1;
        }

        private static VaseShowMiniGame ShowScene(Vector3 first, Vector3 second, float tolerance)
        {
            Common();
            keyGuideCtrl.instance.open(keyGuideBase.Type.VASE_SHOW);
            var show = Game.Add<VaseShowMiniGame>();
            // The body and camera start hidden, as the game leaves them before Init.
            show.body_ = new GameObject("vase body"); show.body_.SetActive(false);
            show.vase_camera_ = new GameObject("vase camera"); show.vase_camera_.SetActive(false);
            show.vase_ = new GameObject("vase");
            show.evidence_manager_ = Game.Add<evidenceObjectManager>();
            // The rotation that is measured and read is the vase_ transform, reached through the
            // manager's get_operate_trans.
            show.evidence_manager_.get_operate_trans = show.vase_.transform;
            show.answer_rotate_1_ = first;
            show.answer_rotate_2_ = second;
            show.safe_range_ = new Vector3(tolerance, tolerance, tolerance);
            return show;
        }

        private static SubWindow DetectorScene()
        {
            Common(true);
            SubWindow sw = advCtrl.instance.sub_window_;
            // These routine numbers select the sub window step in which the detector speaks; the
            // first detector test changes no_1 to 3 to show that other steps stay silent.
            sw.routine_.r.no_0 = 22; sw.routine_.r.no_1 = 2;
            Game.Add<bgCtrl>().bg_no = GSMain_TanteiPart.slide_bg_list[0];
            var detector = Game.Add<TanchikiMiniGame>();
            detector.cursor_ = Game.Add<MiniGameCursor>();
            // init runs after the cursor is assigned.
            detector.init();
            return sw;
        }

        /// <summary>Frames of the detector sub window: its Main routine, then the frame.</summary>
        private static void Run(Game game, SubWindow sw, int frames)
        {
            // Main is called before each frame, as the sub window would be, and one extra frame
            // lets the last deferred read or cue land.
            for (int i = 0; i < frames; i++) { SubWindow_Tanchiki.Main(sw); game.Frames(1); }
            game.Frames(1);
        }
    }
}
