using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Soltaza.Accessibility.Tests
{
    public class InvestigationTests
    {
        [Fact]
        public void CommandMenuSpeaksTheItemWhenInputOpensAndOnEachMove()
        {
            using (var game = new Game())
            {
                Scene();
                var menu = Game.Add<tanteiMenu>();
                Game.Set(menu, "select_list_", Plates<tanteiMenu.SelectPlate>((p, t, i) => { p.text_ = t; p.active = i < 2; }, "Examine", "Move", "Talk"));
                Game.Set(menu, "cursor_num_", 3);
                menu.StartCoroutine(menu.CoroutinePlay(0));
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
                move.StartCoroutine(move.CoroutinePlay(1, 1));
                game.Frames(4);
                Assert.StartsWith("Move to: Hall", Said(game).Single());
                game.Tap(KeyCode.DownArrow);
                game.Frames(2);
                game.Tap(KeyCode.UpArrow);
                game.Frames(2);
                Assert.Equal(new[] { "Lobby", "Hall" }, Said(game).Skip(1));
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
                GSStatic.talk_work_.talk_data_ = new[] {
                    new TALK_DATA { room = 1, pl_id = 4, sw = 1, tag = new byte[] { 1, 2, 3 } },
                    new TALK_DATA { room = 1, pl_id = 5, sw = 1, tag = new byte[] { 10, 11, 12 } },
                    new TALK_DATA { room = 255 } };
                var plates = Game.Add<selectPlateCtrl>();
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

        private static void Visit(Game game, selectPlateCtrl plates, int count, bool[] read, bool[] locked)
        {
            plates.end();
            game.Frames(1);
            plates.cursor_num_ = count;
            for (int i = 0; i < count; i++) plates.setRead(i, read[i], locked[i]);
            plates.entryCursor(0, selectPlateCtrl.FromEntryRequest.TALK);
            game.Frames(3);
        }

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

        /// <summary>What reached the Tolk stand-in, without the interrupt flags.</summary>
        private static List<string> Said(Game game) { return game.Spoken().Select(l => l.Substring(l.IndexOf('\t') + 1)).ToList(); }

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
