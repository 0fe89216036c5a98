/*
 * Drives the accessibility plug-in through the fingerprint and luminol mini games and checks what
 * it says. Each scene helper first creates the game's controller objects with Game.Add, then fills
 * the mini game's fields directly. The test then calls Init, runs frames and taps keys. It
 * compares the lines that reached the speech output file, fetched with Said and a shared seen
 * counter, and the sound requests recorded in StandInPlayer.Sounds. Every game scenario runs
 * inside a using Game block, so the plug-in starts fresh and its written files and the engine
 * state are cleared afterwards; one test checks Ui.FingerprintCoverage on its own, without a
 * running game.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Ui = Soltaza.Accessibility.Ui;

namespace Soltaza.Accessibility.Tests
{
    public class FingerprintLuminolTests
    {
        // ---- fingerprint ----

        private const int TargetWidth = 320, TargetHeight = 240;

        /// <summary>
        /// The story screen with the fingerprint mini game of sheet 0 ready to start: a 320x240 dusting target whose
        /// mask asks for full powder on the ten by ten pixels at cursor (100..109, 100..109) (the mask's rows count from
        /// the bottom, like the target's), a 20x20 powder brush and two info texts for the comparison.
        /// </summary>
        private static FingerMiniGame FingerScene(float x, float y)
        {
            // The controllers come first because Add runs Awake at once, and the mini game and the
            // plug-in look these objects up through their instance fields.
            Game.Add<padCtrl>(); Game.Add<soundCtrl>(); Game.Add<fadeCtrl>(); Game.Add<keyGuideCtrl>(); Game.Add<bgCtrl>();
            Game.Add<systemCtrl>();
            var adv = Game.Add<advCtrl>();
            adv.body = new GameObject("body");
            adv.active = true;
            // The cursor starts at (300, 200), outside the masked square, so the first finger key
            // lands on a finger from outside.
            Game.Add<MiniGameCursor>().cursor_position = new Vector3(x, y, 0);
            var finger = Game.Add<FingerMiniGame>();
            finger.main_root_ = new GameObject("main root");
            finger.main_root_.SetActive(false);
            finger.comp_main_root_ = new GameObject("compare root");
            finger.comp_main_root_.SetActive(false);
            finger.mask_width_ = TargetWidth;
            finger.mask_height_ = TargetHeight;
            finger.mask_data_ = new byte[TargetWidth * TargetHeight];
            // The mask rows count from the bottom, so cursor row 100 is mask row 239 - 100 = 139,
            // and pixel (100, 100) is index 139 * 320 + 100 = 44580.
            for (int row = 100; row < 110; row++)
                for (int column = 100; column < 110; column++) finger.mask_data_[(TargetHeight - 1 - row) * TargetWidth + column] = 255;
            // The 20 by 20 powder brush is centred and uses one pixel per unit, so its size in
            // cursor pixels is its rect size.
            Sprite brush = Sprite.Create(null, new Rect(0, 0, 20, 20), new Vector2(0.5f, 0.5f), 1f);
            finger.powder_sprites_ = new[] { brush };
            // The two info texts hold the comparison candidates that the plug-in reads out after
            // the print is revealed.
            finger.info_texts_ = new[] { new GameObject("info 1").AddComponent<Text>(), new GameObject("info 2").AddComponent<Text>() };
            return finger;
        }

        [Fact]
        public void FingerprintReadsTheSheetDustingAndComparison()
        {
            using (var game = new Game())
            {
                FingerMiniGame finger = FingerScene(300, 200);
                finger.Init(0);
                game.Frames(5);
                int seen = 0;
                // Each spoken line is the interrupt flag, a tab, then the text; Said returns only
                // the lines after seen and moves seen to the end, so each assertion sees only new
                // speech.
                Assert.Equal(new[] { "0\tA sheet of lifted prints from the desk drawer. No finger. Press F1 for accessibility help, F2 to repeat the text, F4 to hear your health." }, game.Said(ref seen));
                game.Tap(KeyCode.RightBracket);                          // from outside: the first finger
                // The second finger is skipped because its scenario flag is 0 here; the next test
                // sets the flag.
                game.Tap(KeyCode.RightBracket);                          // the middle finger waits for a scenario flag: the third
                game.Frames(1);
                Assert.Equal(new[] { "0\tFinger 1.", "0\tFinger 3." }, game.Said(ref seen));
                // Holding the stick up for 55 frames moves the cursor off finger 3 and then
                // against the top edge, which gives both lines and both sounds checked below.
                padCtrl.instance.axis_pos_L = new Vector2(0, 1);         // up, off the third finger, then against the top edge
                game.Frames(55);
                padCtrl.instance.axis_pos_L = Vector2.zero;
                game.Frames(2);
                Assert.Equal(new[] { "0\tNo finger.", "0\tEdge" }, game.Said(ref seen));
                Assert.Contains("oneshot:se51", StandInPlayer.Sounds);
                Assert.Contains("oneshot:se53", StandInPlayer.Sounds);

                // Going backward from outside lands on finger 3, the last finger that counts while
                // the flag is unset.
                game.Tap(KeyCode.LeftBracket);                           // from outside, backward: the last finger that counts
                game.Tap(KeyCode.Return);                                // choose it: dusting
                game.Frames(4);
                Assert.Equal(new[] { "0\tFinger 3.", "0\tDusting for prints." }, game.Said(ref seen));
                // Press and Release are used instead of Tap so the key stays held for exactly one
                // frame before the release frame.
                StandInPlayer.Press(KeyCode.RightBracket);               // held: the cursor goes to powder still needed
                game.Frames(1);
                StandInPlayer.Release(KeyCode.RightBracket);
                game.Frames(1);
                // The square spans 100..109, and its corner (109, 109) is the bare pixel nearest
                // the cursor.
                Assert.Equal(new Vector3(109, 109, 0), MiniGameCursor.instance.cursor_position);   // the nearest pixel still bare
                game.Tap(KeyCode.Return);
                Assert.Contains("play:se420", StandInPlayer.Sounds);
                game.Tap(KeyCode.RightBracket);
                game.Frames(1);
                // One stamp of the 20 by 20 brush was enough to cover the 10 by 10 square, and
                // this line confirms it.
                Assert.Equal(new[] { "0\tThe print is fully dusted." }, game.Said(ref seen));
                game.Tap(KeyCode.Escape);                                // blow: 1 stamp of the 30 the finger needs
                game.Frames(2);
                // One stamp of 30 is 100 / 30 = 3.33, spoken as 3 percent.
                Assert.Equal(new[] { "0\tPrint 3 percent revealed." }, game.Said(ref seen));
                // The score is set to 29 through reflection, so the next blow reaches 30 of 30
                // without 29 more rounds.
                Game.Set(finger, "score_", 29);
                game.Tap(KeyCode.Return);
                game.Tap(KeyCode.Escape);
                game.Frames(3);
                Assert.Contains("oneshot:se139", StandInPlayer.Sounds);
                Assert.Equal(new[] { "0\tThe fingerprint is revealed.", "0\tAnn Reed The neighbour" }, game.Said(ref seen));   // then the comparison

                game.Tap(KeyCode.Return);                                // the wrong person
                game.Frames(4);
                // The first candidate is the wrong person, so only the start of the mismatch
                // message is checked.
                Assert.StartsWith("0\tThe prints do not match.", game.Said(ref seen).Single());
                game.Tap(KeyCode.Return);                                // the message closes
                game.Tap(KeyCode.RightArrow);
                game.Frames(1);
                Assert.Equal(new[] { "0\tBo Hart The shop owner" }, game.Said(ref seen));
                // F2 repeats the candidate that was spoken last.
                game.Tap(KeyCode.F2);
                game.Frames(1);
                Assert.Equal(new[] { "0\tBo Hart The shop owner" }, game.Said(ref seen));
                game.Tap(KeyCode.Return);                                // the right person
                game.Frames(4);
                Assert.StartsWith("0\tThe prints match.", game.Said(ref seen).Single());
                game.Tap(KeyCode.Return);                                // the message closes and the game ends
                game.Frames(2);
                // After the match message closes, the mini game is no longer running.
                Assert.False(finger.is_running);
                game.Tap(KeyCode.F2);                                    // F2 belongs to the story again
                game.Frames(2);
                // Once the game ends, F2 must not repeat the candidate.
                Assert.DoesNotContain(game.Said(ref seen), line => line.Contains("Bo Hart"));
                // The log must not contain this message, which the plug-in writes to
                // LogOutput.log.
                Assert.DoesNotContain("UI feature isolated", game.Log());
            }
        }

        [Fact]
        public void FingerprintMiddleFingerCountsOnceTheScenarioFlagIsSet()
        {
            // GSFlag state is static and outlives the Game, so the finally block restores it and
            // later tests still see finger 2 skipped.
            GSFlag.Set(0, scenario.SCE4_FLAG_ST_G_FINGER_MES2, 1);
            try
            {
                using (var game = new Game())
                {
                    FingerScene(300, 200).Init(0);
                    game.Frames(5);
                    int seen = 0;
                    game.Said(ref seen);
                    game.Tap(KeyCode.RightBracket);                      // only the middle finger counts now
                    game.Tap(KeyCode.RightBracket);                      // and the lap comes back to it
                    game.Frames(1);
                    // With only finger 2 counting, the second tap laps back to the same finger,
                    // which is spoken again.
                    Assert.Equal(new[] { "0\tFinger 2.", "0\tFinger 2." }, game.Said(ref seen));
                    // After the story reset, neither the finger keys nor F2 may speak any finger
                    // line; "inger" matches "Finger" and "finger".
                    MessageSystem.Reset(false);                          // a story reset ends the session
                    game.Tap(KeyCode.LeftBracket);
                    game.Tap(KeyCode.F2);
                    Assert.DoesNotContain(game.Said(ref seen), line => line.Contains("inger"));
                }
            }
            finally { GSFlag.Set(0, scenario.SCE4_FLAG_ST_G_FINGER_MES2, 0); }
        }

        [Fact]
        public void FingerprintCoverageCountsOnlyNeededPowderMirrorsFlippedAxesAndCapsProgress()
        {
            var mask = new byte[10 * 6];
            // The mask is 10 wide, so raw (2, 1) and (3, 1) are indices 12 and 13.
            mask[1 * 10 + 2] = mask[1 * 10 + 3] = 200;                  // raw (2, 1) and (3, 1) need alpha 200
            var coverage = new Ui.FingerprintCoverage(mask, 10, 6, 10, 6, 1920, 1080, true, false);
            // Only the X axis is mirrored here: RawX(0) = 9 - 0 = 9, RawY(0) stays 0, and
            // CursorX(2) = 9 - 2 = 7.
            Assert.Equal(new[] { 9, 0, 7 }, new[] { coverage.RawX(0), coverage.RawY(0), coverage.CursorX(2) });
            // Commit returns true only when it adds alpha to a needed pixel; 100 again adds
            // nothing, and (5, 5) needs none.
            Assert.True(coverage.Commit(2, 1, 100));                     // more powder where it is needed
            Assert.False(coverage.Commit(2, 1, 100));
            Assert.False(coverage.Commit(5, 5, 255));                    // powder where none is needed
            Assert.True(coverage.Incomplete(2, 1));
            // An alpha of 200 meets the mask value, so the pixel is no longer incomplete.
            Assert.True(coverage.Commit(2, 1, 200));
            Assert.False(coverage.Incomplete(2, 1));

            int x, y;
            Assert.True(coverage.Nearest(0, 0, 0, 0, 9, 5, float.MaxValue, float.MaxValue, out x, out y));
            // Raw (2, 1) is complete, which leaves raw (3, 1) as the only bare pixel, at cursor x
            // 9 - 3 = 6.
            Assert.Equal(new[] { 6, 1 }, new[] { x, y });                // raw 3 is cursor 6 on the mirrored axis
            // With the limits at (5, 0), the point (6, 1) falls outside them, so nothing is found.
            Assert.False(coverage.Nearest(0, 0, 0, 0, 9, 5, 5, 0, out x, out y));   // right of and below the guide corner
            // NextStamp throws until ConfigureBrush has set a brush size.
            Assert.Throws<InvalidOperationException>(() => coverage.NextStamp(0, 0, 0, 0, 9, 5, 99, 99, 1, out x, out y));
            coverage.ConfigureBrush(4, 4);
            Assert.True(coverage.NextStamp(0, 0, 0, 0, 9, 5, 99, 99, 1, out x, out y));
            Assert.Equal(new[] { 6, 1 }, new[] { x, y });
            coverage.Commit(3, 1, 255);
            // After raw (3, 1) is fully dusted, no pixel is bare, so even a backward search finds
            // no stamp.
            Assert.False(coverage.NextStamp(6, 1, 0, 0, 9, 5, 99, 99, -1, out x, out y));

            // The first value is 45 * 100 / 60 = 75. Coverage over the total is capped at 99 while
            // the print is not done, and the true flag gives 100.
            Assert.Equal(new[] { 75, 99, 100 }, new[] { Ui.FingerprintCoverage.Percentage(45, 60, false),
                Ui.FingerprintCoverage.Percentage(80, 60, false), Ui.FingerprintCoverage.Percentage(80, 60, true) });
            Assert.Throws<ArgumentOutOfRangeException>(() => Ui.FingerprintCoverage.Percentage(1, 0, false));
            // A height of 5 gives 10 * 5 = 50 bytes, which does not match the 60-byte mask, so the
            // constructor rejects it.
            Assert.Throws<ArgumentException>(() => new Ui.FingerprintCoverage(mask, 10, 5, 10, 6, 1920, 1080, false, false));
        }

        // ---- luminol ----

        private static GSPoint4 Square(float left, float top, float size)
        {
            // The corners are listed top left, top right, bottom right, bottom left.
            return new GSPoint4(left, top, left + size, top, left + size, top + size, left, top + size);
        }

        /// <summary>
        /// The story screen over background 2 (two screens wide, showing its left half), the direction key guide
        /// with one icon (the look key, A), and the luminol game with three hidden stains: around (350, 250),
        /// (1050, 550) and (1850, 1030), the last under the key guide box.
        /// </summary>
        private static luminolMiniGame LuminolScene(float x, float y)
        {
            Game.Add<padCtrl>(); Game.Add<soundCtrl>(); Game.Add<fadeCtrl>();
            // The guide icon supplies the key name that the reveal message uses ("Press A key").
            Game.Add<keyGuideCtrl>().AddGuideIcon(KeyType.AUTO_MODE, "Look");
            Game.Add<bgCtrl>().bg_no = 2;
            var adv = Game.Add<advCtrl>();
            adv.body = new GameObject("body");
            adv.active = true;
            var luminol = Game.Add<luminolMiniGame>();
            luminol.body_ = new GameObject("luminol body").transform;
            luminol.icon_ = (RectTransform)new GameObject("luminol icon", typeof(RectTransform)).transform;
            // Stains match the expl_ck_data_ entries by index, so each list holds three entries in
            // the same order.
            luminol.converted_point_.AddRange(new[] { Square(300, 200, 100), Square(1000, 500, 100), Square(1800, 1000, 60) });
            luminol.expl_ck_data_.AddRange(new[] { new luminolTable(), new luminolTable(), new luminolTable() });
            luminol.cursor_position_ = new Vector3(x, y, 0);
            return luminol;
        }

        [Fact]
        public void LuminolNamesStainsAndTheirStateSpraysRevealsAndViews()
        {
            using (var game = new Game())
            {
                luminolMiniGame luminol = LuminolScene(100, 100);
                luminol.Init();
                game.Frames(3);
                int seen = 0;
                // The cursor starts at (100, 100), clear of any square, so the first line reports
                // nothing here.
                Assert.StartsWith("0\tLeft side of the room. Nothing here.", game.Said(ref seen).Single());   // then the key guide
                padCtrl.instance.axis_pos_L = new Vector2(-1, 0);      // left until the wall
                // Fourteen frames to the left reach the wall, which gives the edge line and its
                // sound.
                game.Frames(14);
                padCtrl.instance.axis_pos_L = Vector2.zero;
                game.Frames(2);
                Assert.Equal(new[] { "0\tEdge" }, game.Said(ref seen));
                Assert.Contains("oneshot:se53", StandInPlayer.Sounds);

                game.Tap(KeyCode.RightBracket);
                game.Tap(KeyCode.RightBracket);
                game.Frames(1);
                Assert.Equal(new[] { "0\tSpot at top left. Not sprayed yet.", "0\tSpot at centre. Not sprayed yet." }, game.Said(ref seen));
                Assert.Contains("oneshot:se363", StandInPlayer.Sounds);
                game.Tap(KeyCode.RightBracket);                          // the third lies under the key guide
                // The third square lies under the key guide box, so the cursor stays on the second
                // stain's centre, (1050, 550).
                Assert.Equal(new[] { "0\tThe cursor cannot reach that spot." }, game.Said(ref seen));
                Assert.Equal(new Vector3(1050, 550, 0), luminol.cursor_position_);

                // Three sprays on one stain step it through found, glowing and revealed.
                game.Tap(KeyCode.Return);                                // found
                game.Tap(KeyCode.Return);                                // sprayed again: it glows
                game.Frames(1);
                Assert.Equal(new[] { "0\tThe spray glows here." }, game.Said(ref seen));
                game.Tap(KeyCode.Return);                                // the third spray reveals it
                game.Frames(4);
                Assert.Equal(new[] { "0\tStain revealed. Press A key to look closer." }, game.Said(ref seen));
                game.Tap(KeyCode.F2);
                game.Frames(1);
                // F2 repeats the focused spot with its new state.
                Assert.Equal(new[] { "0\tSpot at centre. Revealed." }, game.Said(ref seen));
                game.Tap(KeyCode.A);
                game.Frames(1);
                Assert.Equal(new[] { "0\tLooking at the stain up close." }, game.Said(ref seen));

                Assert.DoesNotContain("UI feature isolated", game.Log());
            }
        }

        [Fact]
        public void LuminolSaysTheOtherSideAfterASlideAndWhenNoStainIsLeft()
        {
            using (var game = new Game())
            {
                luminolMiniGame luminol = LuminolScene(100, 100);
                luminol.Init();
                game.Frames(3);
                int seen = 0;
                game.Said(ref seen);
                // The slider coroutine is started directly, and nine frames bring the view to the
                // right half.
                bgCtrl.instance.StartCoroutine(bgCtrl.instance.CoroutineSlider());   // to the right half
                game.Frames(9);
                luminol.converted_point_.Clear();                           // the right half hides no stain
                // After the stains are cleared, SetExplCkData runs through reflection so the
                // game's data matches the empty list.
                Game.Call(luminol, "SetExplCkData");
                game.Frames(2);
                game.Tap(KeyCode.RightBracket);
                Assert.Equal(new[] { "0\tRight side of the room. Nothing here.", "0\tThere are no spots to spray." }, game.Said(ref seen));
                MessageSystem.Reset(false);                              // a story reset ends the session
                game.Tap(KeyCode.RightBracket);
                // After the story reset, the finger key speaks nothing.
                Assert.Empty(game.Said(ref seen));
            }
        }
    }
}
