/*
 * Tests build story screens from game controllers added through the Game harness, play scripts
 * through MessageSystem, run frames, and compare the texts sent to Tolk with the interrupt flag
 * stripped. Story shows the adventure body and the message board. Play encodes a script of strings
 * and control codes and starts a window. Move turns one page and runs two frames. Each change is
 * followed by frames before any assertion. Later tests call the decoder, the speaker state and the
 * health count directly.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Soltaza.Accessibility.Ui;
using UnityEngine;
using Xunit;

namespace Soltaza.Accessibility.Tests
{
    public class StoryTests
    {
        /// <summary>
        /// NAME and KEY each take one number after them in the scripts below: NAME the speaker, KEY
        /// the key slot.
        /// </summary>
        private const ushort Line = MdtData.NEW_LINE, Page = MdtData.PAGE, End = MdtData.END, Name = MdtData.NAME, Key = MdtData.KEY;

        /// <summary>The story screen in front: key bindings, the adventure body and the message board, shown.</summary>
        private static messageBoardCtrl Story(Game game)
        {
            Game.Add<padCtrl>();
            advCtrl adv = Game.Add<advCtrl>();
            adv.body = new GameObject("adv_body");
            adv.active = true;
            messageBoardCtrl board = Game.Add<messageBoardCtrl>();
            board.board(true, true);
            // Three frames let the readers see the shown board before a test plays text.
            game.Frames(3);
            return board;
        }

        /// <summary>Starts a window on a script made of strings (text) and numbers (codes and arguments).</summary>
        private static MessageWork Play(params object[] script)
        {
            var work = new MessageWork { mdt_data = new MdtData(MdtData.Encode(script)) };
            MessageSystem.Message_init_sub(work, true);
            return work;
        }

        /// <summary>
        /// Message_move advances the window by one page, and two frames let that page be spoken
        /// before any assertion.
        /// </summary>
        private static void Move(Game game, MessageWork work) { MessageSystem.Message_move(work); game.Frames(2); }

        /// <summary>The texts that reached Tolk, without their interrupt flag.</summary>
        private static List<string> Said(Game game) { return game.Spoken().Select(l => l.Substring(l.IndexOf('\t') + 1)).ToList(); }

        /// <summary>
        /// Asserts that the panel is really open or closed after the frames, so later steps run
        /// against that state.
        /// </summary>
        private static void Help(Game game, bool open) { game.Tap(open ? KeyCode.F1 : KeyCode.Escape); game.Frames(2); Assert.Equal(open, UiRuntime.Current.Assistance.IsOpen); }

        [Fact]
        public void StoryLinesAreSpokenOnceWithTheSpeakerWhenItChangesAndKeysByName()
        {
            using (var game = new Game())
            {
                Story(game);
                // Page one, speaker 2 with a line break, is read as "Judge: Order in the court.",
                // with the break becoming a space. Page two has the same speaker and is read
                // without a name. Page three switches to speaker 1, and key slot 0 is named Enter
                // key.
                MessageWork work = Play(Name, 2, "Order in", Line, "the court.", Page, Name, 2, "Go on.", Page,
                    Name, 1, "Press ", Key, 0, " now.", Page, End);
                // Extra frames after each page show that a page is spoken once, however long it
                // stays.
                for (int i = 0; i < 3; i++) { Move(game, work); game.Frames(2); }
                List<string> said = Said(game);
                Assert.Single(said, l => l.StartsWith("Judge: Order in the court."));
                Assert.Single(said, l => l.StartsWith("Go on."));
                Assert.Single(said, l => l.StartsWith("Mira Holt: Press Enter key now."));
                // The same speaker after a reset is named again; without it she would not be.
                MessageSystem.Reset(true);
                Move(game, Play(Name, 1, "Again.", Page, End));
                Assert.Contains("Mira Holt: Again.", Said(game));
            }
        }

        [Theory]
        [InlineData("options")]
        [InlineData("save")]
        [InlineData("box")]
        [InlineData("choice")]
        [InlineData("menu")]
        [InlineData("hidden-board")]
        public void StoryLinesWaitWhileSomethingIsInFront(string front)
        {
            using (var game = new Game())
            {
                messageBoardCtrl board = Story(game);
                MessageWork work = Play(Name, 2, "Order in the court.", Page, End);
                // Each case puts one thing in front of the story: the options screen, the save
                // screen, an open message box, a choice cursor, the window's own menu-wait status
                // flag, or a hidden board body.
                switch (front)
                {
                    case "options": Game.Add<optionCtrl>().is_open = true; break;
                    case "save": Game.Add<SaveLoadUICtrl>().is_open = true; break;
                    case "box": { messageBoxCtrl box = Game.Add<messageBoxCtrl>(); box.SetText("A notice.", 0); box.OpenWindow(); break; }
                    case "choice": Game.Add<selectPlateCtrl>().entryCursor(0, selectPlateCtrl.FromEntryRequest.NONE); break;
                    case "menu": work.status |= MouseMessageWork.Status.WAIT_MENU_OPEN; break;
                    case "hidden-board": board.body_active = false; break;
                }
                // The front state stays for three frames before the page turns, so it is already
                // in place when the line arrives.
                game.Frames(3);
                Move(game, work);
                game.Frames(2);
                // The line must not appear in any utterance, not even joined into a longer one.
                Assert.DoesNotContain(Said(game), l => l.Contains("Order in the court."));
            }
        }

        [Fact]
        public void RepeatReadsTheScreenWithSpeakerAndEvidenceOrSaysThereIsNoTextAndALoadedSaveSpeaksItOnce()
        {
            using (var game = new Game())
            {
                messageBoardCtrl board = Story(game);
                game.Tap(KeyCode.F2);
                // F2 with no story text answers with a notice.
                Assert.Equal("No text on screen.", Said(game).Last());
                Game.Add<piceDataCtrl>();
                picePlateCtrl plate = Game.Add<picePlateCtrl>();
                MessageWork work = Play(Name, 1, "Look at", Line, "this key: ", Key, 0, Page, End);
                // Item 0 is shown on the evidence plate, so the reading starts with its name and
                // note before the speaker's line; key slot 0 is read as Enter key.
                plate.entryPice(0, 0);
                Move(game, work);
                game.Frames(3);
                const string screen = "Brass Key. Found under the shop counter. It opens the back door. Mira Holt: Look at this key: Enter key";
                Assert.Equal(screen, Said(game).Last());
                game.Tap(KeyCode.F2);
                // F2 gives the same text the page spoke on its own.
                Assert.Equal(screen, Said(game).Last());
                // Reloading the board's saved message set must speak the text once more: three
                // matches in all, from the page, from F2 and from the reload.
                board.LoadMsgSet();
                game.Frames(6);
                game.Frames(6);
                // The restored board has no key slot on record, so the key name follows the slot's spaces.
                Assert.Equal(3, Said(game).Count(l => string.Join(" ", l.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries)) == screen));
            }
        }

        [Fact]
        public void RepeatNamesOnlyTheKeyIconsOnTheBoardAndThePadButtonInPadMode()
        {
            using (var game = new Game())
            {
                Story(game);
                MessageWork work = Play(Name, 1, "Press ", Key, 3, " now.", Page, "Plain page.", Page, End);
                Move(game, work);
                // The second Move reaches "Plain page.", so F2 reads only that page. The key icon
                // of the first page is no longer on the board and is not named.
                Move(game, work);
                game.Tap(KeyCode.F2);
                Assert.Equal("Mira Holt: Plain page.", Said(game).Last());
                // In pad mode, slot 3 is named X button. The flag is static, so the finally puts
                // it back for later tests.
                keyGuideBase.keyguid_pad_ = true;
                try
                {
                    Move(game, Play(Name, 1, "Press ", Key, 3, " now.", Page, End));
                    game.Tap(KeyCode.F2);
                }
                finally { keyGuideBase.keyguid_pad_ = false; }
                List<string> said = Said(game);
                // The page is read without the speaker, who was already named in this session,
                // while F2 always names the speaker.
                Assert.Equal(new[] { "Press X button now.", "Mira Holt: Press X button now." }, said.Skip(said.Count - 2));
            }
        }

        [Theory]
        [InlineData(1)]
        [InlineData(0)]
        public void PresentationSpeaksEvidenceStoryHealthGuideHintThenTailInOneUtteranceAndDropsAllWhileHelpIsOpen(int guides)
        {
            // The test runs with guides on (1) and off (0), with interruptions="1" in both cases.
            Game.WritePluginFile("accessibility.xml", "<accessibilityPreferences guides=\"" + guides + "\" interruptions=\"1\"/>");
            using (var game = new Game())
            {
                Game.Add<padCtrl>();
                advCtrl adv = Game.Add<advCtrl>();
                adv.body = new GameObject("adv_body");
                adv.active = true;
                messageBoardCtrl board = Game.Add<messageBoardCtrl>();
                Game.Add<piceDataCtrl>();
                picePlateCtrl plate = Game.Add<picePlateCtrl>();
                lifeGaugeCtrl gauge = Game.Add<lifeGaugeCtrl>();
                MessageWork work = Play(Name, 2, "Order.", Page, "Quiet.", Page, End);
                board.body_active = true;
                board.guide_ctrl.active = true;
                // The plate shows the receipt, the guide sprite shows the message guide, and the
                // gauge is shown at once, so each adds its part to the next utterance.
                plate.entryPice(0, 1);
                game.Frames(2);
                board.guide_ctrl.settingSprite(guideCtrl.GuideType.MESSAGE);
                gauge.GaugeMoveMoment(true);
                MessageSystem.Message_move(work);
                // The tail text is passed to Presentation directly and must come last.
                UiRuntime.Current.Presentation.Ui(board, null, "Tail line.");
                game.Frames(2);
                string first = Said(game).Single(l => l.Contains("Order."));
                string[] order = { "Torn Receipt.", "Judge: Order.", "Health: 5.", guides == 0 ? null : "Next Enter key Court Record Space bar",
                    guides == 0 ? null : "Press F1 for accessibility help", "Tail line." };
                int at = -1;
                // Each expected part must be found after the previous one, so the check fails if
                // any part is missing or out of order. With guides off, the guide and the help
                // hint are left out.
                foreach (string part in order.Where(p => p != null)) { int next = first.IndexOf(part); Assert.True(next > at, part + " in " + first); at = next; }
                if (guides == 0) Assert.DoesNotContain(Said(game), l => l.Contains("Press F1") || l.Contains("Court Record Space"));
                Help(game, true);
                // The next page, "Quiet.", turns while help is open. It is dropped, not held, so
                // it is never spoken after help closes.
                MessageSystem.Message_move(work);
                game.Frames(3);
                Help(game, false);
                game.Frames(3);
                Assert.DoesNotContain(Said(game), l => l.Contains("Quiet."));
                // The evidence part is spoken only once in all.
                Assert.Single(Said(game), l => l.Contains("Torn Receipt."));
            }
        }

        [Fact]
        public void HealthIsSpokenOnF4WhenShownOnDamageAndWithTheLocksLeftInAChallenge()
        {
            using (var game = new Game())
            {
                Story(game);
                lifeGaugeCtrl gauge = Game.Add<lifeGaugeCtrl>();
                // F4 before any gauge is shown answers with a notice.
                game.Tap(KeyCode.F4);
                Assert.Equal("No health gauge is shown.", Said(game).Last());
                // The gauge move coroutine shows the gauge, which is spoken as health; F4 then
                // repeats the same health line.
                gauge.StartCoroutine(gauge.CoroutineGaugeMove(true));
                game.Frames(4);
                Assert.Contains(Said(game), l => l.StartsWith("Health: 5."));
                game.Tap(KeyCode.F4);
                Assert.Equal("Health: 5.", Said(game).Last());
                // ReduceRest speaks the loss as a number of health units.
                gauge.StartCoroutine(gauge.ReduceRest());
                game.Frames(4);
                Assert.Equal("Lost 1 health.", Said(game).Last());
            }
            // The second session runs with the global work set to the second title and a psylock
            // display set up with 3, so F4 adds the locks left to the health line. The finally
            // resets both static fields so later tests start from fresh objects.
            try
            {
                GSStatic.global_work_ = new GlobalWork { title = TitleId.TITLE_GS2, r = new RoutineNo { no_0 = 5, no_1 = 11, no_2 = 3 } };
                GSPsylock.PsylockDisp_init(3);
                using (var game = new Game())
                {
                    Story(game);
                    Game.Add<lifeGaugeCtrl>().GaugeMoveMoment(true);
                    game.Frames(3);
                    game.Tap(KeyCode.F4);
                    Assert.Equal("Health: 10. Locks left: 3", Said(game).Last());
                }
            }
            finally { GSStatic.global_work_ = new GlobalWork(); GSPsylock.psy = new GSPsylock.PsylockDispController(); }
        }

        [Theory]
        [InlineData(7, true, false, 3.5)]
        [InlineData(1, true, true, 1)]
        [InlineData(1, false, true, 1)]
        [InlineData(10, false, false, 10)]
        [InlineData(0, true, false, 0)]
        public void HealthUnitsCountHalvesInTheFirstTitleAndAShortBarAsOne(int segments, bool gs1, bool shortBar, double units)
        {
            // 7 segments in the first title count as 3.5, since each counts as a half. A short bar
            // counts as 1 in either title. 10 segments outside the first title stay 10, and 0
            // stays 0.
            Assert.Equal((decimal)units, StoryPresentationHandler.HealthUnits(segments, gs1, shortBar));
            // 11 segments throw in every row, so 10 is the highest segment count accepted.
            Assert.Throws<System.ArgumentOutOfRangeException>(() => StoryPresentationHandler.HealthUnits(11, gs1, shortBar));
        }

        [Fact]
        public void StoryAndRecordGuidesAreReadOnceOpenedOrTurned()
        {
            // With guides set to 2, each guide is read when its screen opens and again when it
            // turns.
            Game.WritePluginFile("accessibility.xml", "<accessibilityPreferences guides=\"2\" interruptions=\"1\"/>");
            using (var game = new Game())
            {
                messageBoardCtrl board = Story(game);
                Assert.Contains(Said(game), l => l.StartsWith("Next Enter key Court Record Space bar"));
                Game.Add<piceDataCtrl>();
                recordListCtrl list = Game.Add<recordListCtrl>();
                list.playRecord(true);
                game.Frames(4);
                Assert.Contains(Said(game), l => l.StartsWith("Evidence Up arrow key Back Escape key"));
                // Up turns the record to another page. The item text, then its guide, then the
                // picture follow in one utterance.
                game.Tap(KeyCode.UpArrow);
                game.Frames(3);
                Assert.Contains(Said(game), l => l.Contains(". Examine Enter key Back Escape key Picture"));
            }
        }

        [Fact]
        public void VerdictWordsAndTheShoutBalloonAreReadAsTheyAppear()
        {
            using (var game = new Game())
            {
                Story(game);
                Game.Add<soundCtrl>();
                // SetSprite(0) is read as two words, one utterance each, as they appear.
                Game.Add<judgmentCtrl>().SetSprite(0);
                game.Frames(5);
                // Skip(1) leaves out the one utterance spoken before the verdict.
                Assert.Equal(new[] { "NOT", "GUILTY" }, Said(game).Skip(1));
                objMoveCtrl shout = Game.Add<objMoveCtrl>();
                // ObjEtc00B(2) shows the shout balloon, which is read as its text.
                shout.StartCoroutine(shout.ObjEtc00B(2));
                game.Frames(3);
                Assert.Equal("Look at this!", Said(game).Last());
                // Each word and the shout are spoken once in all.
                Assert.Equal(3, Said(game).Count(l => l == "NOT" || l == "GUILTY" || l == "Look at this!"));
            }
        }

        [Fact]
        public void ChoiceUnderTheCursorIsSpokenAndNotWhileABoxOrTheRecordIsOpen()
        {
            using (var game = new Game())
            {
                Story(game);
                selectPlateCtrl plate = Game.Add<selectPlateCtrl>();
                // The choices, from the expected texts here and in the next test, are 0 Press the
                // witness, 1 Present evidence, 2 Say nothing. The cursor wraps from the last
                // choice to the first.
                plate.entryCursor(1, selectPlateCtrl.FromEntryRequest.NONE);
                game.Frames(3);
                Assert.Contains(Said(game), l => l.StartsWith("Present evidence"));
                game.Tap(KeyCode.DownArrow);
                game.Frames(2);
                Assert.Equal("Say nothing", Said(game).Last());
                recordListCtrl list = Game.Add<recordListCtrl>();
                list.is_open = true;
                // With the record open, Down moves from 2 to 0, and that read is refused.
                game.Tap(KeyCode.DownArrow);
                game.Frames(2);
                list.is_open = false;
                Assert.DoesNotContain(Said(game), l => l.StartsWith("Press the witness"));
                messageBoxCtrl box = Game.Add<messageBoxCtrl>();
                box.SetText("A notice.", 0);
                box.OpenWindow();
                game.Frames(2);
                // With the box open, Down moves to 1, and Present evidence is not spoken a second
                // time.
                game.Tap(KeyCode.DownArrow);
                game.Frames(2);
                Assert.Single(Said(game), l => l.StartsWith("Present evidence"));
                box.CloseWindow();
                // After the box closes, Up moves to 0 and its text is spoken.
                game.Tap(KeyCode.UpArrow);
                game.Frames(2);
                Assert.Equal("Press the witness", Said(game).Last());
            }
        }

        [Fact]
        public void ChoiceIsSpokenAgainAfterTheHelpPanelDroppedItsRead()
        {
            using (var game = new Game())
            {
                Story(game);
                selectPlateCtrl plate = Game.Add<selectPlateCtrl>();
                plate.entryCursor(0, selectPlateCtrl.FromEntryRequest.NONE);
                game.Frames(3);
                // Help opens, and the cursor then moves to 1; the read of that move is dropped.
                Help(game, true);
                plate.SetCursorNo(1);
                game.Frames(2);
                Help(game, false);
                // After help closes, moving to 2 is spoken, so the dropped read left nothing stuck
                // in the queue.
                plate.SetCursorNo(2);
                game.Frames(2);
                Assert.Equal("Say nothing", Said(game).Last());
                // A story clear drops the queue the same way.
                plate.SetCursorNo(1);
                // end() clears the story while the read of choice 1 is pending; the next move, to
                // 0, is spoken.
                MessageSystem.end();
                game.Frames(2);
                plate.SetCursorNo(0);
                game.Frames(2);
                Assert.Equal("Press the witness", Said(game).Last());
            }
        }

        [Fact]
        public void RecordListSpeaksTheCategoryOnAChangeTheNoteItsHintAndItsPicture()
        {
            using (var game = new Game())
            {
                Story(game);
                Game.Add<piceDataCtrl>();
                // playRecord(false) opens the evidence page. The first item is read in one
                // utterance: its category, note, examine hint, pages note and picture description.
                Game.Add<recordListCtrl>().playRecord(false);
                game.Frames(4);
                Assert.Contains("Evidence Brass Key. Found under the shop counter. It opens the back door. Press Enter to examine. "
                    + "This item has pages to examine. Picture: A small brass key with a round, worn head.", Said(game));
                game.Tap(KeyCode.RightArrow);
                game.Frames(2);
                // Moving within the same category leaves the category out.
                Assert.StartsWith("Torn Receipt. A receipt from the harbor cafe.", Said(game).Last());
                game.Tap(KeyCode.UpArrow);
                game.Frames(3);
                // Up changes to the profiles category, so the category is named again.
                Assert.Contains("Profiles Mira Holt. Defense attorney. That's me. Picture: A young woman in a gray suit, smiling.", Said(game));
            }
            // With the presentation group isolated, the story reader still speaks the note.
            using (var game = new Game())
            {
                Story(game);
                // The runtime's Presentation property is set to null through its backing field, as
                // when that group is isolated.
                Game.Set(UiRuntime.Current, "<Presentation>k__BackingField", null);
                Game.Add<piceDataCtrl>();
                Game.Add<recordListCtrl>().playRecord(false);
                game.Frames(4);
                Assert.Contains("Evidence Brass Key. Found under the shop counter. It opens the back door. Press Enter to examine. "
                    + "This item has pages to examine. Picture: A small brass key with a round, worn head.", Said(game));
            }
        }

        [Fact]
        public void RecordDetailSpeaksItsPictureAndPagesOrTheShownBackgroundWithItsMarkers()
        {
            using (var game = new Game())
            {
                Story(game);
                Game.Add<piceDataCtrl>();
                Game.Add<keyGuideCtrl>();
                bgCtrl stage = Game.Add<bgCtrl>();
                Game.Add<recordListCtrl>().playRecord(false);
                game.Frames(4);
                // Return opens the item detail. Each page is read as its picture description plus
                // any text in the picture, and Right turns the page.
                game.Tap(KeyCode.Return);
                game.Frames(3);
                Assert.Equal("Picture: The key up close. A paper tag hangs from its ring. Text in the picture: BACK DOOR", Said(game).Last());
                game.Tap(KeyCode.RightArrow);
                game.Frames(3);
                Assert.Equal("Picture: The back of the key. The initials of Mira Holt are scratched into the metal. Text in the picture: M.H.", Said(game).Last());
                game.Tap(KeyCode.Escape);
                game.Frames(4);
                game.Tap(KeyCode.RightArrow);
                game.Frames(2);
                // The receipt's page shows the stage background: refused while the stage shows another one.
                int before = Said(game).Count;
                game.Tap(KeyCode.Return);
                game.Frames(3);
                // Only utterances after the count taken here are checked, so pictures spoken
                // earlier do not match.
                Assert.DoesNotContain(Said(game).Skip(before), l => l.Contains("Picture"));
                game.Tap(KeyCode.Escape);
                game.Frames(4);
                // The stage is set to background 5 with a sprite named bg_photo, plus an active
                // seal with id 1 and sprite seal_tape. The receipt page now matches the stage and
                // lists the seal among its markers.
                stage.bg_no = 5;
                var renderer = (SpriteRenderer)Game.Get(stage, "sprite_renderer_");
                renderer.sprite = Named("bg_photo");
                var tape = new GameObject("seal").AddComponent<SpriteRenderer>();
                tape.sprite = Named("seal_tape");
                ((IList)Game.Get(stage, "seal_list_")).Add(new bgCtrl.SealData { active = true, id_ = 1, sprite_ = tape });
                game.Tap(KeyCode.Return);
                game.Frames(3);
                Assert.Equal("Picture: The same photo, with police tape around the car. Text in the picture: CAFE Markers: Police tape", Said(game).Last());
                game.Tap(KeyCode.Escape);
                game.Frames(4);
                // With the seal's renderer disabled, the seal no longer counts, and the page is
                // read in its plain form without markers.
                tape.enabled = false;
                game.Tap(KeyCode.Return);
                game.Frames(3);
                Assert.Equal("Picture: The street corner where the receipt was found. Text in the picture: Parked car CAFE", Said(game).Last());
            }
        }

        /// <summary>
        /// The sprites built here differ only by name; each is a 4 by 4 white square with its pivot
        /// at the centre.
        /// </summary>
        private static Sprite Named(string name)
        {
            Sprite sprite = Sprite.Create(Texture2D.whiteTexture, new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f));
            sprite.name = name;
            return sprite;
        }

        [Fact]
        public void StoryBoxSpeaksItsLinesWithTheOkKeyAndTheBranchThenOnlyTheBranch()
        {
            using (var game = new Game())
            {
                Story(game);
                messageBoxCtrl box = Game.Add<messageBoxCtrl>();
                box.SetText("Save your progress?", 0);
                // The empty bracket pair in the second text is read as Enter key. The first text,
                // this text and the option under the cursor, which playCursor(0) puts on Yes, form
                // one utterance.
                box.SetText("Press \u3010\u3011 to choose.", 1);
                box.OpenWindowSelect();
                ((titleSelectPlate)Game.Get(box, "select_plate_")).playCursor(0);
                game.Frames(4);
                Assert.Contains("Save your progress? Press Enter key to choose. Yes", Said(game));
                game.Tap(KeyCode.DownArrow);
                game.Frames(2);
                // Moving to another option speaks only that option.
                Assert.Equal("No", Said(game).Last());
                // BoxBlocks is true only while the selection box is open.
                Assert.True(UiRuntime.Current.StoryUi.BoxBlocks());
                box.CloseWindowSelect();
                Assert.False(UiRuntime.Current.StoryUi.BoxBlocks());
            }
        }

        [Fact]
        public void DecoderReadsUpToTheBarrierSkipsArgumentsNamesKeysAndRefusesBrokenData()
        {
            ushort[] counts = MessageSystem.code_proc_arg_count_table;
            System.Func<ushort, bool> page = c => c == Page;
            System.Func<int, string> key = i => "<" + i + ">";
            // Read takes the units, a start index, the argument count per code, a barrier test and
            // a key namer. Here A, b, the line code, c, the key code with 3, and d make seven
            // units, so End is 7, which is the page barrier. The line code becomes a line break,
            // and the key is named through the namer.
            StoryTextDecoder.Segment s = StoryTextDecoder.Read(MdtData.Encode("Ab", Line, "c", Key, 3, "d", Page, "e"), 0, counts, page, key);
            Assert.Equal("Ab\nc<3>d", s.Text);
            Assert.Equal(7u, s.End);
            // With a name code after x, or with a key code and no namer, the text is just x.
            Assert.Equal("x", StoryTextDecoder.Read(MdtData.Encode("x", Name, 1, "y"), 0, counts, page, key).Text);
            Assert.Equal("x", StoryTextDecoder.Read(MdtData.Encode("x", Key, 0, "y"), 0, counts, page, null).Text);
            // Starting on the barrier stops at once, with End equal to the start.
            Assert.Equal(1u, StoryTextDecoder.Read(MdtData.Encode("x", Page, "y"), 1, counts, page, key).End);
            // Broken data throws: a key code with no argument left, a code with no entry in the
            // count table (0x80, where the table's entries run from 0 to 0x7F), and a start past
            // the last unit of a one-unit script.
            Assert.Throws<InvalidDataException>(() => StoryTextDecoder.Read(MdtData.Encode("x", Key), 0, counts, page, key));
            Assert.Throws<InvalidDataException>(() => StoryTextDecoder.Read(new ushort[] { 0x80 }, 0, new ushort[0x80], page, key));
            Assert.Throws<InvalidDataException>(() => StoryTextDecoder.Read(MdtData.Encode("x"), 1, counts, page, key));
        }

        [Fact]
        public void SpeakerIsDueOnlyWhenTheShownNameChangesAndAfterItWasSpoken()
        {
            var state = new StorySpeakerState();
            // ShouldSpeak only asks; a name counts as spoken only after Committed.
            Assert.True(state.ShouldSpeak("a"));
            Assert.True(state.ShouldSpeak("a"));
            state.Committed("a");
            Assert.False(state.ShouldSpeak("a"));
            // Asking with another name marks a change, so a is due again even though b was never
            // committed.
            Assert.True(state.ShouldSpeak("b"));
            Assert.True(state.ShouldSpeak("a"));
            state.Committed("a");
            // An absent name is never due but still counts as a change, so a is due after it.
            Assert.False(state.ShouldSpeak(null));
            Assert.True(state.ShouldSpeak("a"));
            state.Committed("a");
            // Clear forgets the committed name.
            state.Clear();
            Assert.True(state.ShouldSpeak("a"));
        }
    }
}
