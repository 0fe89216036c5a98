/*
 * Checks what the screen reader layer says, logs and plays on the investigation screens. Each game
 * test builds a scene with the helper methods and sets the shared static game state: global work,
 * the talk table and the inspect table. It then sends key taps and frame steps through Game and
 * reads the speech back through Said, which also fails the test if an error was logged. The last
 * tests call TopicHistory, InvestigationFeedback and InvestigationLabelFile directly, without a
 * game. Every test writes static state, so each relies on Dispose putting that state back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Soltaza.Accessibility.Tests
{
    /// <summary>
    /// xUnit creates a new instance for every test method and disposes it afterwards, so the field
    /// initialisers below capture the static values just before each test runs.
    /// </summary>
    public class InvestigationTests : IDisposable
    {
        // The game stand-in's static state these tests change goes back as it was after each test.
        private readonly GlobalWork _global = GSStatic.global_work_;
        private readonly TalkWork _talk = GSStatic.talk_work_;
        private readonly INSPECT_DATA[] _inspect = GSStatic.inspect_data_;
        private readonly GSPsylock.PsylockDispController _psy = GSPsylock.psy;

        public void Dispose()
        {
            GSStatic.global_work_ = _global;
            GSStatic.talk_work_ = _talk;
            GSStatic.inspect_data_ = _inspect;
            GSPsylock.psy = _psy;
            ((HashSet<ulong>)Game.Get(typeof(GSFlag), "flags_")).Clear();
        }

        [Fact]
        public void CommandMenuSpeaksTheItemWhenInputOpensAndOnEachMove()
        {
            using (var game = new Game())
            {
                Scene();
                var menu = Game.Add<tanteiMenu>();
                // The fill callback receives each plate's index, so only Examine and Move (indices
                // 0 and 1) are active and Talk is inactive.
                Game.Set(menu, "select_list_", Plates<tanteiMenu.SelectPlate>((p, t, i) => { p.text_ = t; p.active = i < 2; }, "Examine", "Move", "Talk"));
                Game.Set(menu, "cursor_num_", 3);
                menu.StartCoroutine(menu.CoroutinePlay(0));
                // Four frames let the coroutine reach its input loop. The first line begins with
                // the entry and may have a control guide after it, hence StartsWith.
                game.Frames(4);
                Assert.StartsWith("Examine", Said(game).Single());
                game.Tap(KeyCode.DownArrow);
                game.Frames(2);
                Assert.Equal("Move", Said(game).Last());
                game.Tap(KeyCode.DownArrow);   // an inactive command is not read
                game.Frames(2);
                Assert.Equal(2, Said(game).Count);
                fadeCtrl.instance.status = fadeCtrl.Status.FADE_OUT;   // nor anything while a fade runs
                game.Tap(KeyCode.DownArrow);
                game.Frames(2);
                Assert.Equal(2, Said(game).Count);
            }
        }

        [Fact]
        public void MoveListPrefixesTheOpeningEntryUntilTheCursorLeavesIt()
        {
            using (var game = new Game())
            {
                Scene();
                var move = Game.Add<moveCtrl>();
                Game.Set(move, "select_list_", Plates<moveCtrl.SelectPlate>((p, t, i) => p.text_ = t, "Office", "Hall", "Lobby"));
                Game.Set(move, "cursor_num_", 3);
                // CoroutinePlay(1, 1) opens on Hall, index 1, and only that opening line carries
                // the Move to: prefix. After Down and Up, Hall is read bare.
                move.StartCoroutine(move.CoroutinePlay(1, 1));
                game.Frames(4);
                Assert.StartsWith("Move to: Hall", Said(game).Single());
                game.Tap(KeyCode.DownArrow);
                game.Frames(2);
                game.Tap(KeyCode.UpArrow);
                game.Frames(2);
                Assert.Equal(new[] { "Lobby", "Hall" }, Said(game).Skip(1));
                // Once stop has run, cursor moves are no longer read, so the count stays at three.
                move.stop();
                game.Tap(KeyCode.UpArrow);
                game.Frames(2);
                Assert.Equal(3, Said(game).Count);
            }
        }

        [Fact]
        public void TalkTopicsCarryTheirStateAndANewTopicIsAnnouncedUntilTheHistoryIsReset()
        {
            using (var game = new Game())
            {
                Scene();
                Game.Add<AnimationSystem>().IdlingCharacterMasked = 5;
                GSStatic.global_work_.Room = 1;
                // Both topics belong to room 1, the room set just above.
                GSStatic.talk_work_ = new TalkWork { talk_data_ = new[] {
                    new TALK_DATA { room = 1, pl_id = 4, sw = 1, tag = new byte[] { 1, 2, 3 } },
                    new TALK_DATA { room = 1, pl_id = 5, sw = 1, tag = new byte[] { 10, 11, 12 } },
                    new TALK_DATA { room = 255 } } };
                var plates = Game.Add<selectPlateCtrl>();
                // Each plate gets a select sprite with four named frames and a lock renderer
                // before the list is opened on it.
                foreach (selectPlateCtrl.SelectPlate plate in plates.select_list_)
                {
                    plate.select_ = new AssetBundleSprite { sprite_renderer_ = new GameObject("select").AddComponent<SpriteRenderer>(),
                        sprite_data_ = Enumerable.Range(0, 4).Select(n => new Sprite { name = "plate_" + n }).ToList() };
                    plate.psylook_ = new AssetBundleSprite { sprite_renderer_ = new GameObject("lock").AddComponent<SpriteRenderer>() };
                }
                plates.is_talk = true;
                // First visit: two topics, the first talked about, the second locked.
                Visit(game, plates, 2, new[] { true, false }, new[] { false, true });
                Assert.StartsWith("Press the witness, talked", Said(game).Single());
                game.Tap(KeyCode.DownArrow);
                game.Frames(2);
                Assert.Equal("Present evidence, locked", Said(game).Last());
                // Second visit: a third topic appeared and the first is unread again.
                Visit(game, plates, 3, new[] { false, false, false }, new[] { false, false, false });
                // The third topic is new to this conversation, so the line is prefixed New topic.
                // The first topic was talked about and is now unread, so it is read as updated.
                // Present evidence was only unlocked, which adds no word.
                Assert.Equal("New topic Press the witness, updated", Said(game).Last());
                game.Tap(KeyCode.DownArrow);
                game.Frames(2);
                Assert.Equal("Present evidence", Said(game).Last());
                // A reset forgets the history: the same topics are first seen again.
                MessageSystem.Reset(true);
                Visit(game, plates, 3, new[] { false, false, false }, new[] { false, false, false });
                Assert.Equal("Press the witness", Said(game).Last());
            }
        }

        [Fact]
        public void ExamineModeReadsThePointUnderTheCursorAndBracketsMoveToTheNextPoint()
        {
            using (var game = new Game())
            {
                // The cursor opens at the centre, which lies on none of the four regions, so the
                // opening line is Nothing here and no cue sounds.
                var inspect = Examine("bg_office", 0);
                game.Frames(4);
                Assert.StartsWith("Nothing here", Said(game).Single());
                Assert.Empty(StandInPlayer.Sounds);
                // Left from no point goes to the last region in the table (104, unlabelled, read
                // by position). Right wraps to the first (101, Desk), then goes to 102 (Window),
                // and Left returns to the desk.
                foreach (KeyCode key in new[] { KeyCode.LeftBracket, KeyCode.RightBracket, KeyCode.RightBracket, KeyCode.LeftBracket })
                {
                    game.Tap(key);
                    game.Frames(2);
                }
                Assert.Equal(new[] { "Point, top centre", "Desk", "Window", "Desk" }, Said(game).Skip(1));
                // A held bracket loops the move cue; leaving a region plays SE51, entering one SE363.
                Assert.Equal(new[] { "se363", "se51", "se363", "se51", "se363", "se51", "se363" },
                    StandInPlayer.Sounds.Where(s => s.StartsWith("oneshot:")).Select(s => s.Substring(8)));
                // One move-cue loop starts per bracket jump: four taps give four loops.
                Assert.Equal(4, StandInPlayer.Sounds.Count(s => s == "play:se156+loop"));
                // OK examines the desk and closes the cursor; opened again, it reads the desk as examined.
                game.Tap(KeyCode.Return);
                game.Frames(3);
                inspect.StartCoroutine(inspect.CoroutinePlay());
                game.Frames(4);
                Assert.Equal("Desk, examined", Said(game).Last());
            }
        }

        [Fact]
        public void ExamineModeCuesAnEdgeOncePerPushAndLoopsTheMoveCueWhileTheCursorMoves()
        {
            using (var game = new Game())
            {
                Examine("bg_office", 0);
                game.Frames(4);
                // The bracket puts the cursor on the desk, whose left side is at x 200. The sound
                // list is cleared so only the held-key cues are compared.
                game.Tap(KeyCode.RightBracket);
                game.Frames(2);
                StandInPlayer.Sounds.Clear();
                StandInPlayer.Press(KeyCode.LeftArrow);
                // Holding Left for sixty frames carries the cursor out of the desk (se51, Nothing
                // here) to the screen edge. There the loop stops and the edge cue plays once,
                // although the key stays down the whole time.
                game.Frames(60);
                Assert.Equal(new[] { "Desk", "Nothing here", "Edge" }, Said(game).Skip(1));
                Assert.Equal(new[] { "play:se156+loop", "oneshot:se51", "stop:se156", "oneshot:se53" }, StandInPlayer.Sounds);
                // A new press against the same edge cues it again.
                StandInPlayer.Release(KeyCode.LeftArrow);
                game.Frames(1);
                // A release followed by a new press counts as a new push. The cursor is already at
                // the edge, so the edge is spoken and cued again at once.
                StandInPlayer.Press(KeyCode.LeftArrow);
                game.Frames(2);
                StandInPlayer.Release(KeyCode.LeftArrow);
                game.Frames(2);
                Assert.Equal(new[] { "Edge", "Edge" }, Said(game).Skip(3));
                Assert.Equal(2, StandInPlayer.Sounds.Count(s => s == "oneshot:se53"));
            }
        }

        [Fact]
        public void ExamineBracketsSayWhenAPointCannotBeReachedOrThereIsNone()
        {
            using (var game = new Game())
            {
                Examine("bg_office", 0);
                game.Frames(4);
                // The game moves the desk within the same table: the listed point is stale, then rebuilt.
                INSPECT_DATA desk = GSStatic.inspect_data_[0];
                // The fields of the same INSPECT_DATA object change, so the table reference stays
                // the same. The first tap goes to the desk's listed spot and reports it
                // unreachable. The second tap reads a point from the rebuilt list, named by its
                // position.
                desk.x0 = desk.x3 = 1650; desk.x1 = desk.x2 = 1750;
                game.Tap(KeyCode.RightBracket);
                game.Frames(2);
                game.Tap(KeyCode.RightBracket);
                game.Frames(2);
                // A table holding only the entry with place uint.MaxValue gives no points at all.
                GSStatic.inspect_data_ = new[] { new INSPECT_DATA { place = uint.MaxValue } };
                game.Tap(KeyCode.RightBracket);
                game.Frames(2);
                // A bracket the game binds is left to the game.
                padCtrl.instance.key_type_[(int)KeyType.START][1] = (long)KeyCode.RightBracket;
                game.Tap(KeyCode.RightBracket);
                game.Frames(2);
                Assert.Equal(new[] { "That point cannot be reached", "Point, top right", "No points to examine", "Right bracket key is used by the game here" }, Said(game).Skip(1));
            }
        }

        [Fact]
        public void ExamineLabelsShowSealTextAndTheDebugKeysReadAndReloadTheEditableFile()
        {
            // The settings file is written before Game is created, since debug="true" in it is
            // what turns on the F6 and F7 keys used below.
            Game.WritePluginFile("ui-settings.xml", "<accessibility debug=\"true\"/>");
            using (var game = new Game())
            {
                Examine("bg_office", 0);
                // An active seal with id 1 is added to the background's private seal list. While
                // it is active, the notice board is read with the seal's text after its name.
                var note = new GameObject("seal").AddComponent<SpriteRenderer>();
                note.sprite = new Sprite { name = "seal_note" };
                ((List<bgCtrl.SealData>)Game.Get(bgCtrl.instance, "seal_list_")).Add(new bgCtrl.SealData { active = true, sprite_ = note, id_ = 1 });
                game.Frames(4);
                game.Tap(KeyCode.LeftBracket);
                game.Frames(2);
                game.Tap(KeyCode.LeftBracket);
                game.Frames(2);
                // Switching the seal off re-reads the current point without the seal text,
                // although the cursor has not moved.
                bgCtrl.instance.SetSeal(1, false);
                game.Frames(2);
                Assert.Equal(new[] { "Point, top centre", "Notice board: a note says back at noon", "Notice board" }, Said(game).Skip(1));
                game.Tap(KeyCode.RightBracket);
                game.Frames(2);
                game.Tap(KeyCode.F6);
                game.Frames(2);
                // F6 reports the point under the cursor. Location is
                // title:scenario:room:background, here 0:0:1:bg_office. Region is
                // message:place:item:polygon, here 104:4:0 with the rectangle that Region(104, 4,
                // 700, 50, 900, 150) builds.
                Assert.Equal("Point unlisted: Point, top centre. Location 0:0:1:bg_office. Message 104. Region 104:4:0:700,50,900,50,900,150,700,150", Said(game).Last());
                // The labels file names that same location and region. It must carry the hash
                // embedded in the accessibility assembly, or Reload refuses it.
                Game.WritePluginFile("investigation-labels.xml", "<investigationLabels gameAssemblySha256=\"" + AssemblyHash() + "\">" +
                    "<point id=\"shelf\" title=\"0\" scenario=\"0\" room=\"1\" background=\"bg_office\" message=\"104\" place=\"4\" item=\"0\" " +
                    "polygon=\"700,50,900,50,900,150,700,150\" chapter=\"one\" script=\"s1\" symbol=\"SHELF\"><text culture=\"en\">Bookshelf</text></point></investigationLabels>");
                // F7 reloads the file, announces it and re-reads the current point with its new
                // label. F6 then gives the point's id and its chapter / script / symbol location.
                game.Tap(KeyCode.F7);
                game.Frames(2);
                game.Tap(KeyCode.F6);
                game.Frames(2);
                Assert.Equal(new[] { "Investigation labels reloaded", "Bookshelf", "Point shelf: Bookshelf. Location one / s1 / SHELF. Message 104. Region 104:4:0:700,50,900,50,900,150,700,150" },
                    Said(game).Skip(6));
                // With the file deleted, F7 says so, the override is dropped and the point is read
                // by its position again.
                System.IO.File.Delete(System.IO.Path.Combine(Game.PluginDir, "investigation-labels.xml"));
                game.Tap(KeyCode.F7);
                game.Frames(2);
                Assert.Equal(new[] { "No investigation labels file", "Point, top centre" }, Said(game).Skip(9));
            }
        }

        [Fact]
        public void ExamineModeNamesTheSideOfASlidingBackground()
        {
            using (var game = new Game())
            {
                // Here the background slides. The side of the room shown is spoken before what
                // lies under the cursor.
                Examine("bg_hall", 2);
                game.Frames(4);
                Assert.StartsWith("Left side of the room Nothing here", Said(game).Single());
                bgCtrl.instance.StartCoroutine(bgCtrl.instance.CoroutineSlider());
                // Twelve frames let the slide finish. Exactly one new line is spoken, naming the
                // side now shown.
                game.Frames(12);
                Assert.Equal("Right side of the room Nothing here", Said(game).Last());
                Assert.Equal(2, Said(game).Count);
            }
        }

        [Fact]
        public void PsycheLocksSpeakAppearanceBreaksAndTheBannerInOneUtteranceAndForgetThemOnReset()
        {
            using (var game = new Game())
            {
                Scene();
                GSStatic.global_work_.title = TitleId.TITLE_GS2;
                Game.Add<AnimationSystem>();
                // Three locks appear and are spoken as a single count.
                GSPsylock.PsylockDisp_init(3);
                GSPsylock.psylock_move_lock_appear();
                game.Frames(2);
                Assert.StartsWith("Psyche-locks appeared: 3", Said(game).Single());
                // A broken lock and the unlock banner queued in the same frame are joined into one
                // utterance.
                GSPsylock.psylock_move_lock_unlock();
                GSPsylock.psylock_move_unlock_message();
                game.Frames(2);
                Assert.Equal("Lock broken Unlocked!", Said(game).Last());
                // Notices still pending when the game resets are dropped.
                GSPsylock.psylock_move_lock_unlock();
                GSPsylock.Set_Psylock_Mode(11, 0);
                game.Frames(2);
                GSPsylock.psylock_move_lock_unlock();
                // Reset(true) drops the notice queued by the last unlock, so nothing more is
                // spoken, as the final count confirms.
                MessageSystem.Reset(true);
                game.Frames(2);
                // Title 0 has no psyche-locks.
                GSStatic.global_work_.title = TitleId.TITLE_GS1;
                GSPsylock.PsylockDisp_init(2);
                GSPsylock.psylock_move_lock_appear();
                game.Frames(2);
                Assert.Equal(2, Said(game).Count);
            }
        }

        [Fact]
        public void UnnamedPointsSharingAPositionNameGetCoordinates()
        {
            using (var game = new Game())
            {
                Examine("bg_office", 0);
                // Regions 105 and 106 are both unlabelled and both fall in the top left. Each of
                // them gets coordinates to tell them apart, while the desk keeps its label.
                GSStatic.inspect_data_ = new[] { Region(105, 5, 100, 100, 200, 200), Region(106, 6, 300, 100, 400, 200), Region(101, 1, 200, 200, 500, 500),
                    new INSPECT_DATA { place = uint.MaxValue } };
                game.Frames(4);
                foreach (KeyCode key in new[] { KeyCode.RightBracket, KeyCode.RightBracket, KeyCode.RightBracket })
                {
                    game.Tap(key);
                    game.Frames(2);
                }
                Assert.Equal(new[] { "Point, top left, 8 across, 14 up", "Point, top left, 18 across, 14 up", "Desk" }, Said(game).Skip(1));
            }
        }

        [Fact]
        public void PsycheLockNoticesOfTheThirdTitleAndTheirFaults()
        {
            using (var game = new Game())
            {
                Scene();
                GSStatic.global_work_.title = TitleId.TITLE_GS3;
                Game.Add<AnimationSystem>();
                GSPsylock.PsylockDisp_init(2);
                GSPsylock.psylock_move_unlock_message();
                game.Frames(2);
                Assert.StartsWith("Unlocked!", Said(game).Single());
                // A lock count the display cannot show is refused; a banner with no text is a fault, not silence.
                GSPsylock.PsylockDisp_init(0);
                GSPsylock.psylock_move_lock_appear();
                // Under FREE_FLOW the banner has no reviewed text. It is logged and spoken as an
                // unreadable item with flag 0.
                GSStatic.global_work_.language = Language.FREE_FLOW;
                GSPsylock.psylock_move_unlock_message();
                game.Frames(2);
                // Said is not used here because it fails on any logged error, and this test
                // expects two.
                Assert.Contains("Invalid visible lock count", game.Log());
                Assert.Contains("Unreviewed psyche-lock banner: anim109", game.Log());
                Assert.Equal("0\tThis item could not be read.", game.Spoken().Last());
                Assert.Equal(2, game.Spoken().Count);
            }
        }

        [Fact]
        public void TopicHistoryFlagsNewAndUpdatedTopicsPerConversation()
        {
            var history = new Soltaza.Accessibility.Ui.TopicHistory();
            Func<string, bool, Soltaza.Accessibility.Ui.TopicSnapshot> row = (id, read) => new Soltaza.Accessibility.Ui.TopicSnapshot { Identity = id, Read = read };
            var first = new[] { row("a", true) };
            // The first commit of a conversation only records it: it announces nothing and marks
            // no topic updated.
            Assert.False(history.Commit("room", first));
            Assert.False(first[0].Updated);
            var second = new[] { row("a", false), row("b", false) };
            // Topic a was read and is now unread, so it is updated. Topic b is unseen in this
            // room, so Commit returns true, though b itself is not updated.
            Assert.True(history.Commit("room", second));
            Assert.True(second[0].Updated);
            Assert.False(second[1].Updated);
            var third = new[] { row("a", false), row("b", false) };
            // The same topics again give nothing new. Topic a stays updated as long as it stays
            // unread after having been read.
            Assert.False(history.Commit("room", third));
            Assert.True(third[0].Updated);
            var fourth = new[] { row("a", true) };
            // Reading a again clears its flag, and b dropping out of the list is not reported.
            Assert.False(history.Commit("room", fourth));
            Assert.False(fourth[0].Updated);
            // Another conversation id starts its own history, so its first commit is false even
            // with the unseen topic c.
            Assert.False(history.Commit("other room", new[] { row("a", false), row("c", false) }));
            history.Clear();
            // After Clear, room is a first commit again, so z is not announced.
            Assert.False(history.Commit("room", new[] { row("a", false), row("z", false) }));
        }

        [Fact]
        public void FeedbackRepeatsAnEdgeOnlyAfter600MsAndAFocusOnlyWhenItChanges()
        {
            var feedback = new Soltaza.Accessibility.Ui.InvestigationFeedback();
            // Edge(edge, time) is true when the cue should sound. The same edge is held off for
            // 600 ms, so 1599 (599 ms later) is false and 1600 is true.
            Assert.True(feedback.Edge(1, 1000));
            Assert.False(feedback.Edge(1, 1599));
            Assert.True(feedback.Edge(1, 1600));
            // A different edge cues at once. A time earlier than the last one (1000 after 1650) is
            // not held off either.
            Assert.True(feedback.Edge(2, 1650));
            Assert.True(feedback.Edge(2, 1000));
            // Edge 0 is false and clears the remembered edge, so edge 2 at 1020 cues again only 20
            // ms after its last cue.
            Assert.False(feedback.Edge(0, 1010));
            Assert.True(feedback.Edge(2, 1020));
            // Focus cues only when the name or the second value changes. Clear forgets both the
            // focus and the edge.
            Assert.True(feedback.Focus("desk", 1));
            Assert.False(feedback.Focus("desk", 1));
            Assert.True(feedback.Focus("desk", 3));
            feedback.Clear();
            Assert.True(feedback.Focus("desk", 3));
            Assert.True(feedback.Edge(2, 1030));
        }

        [Fact]
        public void EditableLabelFileRefusesWhatItCannotTrustAndKeepsTheLastGoodOverrides()
        {
            // A unique temporary directory keeps runs apart, and the finally block deletes it.
            string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "h8-labels-" + Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(dir);
            try
            {
                // The hash is passed in upper case while the document holds it in lower case, so
                // the comparison ignores case.
                var file = new Soltaza.Accessibility.Ui.InvestigationLabelFile(dir, "ABC123");
                string path = System.IO.Path.Combine(dir, "investigation-labels.xml");
                Func<string, string, string> doc = (root, points) => "<" + root + " gameAssemblySha256=\"abc123\">" + points + "</" + root + ">";
                Func<string, string, string, string> point = (id, attrs, texts) => "<point id=\"" + id + "\" title=\"0\" scenario=\"0\" room=\"1\" background=\"bg\" message=\"7\" place=\"1\" item=\"0\" " +
                    "polygon=\"1,2,3,4,5,6,7,8\" " + attrs + ">" + texts + "</point>";
                const string region = "7:1:0:1,2,3,4,5,6,7,8";
                Assert.False(file.Reload());
                // The French text is only whitespace and counts as no text, so Get for fr is null.
                // Location joins chapter, script and symbol with " / ", leaving a part empty where
                // its attribute is missing.
                System.IO.File.WriteAllText(path, doc("investigationLabels", point("p1", "chapter=\"c\"", "<text culture=\"en\">Shelf</text><text culture=\"fr\"> </text>")));
                Assert.True(file.Reload());
                Assert.Equal("Shelf", file.Get("0:0:1:bg", region, "en"));
                Assert.Null(file.Get("0:0:1:bg", region, "fr"));
                Assert.Equal("p1", file.Number("0:0:1:bg", region));
                Assert.Equal("c /  / ", file.Location("0:0:1:bg", region));
                // Each document breaks one rule. The list covers a wrong hash, a wrong root, one
                // id with two messages, and two ids on one region. It also covers a non-numeric
                // room, a seven-number polygon, an empty background, an unknown culture, a culture
                // given twice, and a text over 1000 characters.
                foreach (string bad in new[] {
                    doc("investigationLabels", point("p1", "", "")).Replace("abc123", "abc124"),
                    doc("labels", point("p1", "", "")),
                    doc("investigationLabels", point("p1", "", "") + point("p1", "", "").Replace("message=\"7\"", "message=\"8\"")),
                    doc("investigationLabels", point("p1", "", "") + point("p2", "", "")),
                    doc("investigationLabels", point("p1", "", "")).Replace("room=\"1\"", "room=\"x\""),
                    doc("investigationLabels", point("p1", "", "")).Replace("1,2,3,4,5,6,7,8", "1,2,3,4,5,6,7"),
                    doc("investigationLabels", point("p1", "", "")).Replace("background=\"bg\"", "background=\"\""),
                    doc("investigationLabels", point("p1", "", "<text culture=\"xx\">Shelf</text>")),
                    doc("investigationLabels", point("p1", "", "<text culture=\"en\">A</text><text culture=\"en\">B</text>")),
                    doc("investigationLabels", point("p1", "", "<text culture=\"en\">" + new string('a', 1001) + "</text>")) })
                {
                    System.IO.File.WriteAllText(path, bad);
                    // A refused document throws InvalidDataException and leaves the last good
                    // overrides in use.
                    Assert.Throws<System.IO.InvalidDataException>(() => file.Reload());
                    Assert.Equal("Shelf", file.Get("0:0:1:bg", region, "en"));
                }
                // Deleting the file makes Reload false and drops the overrides.
                System.IO.File.Delete(path);
                Assert.False(file.Reload());
                Assert.Null(file.Get("0:0:1:bg", region, "en"));
            }
            finally { System.IO.Directory.Delete(dir, true); }
        }

        /// <summary>
        /// Closes the topic list and waits one frame so the close is handled. It then reopens the
        /// list with count topics, whose read and locked flags come from the arrays, which must
        /// hold at least count entries.
        /// </summary>
        private static void Visit(Game game, selectPlateCtrl plates, int count, bool[] read, bool[] locked)
        {
            plates.end();
            game.Frames(1);
            plates.cursor_num_ = count;
            for (int i = 0; i < count; i++) plates.setRead(i, read[i], locked[i]);
            plates.entryCursor(0, selectPlateCtrl.FromEntryRequest.TALK);
            game.Frames(3);
        }

        /// <summary>An examine scene on background sprite bg (number bgNo): a desk, a window, a notice board and an unnamed region; the cursor opens at the centre.</summary>
        private static inspectCtrl Examine(string bg, int bgNo)
        {
            var adv = Scene();
            adv.sub_window_.routine_.r = new RoutineNo { no_0 = 6, no_1 = 2 };
            // Room 1 is the room part of the label location key 0:0:1:bg_office.
            GSStatic.global_work_.Room = 1;
            Game.Add<keyGuideCtrl>();
            var back = Game.Add<bgCtrl>();
            back.bg_no = bgNo;
            ((SpriteRenderer)Game.Get(back, "sprite_renderer_")).sprite = new Sprite { name = bg };
            // The regions in table order are Desk (101), Window (102), Notice board (103) and an
            // unlabelled one (104). Bracket moves follow this order and wrap around.
            GSStatic.inspect_data_ = new[] { Region(101, 1, 200, 200, 500, 500), Region(102, 2, 1300, 150, 1600, 450), Region(103, 3, 800, 600, 1100, 900),
                Region(104, 4, 700, 50, 900, 150), new INSPECT_DATA { place = uint.MaxValue } };
            var inspect = Game.Add<inspectCtrl>();
            inspect.cursor_ = new AssetBundleSprite { sprite_renderer_ = new GameObject("cursor").AddComponent<SpriteRenderer>(),
                sprite_data_ = Enumerable.Range(0, 4).Select(n => new Sprite { name = "cursor_" + n }).ToList() };
            inspect.cursor_.sprite_renderer_.size = new Vector2(64, 64);
            // The coroutine starts here, so callers only step frames before reading the opening
            // line.
            inspect.StartCoroutine(inspect.CoroutinePlay());
            return inspect;
        }

        /// <summary>
        /// Builds a rectangle as a four-corner polygon, clockwise from the top left. Region(104, 4,
        /// 700, 50, 900, 150) gives 700,50,900,50,900,150,700,150, the polygon the F6 report shows.
        /// The ushort casts are unchecked, so values outside 0 to 65535 wrap.
        /// </summary>
        private static INSPECT_DATA Region(uint message, uint place, int left, int top, int right, int bottom)
        {
            return new INSPECT_DATA { message = message, place = place, x0 = (ushort)left, y0 = (ushort)top, x1 = (ushort)right, y1 = (ushort)top,
                x2 = (ushort)right, y2 = (ushort)bottom, x3 = (ushort)left, y3 = (ushort)bottom };
        }

        /// <summary>
        /// Adds the adventure controller plus the fade, pad, system and sound controllers, then
        /// installs a new GlobalWork. Callers set Room or title only after this call, because it
        /// replaces the global work.
        /// </summary>
        private static advCtrl Scene()
        {
            var adv = Game.Add<advCtrl>();
            adv.body = new GameObject("adv-body");
            adv.active = true;
            Game.Add<fadeCtrl>();
            Game.Add<padCtrl>();
            Game.Add<systemCtrl>();
            Game.Add<soundCtrl>();
            GSStatic.global_work_ = new GlobalWork();
            return adv;
        }

        /// <summary>
        /// Reads the hash text embedded in the accessibility assembly and trims it, so a labels
        /// file written by a test passes the hash check.
        /// </summary>
        private static string AssemblyHash()
        {
            using (var stream = typeof(Soltaza.Accessibility.Ui.InvestigationLabels).Assembly.GetManifestResourceStream("Soltaza.Accessibility.GameAssembly.sha256"))
                return new System.IO.StreamReader(stream).ReadToEnd().Trim();
        }

        /// <summary>What reached the Tolk stand-in, without the interrupt flags.</summary>
        private static List<string> Said(Game game)
        {
            // Every read of the speech first fails the test if an error was logged.
            Assert.DoesNotContain("[Error", game.Log());
            // Each line is a flag, a tab and the text, and only the text after the first tab is
            // kept. A line with no tab is kept whole, because IndexOf then gives -1.
            return game.Spoken().Select(l => l.Substring(l.IndexOf('\t') + 1)).ToList(); }

        /// <summary>
        /// Makes one plate per text, each with its own Text component. It passes fill the plate's
        /// index, which is the list count before adding, so callers can set state per plate, such
        /// as active.
        /// </summary>
        private static List<T> Plates<T>(Action<T, Text, int> fill, params string[] texts) where T : new()
        {
            var list = new List<T>();
            foreach (string text in texts)
            {
                var t = new GameObject("plate").AddComponent<Text>();
                t.text = text;
                var plate = new T();
                fill(plate, t, list.Count);
                list.Add(plate);
            }
            return list;
        }
    }
}
