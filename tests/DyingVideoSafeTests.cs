using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Xunit.Abstractions;
using Soltaza.Accessibility.Ui;

namespace Soltaza.Accessibility.Tests
{
    public class DyingVideoSafeTests
    {
        private readonly ITestOutputHelper _out;
        public DyingVideoSafeTests(ITestOutputHelper output) { _out = output; }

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
            var points = new List<GSPoint4>();
            for (int i = 0; i < marks; i++)
            {
                float x = 100 + 40 * i;
                points.Add(new GSPoint4(x, 100, x + 10, 100, x + 10, 110, x, 110));
                var mark = new GameObject("mark" + i);
                var sprite = new AssetBundleSprite { sprite_renderer_ = mark.AddComponent<SpriteRenderer>() };
                sprite.sprite_renderer_.sprite = Sprite.Create(Texture2D.whiteTexture, new Rect(0, 0, 4, 4), Vector2.zero);
                game.sprite_list_.Add(new KeyValuePair<GameObject, AssetBundleSprite>(mark, sprite));
            }
            util.converted_point_ = points.ToArray();
            return game;
        }

        private static void DyingState(DyingMessageMiniGame game, int state)
        {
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

        private static string Last(Game game) { List<string> spoken = game.Spoken(); return spoken.Count == 0 ? "" : spoken[spoken.Count - 1]; }

        [Fact]
        public void DyingMessageBrailleBoardMovesPicksPlacesUndoesAndJudgesTheSubmission()
        {
            Language saved = GSStatic.global_work_.language;
            GSStatic.global_work_.language = Language.UKBraille;
            try
            {
                using (var game = new Game())
                {
                    var board = DyingScene(5, out var util);
                    board.StartDyingMessage(); DyingState(board, 2); game.Frames(2);
                    Assert.Equal("0\tSpell the message: place the marks as dots in braille cells. Move with Left arrow key, Right arrow key, "
                        + "Up arrow key and Down arrow key. Enter key picks up or places a mark. Mark 1 free.", Last(game));
                    BoardKey(game, util, KeyCode.DownArrow);
                    Assert.Equal("0\tMark 2 free.", Last(game));
                    BoardKey(game, util, KeyCode.Return);
                    Assert.Equal("0\tPicked up mark 2. Cell 1, dot 1 empty Holding mark 2.", Last(game));
                    BoardKey(game, util, KeyCode.LeftArrow);
                    Assert.Equal("0\tEdge Cell 1, dot 1 empty Holding mark 2.", Last(game));
                    Assert.Equal(new[] { "oneshot:se42", "oneshot:se52", "oneshot:se53" }, StandInPlayer.Sounds);
                    BoardKey(game, util, KeyCode.Escape);
                    Assert.Equal("0\tMark put back. Cell 1, dot 1 empty", Last(game));
                    BoardKey(game, util, KeyCode.Escape);
                    Assert.Equal("0\tNothing to undo. Cell 1, dot 1 empty", Last(game));
                    BoardKey(game, util, KeyCode.RightArrow); BoardKey(game, util, KeyCode.RightArrow);
                    Assert.Equal("0\tMark 1 free.", Last(game));
                    BoardKey(game, util, KeyCode.Return); BoardKey(game, util, KeyCode.Return);
                    Assert.Equal("0\tMark placed. Cell 1, dot 4 filled", Last(game));
                    game.Tap(KeyCode.F2); game.Frames(1);
                    Assert.Equal("0\tCell 1: 4. Cell 1, dot 4 filled", Last(game));
                    // A single dot four spells nothing in UK braille: the plug-in judges the submission, not the game.
                    DyingState(board, 3);
                    Assert.False((bool)Game.Call(board, "_checkDieMessage", Language.UKBraille));
                    DyingState(board, 2);
                    BoardKey(game, util, KeyCode.Escape);
                    Assert.Equal("0\tLast placement undone. Cell 1, dot 4 empty", Last(game));
                    var editor = (DyingMessageState)Game.Get(UiRuntime.Current.DyingMessage, "_editor");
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
                var view = (DyingMessageView)Game.Get(UiRuntime.Current.DyingMessage, "_view");
                Assert.True(view.Visible);
                var options = Game.Add<optionCtrl>();
                options.Init(); options.is_open = true;
                Assert.False(view.Visible);
                int count = game.Spoken().Count;
                BoardKey(game, util, KeyCode.DownArrow);
                Assert.DoesNotContain(game.Spoken().Skip(count), l => l.Contains("Mark"));
                options.Close(); game.Frames(2);
                Assert.True(view.Visible);
                Assert.Equal("0\tMark 1 free.", Last(game));
            }
        }

        [Fact]
        public void DyingMessageNativeBoardReadsTheMarkTheLineStartTheLinesAndTheEdge()
        {
            Game.WritePluginFile("accessibility.xml", "<accessibilityPreferences guides=\"1\" interruptions=\"1\" puzzleAdaptation=\"false\"/>");
            using (var game = new Game())
            {
                var board = DyingScene(3, out var util);
                board.StartDyingMessage(); DyingState(board, 2); game.Frames(2);
                Assert.Equal("0\tJoin the marks on the board to spell the message. Move with Left arrow key, Right arrow key, Up arrow key "
                    + "and Down arrow key. Enter key picks up or places a mark. No mark.", Last(game));
                util.cursor.cursor_position = new Vector3(81, 105, 0);
                padCtrl.instance.axis_pos_L = new Vector2(1, 0);
                util.body_die_message(); game.Frames(2);
                util.body_die_message(); game.Frames(2);
                Assert.Equal("0\tMark 1 0 lines drawn.", Last(game));
                padCtrl.instance.axis_pos_L = Vector2.zero;
                BoardKey(game, util, KeyCode.Return);
                Assert.Equal("0\tMark 1 Line starts at mark 1. 0 lines drawn.", Last(game));
                util.cursor.cursor_position = new Vector3(4, 105, 0);
                padCtrl.instance.axis_pos_L = new Vector2(-1, 0);
                BoardKey(game, util, KeyCode.LeftArrow);
                Assert.Equal("0\tNo mark. Line starts at mark 1. 0 lines drawn. Edge", Last(game));
                Assert.Equal(new[] { "oneshot:se53" }, StandInPlayer.Sounds);
            }
        }
    }
}
