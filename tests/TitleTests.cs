/*
 * Runs the title screen's accessibility hooks inside a Game harness and checks the exact lines
 * sent to speech. Each line is a number, a tab, then the text. Each test writes the preferences
 * file first when it needs one, then builds the page after the pad and system singletons. It then
 * drives the page with key taps, explicit frames or direct calls. Reads are often deferred by a
 * frame or batched in real time, so the tests step frames, or poll with Next, before asserting.
 * The first-run tests also read back the saved accessibility.xml and reuse it, or block its write,
 * to check what survives a new Game.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Soltaza.Accessibility.Ui;
using UnityEngine;
using Xunit;

namespace Soltaza.Accessibility.Tests
{
    /// <summary>Title screen: title menu, start prompt, loading status and the first-run introduction.</summary>
    public class TitleTests
    {
        /// <summary>
        /// Read with the first item of the title list. The first showing in a run appends
        /// Navigation; a rebuilt list reads Header alone, as the later assertions show.
        /// </summary>
        private const string Header = "Lantern Harbor Trilogy New Game Stand-in content for testing only.";
        private const string Navigation = " Move with Up arrow key、Down arrow key, choose with Enter key.";
        /// <summary>
        /// The first-run dialog as one spoken line, title, body and its OK button together, read in
        /// place of the menu until firstRunCompleted is saved.
        /// </summary>
        private const string Introduction = "0\tAccessibility This game speaks through your screen reader. Press F1 at any time for help on the current screen. Accessibility options are in the settings menu. OK";

        [Fact]
        public void TitleMenuSpeaksHeaderThenMovesInterruptingThenExitPanelAndAgainAfterRebuild()
        {
            // With interruptions set to 0, the header line carries the 0 prefix and every cursor
            // move carries 1.
            Preferences(interruptions: 0);
            using (var game = new Game())
            {
                mainTitleCtrl title = Scene<mainTitleCtrl>();
                title.Init();
                // Next returns only the first line spoken after the call, so each assertion pins
                // exactly the line one key produced.
                Assert.Equal("0\t" + Header + Navigation, Next(game));
                game.Tap(KeyCode.DownArrow);
                Assert.Equal("1\tContinue", Next(game));
                game.Tap(KeyCode.DownArrow);
                Assert.Equal("1\tSettings", Next(game));
                game.Tap(KeyCode.DownArrow);
                Assert.Equal("1\tQuit", Next(game));
                // Enter on Quit opens the exit panel, read as its question plus the focused No;
                // Escape closes it and the focus on Quit is read with the header and body text
                // around it.
                game.Tap(KeyCode.Return);
                Assert.Equal("1\tLeave the game? No", Next(game));
                game.Tap(KeyCode.Escape);
                Assert.Equal("1\tLantern Harbor Trilogy Quit Stand-in content for testing only.", Next(game));
                // The list is rebuilt: the first item is read with the header again (the key hint once per run).
                title.Init();
                Assert.Equal("0\t" + Header, Next(game));
                // Null means nothing more came within two seconds: the rebuild reads once and is
                // not followed by a duplicate.
                Assert.Null(Next(game));
            }
        }

        [Fact]
        public void TitleMenuIsSilentUnderOptionsSaveLoadAndOwnedMessageBoxAndNeverRepeatsAnItem()
        {
            // With interruptions set to 1, cursor moves are spoken with the 0 prefix, as the later
            // Quit and Continue lines show.
            Preferences(interruptions: 1);
            using (var game = new Game())
            {
                mainTitleCtrl title = Scene<mainTitleCtrl>();
                title.Init();
                // Three frames let the deferred first read land, so heard already counts it.
                game.Frames(3);
                int heard = game.Spoken().Count;
                optionCtrl options = Game.Add<optionCtrl>();
                // The cursor still moves under the options and save/load panels, from New Game to
                // Continue to Settings; only speech is held back while is_open is true.
                options.is_open = true;
                game.Tap(KeyCode.DownArrow);
                options.is_open = false;
                SaveLoadUICtrl save = Game.Add<SaveLoadUICtrl>();
                save.is_open = true;
                game.Tap(KeyCode.DownArrow);
                save.is_open = false;
                Assert.Equal(heard, game.Spoken().Count);
                // A visible box the title did not see opening does not block; one opened by the game does until it goes.
                messageBoxCtrl box = Game.Add<messageBoxCtrl>();
                // The body is shown directly rather than through OpenWindow, so the title never
                // saw this box open.
                box.body_.SetActive(true);
                game.Tap(KeyCode.DownArrow);
                Assert.Equal("0\tQuit", game.Spoken().Last());
                // OpenWindow blocks speech: this Down wraps the cursor from Quit to New Game
                // silently, and heard + 1 counts only the Quit line.
                box.OpenWindow();
                game.Tap(KeyCode.DownArrow);
                Assert.Equal(heard + 1, game.Spoken().Count);
                // Once the box is inactive the next Down reads Continue, which proves the silent
                // move above did happen.
                box.active = false;
                game.Tap(KeyCode.DownArrow);
                Assert.Equal("0\tContinue", game.Spoken().Last());
                // The same item committed again is not read until the list is rebuilt and shown.
                UiRuntime.Current.Title.Focus(title.select_plate_, 1);
                Assert.Equal(heard + 2, game.Spoken().Count);
                // Rebuilding with MainChoices and showing the cursor on index 1 resets the repeat
                // guard, so Continue is read again framed by the header and body text.
                title.select_plate_.mainTitleInit(mainTitleCtrl.MainChoices);
                title.select_plate_.playCursor(1);
                game.Frames(2);
                Assert.Equal("0\tLantern Harbor Trilogy Continue Stand-in content for testing only.", game.Spoken().Last());
                Assert.DoesNotContain("read_failed", game.Log());
            }
        }

        [Fact]
        public void StartPromptNamesTheKeyAFrameLaterAgainOnIconChangeAndUnavailableOnce()
        {
            using (var game = new Game())
            {
                // Play alone says nothing; the prompt is read on the following frame.
                startCtrl start = Scene<startCtrl>();
                start.Play();
                Assert.Empty(game.Spoken());
                game.Frames(1);
                Assert.Equal(new[] { "0\tPress Space bar to begin" }, game.Spoken());
                // Changing the key icon re-reads the prompt at once with the new key's name.
                start.key_icon_.iconSet(KeyCode.Return, 0);
                Assert.Equal("0\tPress Enter key to begin", game.Spoken().Last());
                textKeyIconCtrl.KeyIcon pad = start.key_icon_.key_icon[0];
                // Switching the slot to a pad sprite and marking it active re-reads the prompt
                // with the pad button's name.
                pad.icon.load("/menu/common/", "symbol_xbox", false);
                pad.icon.spriteNo(4);
                pad.icon_active_ = true;
                Assert.Equal("0\tPress Menu button to begin", game.Spoken().Last());
                // B and C have no spoken name, and two unnamed keys in a row produce only one
                // unavailable line, as the full list on the next assertion shows.
                start.key_icon_.iconSet(KeyCode.B, 0);
                start.key_icon_.iconSet(KeyCode.C, 0);
                Assert.Equal(new[] { "0\tPress Space bar to begin", "0\tPress Enter key to begin", "0\tPress Menu button to begin", "0\tStart prompt unavailable." }, game.Spoken());
                // A nameable key again ends the unavailable state and reads normally.
                start.key_icon_.iconSet(KeyCode.Space, 0);
                Assert.Equal("0\tPress Space bar to begin", game.Spoken().Last());
            }
        }

        [Fact]
        public void StartPromptReadsOncePerShowingAndNeedsTheKeySlot()
        {
            using (var game = new Game())
            {
                startCtrl start = Scene<startCtrl>();
                start.Play();
                // Setting the same template twice and setting the key already shown, all in one
                // showing, still give one read in total.
                start.keyIconSet(startCtrl.PromptTemplate);
                game.Frames(2);
                start.keyIconSet(startCtrl.PromptTemplate);
                start.key_icon_.iconSet(KeyCode.Space, 0);
                game.Frames(2);
                Assert.Single(game.Spoken());
                // A hidden prompt is dropped: the deferred read finds nothing to say.
                start.keyIconSet(startCtrl.PromptTemplate);
                start.push_active = false;
                game.Frames(2);
                Assert.Single(game.Spoken());
                // Ending the page forgets it, so the next showing reads again.
                start.End();
                start.Play();
                game.Frames(1);
                Assert.Equal(2, game.Spoken().Count);
                // A template without the key slot cannot be read, so the unavailable line replaces
                // the prompt.
                start.keyIconSet("Press to begin");
                game.Frames(1);
                Assert.Equal("0\tStart prompt unavailable.", game.Spoken().Last());
            }
        }

        [Fact]
        public void LoadingTextIsReadOncePerRequestOfTheRequestedIndicator()
        {
            using (var game = new Game())
            {
                // Two indicators share the requests: the read is driven by whichever becomes
                // active next, and its text comes from the type passed to play.
                loadingCtrl loading = Scene<loadingCtrl>(), other = Game.Add<loadingCtrl>();
                loading.play(loadingCtrl.Type.LOADING);
                loading.active = true;
                Assert.Equal(new[] { "0\tLoading…" }, game.Spoken());
                // SAVING is requested on the first indicator but read when the second one turns
                // active, so the read follows the request, not the instance.
                loading.play(loadingCtrl.Type.SAVING);
                other.active = true;
                Assert.Equal(new[] { "0\tLoading…", "0\tSaving…" }, game.Spoken());
                // A request whose text is hidden is not read, and not retried when shown again.
                loading.text_.gameObject.SetActive(false);
                loading.play(loadingCtrl.Type.LOADING);
                loading.text_.gameObject.SetActive(true);
                loading.active = true;
                // Still two lines: the hidden LOADING request was consumed without speech.
                Assert.Equal(2, game.Spoken().Count);
            }
        }

        [Fact]
        public void FirstRunIntroductionIsReadBlocksHotkeysAndOnceDecidedNeverReturns()
        {
            // Kept so the second Game can start from the same saved decision.
            string saved;
            using (var game = new Game())
            {
                mainTitleCtrl title = Scene<mainTitleCtrl>();
                title.Init();
                game.Frames(3);
                // The introduction is read in place of the menu.
                Assert.Equal(new[] { Introduction }, game.Spoken());
                // Ctrl+PageUp is ignored while the introduction is up, so nothing is added.
                game.Tap(KeyCode.LeftControl, KeyCode.PageUp);
                Assert.Single(game.Spoken());
                // Enter on OK closes the dialog; two frames later the menu is read with its key
                // hint, and the decision is written to accessibility.xml.
                game.Tap(KeyCode.Return);
                game.Frames(2);
                Assert.Equal("0\t" + Header + Navigation, game.Spoken().Last());
                saved = File.ReadAllText(Path.Combine(Game.PluginDir, "accessibility.xml"));
                Assert.Contains("firstRunCompleted=\"True\"", saved);
                // After the decision, Ctrl+PageUp replays the introduction on request.
                game.Tap(KeyCode.LeftControl, KeyCode.PageUp);
                Assert.Equal(new[] { Introduction, "0\t" + Header + Navigation, Introduction }, game.Spoken());
                title.End();
                // Re-entering the title reads the header without the key hint, and the
                // introduction is not shown again, leaving four lines in total.
                title.Init();
                game.Frames(3);
                Assert.Equal("0\t" + Header, game.Spoken().Last());
                Assert.Equal(4, game.Spoken().Count);
            }
            // Restores the saved file before a fresh Game, so that run starts with
            // firstRunCompleted already true and goes straight to the menu.
            Game.WritePluginFile("accessibility.xml", saved);
            using (var game = new Game())
            {
                Scene<mainTitleCtrl>().Init();
                game.Frames(3);
                Assert.Equal(new[] { "0\t" + Header + Navigation }, game.Spoken());
            }
        }

        [Fact]
        public void FirstRunIntroductionReturnsUntilItsDecisionIsSaved()
        {
            // A directory occupying accessibility.xml.new makes the save fail, as the assertions
            // below show; the finally removes it even if an assertion throws.
            string blocker = Path.Combine(Game.PluginDir, "accessibility.xml.new");
            Directory.CreateDirectory(blocker);
            try
            {
                using (var game = new Game())
                {
                    mainTitleCtrl title = Scene<mainTitleCtrl>();
                    title.Init();
                    game.Frames(3);
                    // Leaving the title while the dialog is up cancels it; the next title shows it again.
                    title.End();
                    title.Init();
                    game.Frames(3);
                    Assert.Equal(new[] { Introduction, Introduction }, game.Spoken());
                    game.Tap(KeyCode.Return);
                    game.Frames(2);
                    // The failure is spoken, and no preferences file exists afterwards.
                    Assert.Contains("0\tCould not save the accessibility settings.", game.Spoken());
                    Assert.False(File.Exists(Path.Combine(Game.PluginDir, "accessibility.xml")));
                    title.End();
                    title.Init();
                    game.Frames(3);
                    // Because the decision never reached disk, the next title shows the
                    // introduction again.
                    Assert.Equal(Introduction, game.Spoken().Last());
                }
            }
            finally { Directory.Delete(blocker, true); }
        }

        /// <summary>The preferences file of a player who has seen the introduction.</summary>
        private static void Preferences(int interruptions)
        {
            // Written before a Game is created, so it is read at startup; firstRunCompleted keeps
            // the introduction out of the way of the menu tests.
            Game.WritePluginFile("accessibility.xml", "<accessibilityPreferences guides=\"1\" interruptions=\"" + interruptions + "\" firstRunCompleted=\"True\"/>");
        }

        /// <summary>The game singletons the title hooks read, then the page.</summary>
        private static T Scene<T>() where T : Component
        {
            // Added before the page because the title hooks read these singletons.
            Game.Add<padCtrl>();
            Game.Add<systemCtrl>();
            return Game.Add<T>();
        }

        /// <summary>Runs frames until a new line is spoken (batched speech waits real time), or null after two seconds.</summary>
        private static string Next(Game game)
        {
            int count = game.Spoken().Count;
            // Sleeps 10 ms between frames, because batched speech is released by real time, not by
            // frame count.
            for (DateTime end = DateTime.UtcNow.AddSeconds(2); DateTime.UtcNow < end; Thread.Sleep(10))
            {
                game.Frames(1);
                var lines = game.Spoken();
                if (lines.Count > count) return lines[count];
            }
            return null;
        }
    }
}
