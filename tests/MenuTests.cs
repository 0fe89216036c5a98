/*
 * Checks what the screen reader layer says for menus, dialogs, settings, the save screen, credits,
 * the gallery and key guides. Each test adds the controllers it needs through Game and drives them
 * with method calls, key taps and frame steps. It then compares game.Spoken(), where each line is
 * an interrupt flag, a tab and the text. The settings tests share OpenSettings. The accessibility
 * category is a tenth category added to the settings screen and removed again on quit. Control
 * guides follow the Guides preference, once per run unless a preferences file or a settings change
 * says otherwise.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Soltaza.Accessibility.Tests
{
    public class MenuTests
    {
        /// <summary>
        /// Adds a component on its own object and parents it under parent without keeping its world
        /// position. Code that looks up the hierarchy, such as a plate looking for its confirmation
        /// header, then finds that parent.
        /// </summary>
        private static T Under<T>(Component parent) where T : Component
        {
            T child = Game.Add<T>();
            child.transform.SetParent(parent.transform, false);
            return child;
        }

        [Fact]
        public void PlateSpeaksHeaderFirstThenOnlyTheEntry()
        {
            using (var game = new Game())
            {
                Game.Add<padCtrl>();
                var prior = Game.Add<SavePriorConfirmation>();
                // Placed under SavePriorConfirmation, the plate speaks the confirmation text
                // before its first entry only.
                var plate = Under<titleSelectPlate>(prior);
                plate.mainTitleInit(new[] { "Continue", "Back" });
                plate.playCursor(0);
                game.Frames(4);
                game.Tap(KeyCode.DownArrow);
                game.Frames(2);
                Assert.Equal(new[] { "0\tProgress since your last save will be lost. Continue anyway? Continue", "0\tBack" }, game.Spoken());
            }
        }

        [Fact]
        public void GeneralListSpeaksTheEntryUnderTheCursor()
        {
            using (var game = new Game())
            {
                var list = Game.Add<GeneralSelectPlateCtrl>();
                // The third entry is empty, so the second Down adds no line.
                foreach (string s in new[] { "First", "Second", "" })
                {
                    list.select_list_.Add(new GeneralSelectPlateCtrl.SelectItem { text_ = Under<Text>(list) });
                    list.select_list_.Last().text_.text = s;
                }
                list.playCursor(0);
                game.Frames(3);
                game.Tap(KeyCode.DownArrow);
                game.Frames(2);
                game.Tap(KeyCode.DownArrow);
                game.Frames(2);
                Assert.Equal(new[] { "0\tFirst", "0\tSecond" }, game.Spoken());
            }
        }

        [Fact]
        public void SeriesScenarioAndChapterChoicesSpeakImageTextTitleAndArtwork()
        {
            using (var game = new Game())
            {
                var series = Game.Add<seriesTitleSelectCtrl>();
                series.changeTitle(1);
                game.Frames(2);
                series.StartCoroutine(series.CoroutineSlideMove(1));
                game.Frames(4);
                series.decide();
                series.changeTitle(0);
                game.Frames(2);
                Game.Add<titleCtrlRoot>();
                var scenario = Game.Add<scenarioSelectCtrl>();
                scenario.titlePosSet(0);
                game.Frames(2);
                var chapter = Game.Add<ChapterJumpInMenuCtrl>();
                chapter.EpisodeDispRefresh(1);
                game.Frames(2);
                // The series selector gives two lines and the scenario and chapter choices one
                // each. An episode line has its title, then the picture description and any text
                // seen in the picture.
                Assert.Equal(new[] { "0\tPaper Courthouse Cases", "0\tGlass Bell Cases",
                    "0\tEpisode 1 The Second Lantern Picture: A lighthouse at dusk with a second lantern burning in a window below the lamp. Text in the picture: HARBOR LIGHT KEEP OUT",
                    "0\tEpisode 2 Ink on the Pier Picture: A wooden pier at night, a spilled bottle of ink beside a coil of rope." }, game.Spoken());
            }
        }

        [Fact]
        public void MessageBoxAndConfirmDialogAreSpokenOnce()
        {
            using (var game = new Game())
            {
                Game.Add<padCtrl>();
                var box = Game.Add<messageBoxCtrl>();
                // The empty second line adds nothing to the box text.
                box.SetText(new[] { "The game was saved.", "" });
                box.OpenWindow();
                game.Frames(3);
                // In the select window, the question and the first choice form one utterance, and
                // Down then reads only No.
                box.CloseWindow();
                box.SetText(new[] { "Quit the game?" });
                box.OpenWindowSelect();
                box.select_plate_.playCursor(0);
                game.Frames(4);
                game.Tap(KeyCode.DownArrow);
                game.Frames(3);
                var dialog = Game.Add<ConfirmDialog>();
                // Moving the dialog cursor before Show says nothing, and Direction.NONE after Show
                // says nothing.
                dialog.UpdateCursor(ConfirmDialog.Direction.RIGHT);
                game.Frames(2);
                dialog.Show("Delete this slot?");
                game.Frames(2);
                dialog.UpdateCursor(ConfirmDialog.Direction.RIGHT);
                game.Frames(2);
                dialog.UpdateCursor(ConfirmDialog.Direction.NONE);
                game.Frames(2);
                Assert.Equal(new[] { "0\tThe game was saved.", "0\tQuit the game? Yes", "0\tNo", "0\tDelete this slot? Yes", "0\tNo" }, game.Spoken());
            }
        }

        [Fact]
        public void StartupDialogsSpeakReleaseNoteAndTermsWithChoice()
        {
            using (var game = new Game())
            {
                // The release note is spoken with its OK button when it appears.
                Game.Add<DialogReleaseNoteCtrl>();
                game.Frames(2);
                var terms = Game.Add<DialogTermsOfServiceCtrl>();
                terms.message_text_ = Under<Text>(terms);
                terms.message_text_.text = "Please accept the terms.";
                foreach (string s in new[] { "Accept", "Decline" })
                {
                    var item = new DialogTermsOfServiceCtrl.SelectItem { text_ = Under<Text>(terms) };
                    item.text_.text = s;
                    terms.select_list_.Add(item);
                }
                terms.playCursor();
                game.Frames(2);
                game.Tap(KeyCode.RightArrow);
                game.Frames(2);
                Assert.Equal(new[] { "0\tWhat's new This version brings small fixes. OK", "0\tPlease accept the terms. Accept", "0\tDecline" }, game.Spoken());
            }
        }
            /// <summary>
            /// Adds the controllers the settings screen needs and writes the private current_cat
            /// before Open, so the screen opens on that category. Two frames are then stepped so
            /// its opening line is spoken.
            /// </summary>
            private static optionCtrl OpenSettings(Game game, optionCtrl.Category category)
        {
            Game.Add<padCtrl>(); Game.Add<mainCtrl>(); Game.Add<soundCtrl>();
            var options = Game.Add<optionCtrl>();
            Game.Set(options, "current_cat", category);
            options.Open();
            game.Frames(2);
            return options;
        }

        [Fact]
        public void SettingsSpeakItemValueCategoryAndKeyCapture()
        {
            using (var game = new Game())
            {
                var options = OpenSettings(game, optionCtrl.Category.GAME);
                // Down reads the next row with its description, Right reads only the new value,
                // and Escape steps out to the group. The group is read with its number and how to
                // open it. The control guide follows only the first line, since guides are once
                // per run by default.
                game.Tap(KeyCode.DownArrow);
                game.Frames(2);
                game.Tap(KeyCode.RightArrow);
                game.Frames(2);
                game.Tap(KeyCode.Escape);
                game.Frames(2);
                // Into the group's rows and back: the group is spoken again on each return.
                game.Tap(KeyCode.Return);
                game.Frames(2);
                game.Tap(KeyCode.Escape);
                game.Frames(2);
                game.Tap(KeyCode.DownArrow);
                game.Frames(2);
                options.Close();
                // Reopening on the keyboard category reads the key binding as the row's value.
                Game.Set(options, "current_cat", optionCtrl.Category.KEYBOARD);
                options.Open();
                game.Frames(2);
                game.Tap(KeyCode.Return);
                game.Frames(2);
                // The first available keyboard item is a key binding row, taken from the private
                // list of items on screen.
                var key = (optionKeyConfigButton)((List<optionItem>)Game.Get(options, "available_option_"))[0];
                // The description is read on entering the row. A captured Space is read as Space
                // bar, and after the input phase is set, the change to B is reported as an item
                // that could not be read.
                key.ChangeKeyConfig(KeyCode.Space);
                game.Frames(2);
                key.button_.SetInputFase(true);
                game.Frames(2);
                key.ChangeKeyConfig(KeyCode.B);
                game.Frames(2);
                Assert.Equal(new[] {
                    "0\tSetting 1 Normal Adjusts setting 1. Press A key to restore the default. Decide Enter key Back Escape key",
                    "0\tSetting 2 Read text only Adjusts setting 2.", "0\tAll text",
                    "0\tGame Settings group 1. Press Enter key to open the group.",
                    "0\tSetting 1 Normal Adjusts setting 1. Press A key to restore the default.",
                    "0\tGame Settings group 1. Press Enter key to open the group.", "0\tText Settings group 2.",
                    "0\tSetting 21 Enter key Adjusts setting 21.", "0\tAdjusts setting 21.", "0\tSpace bar",
                    "0\tAdjusts setting 21.", "0\tThis item could not be read." }, game.Spoken());
            }
        }

        [Fact]
        public void AccessibilityCategoryCyclesSavesAndIsRemovedOnQuit()
        {
            // A directory with the name of the temporary save file makes a preferences save fail.
            // The value change made while it exists is spoken as an unreadable item.
            string blocker = System.IO.Path.Combine(Game.PluginDir, "accessibility.xml.new");
            using (var game = new Game())
            {
                // Category 9 is the accessibility category added to the settings screen.
                var options = OpenSettings(game, (optionCtrl.Category)9);
                game.Tap(KeyCode.Escape);
                game.Frames(2);
                game.Tap(KeyCode.Return);
                game.Frames(2);
                // Right moves Control guides from Once per run to Every time and writes guides="2"
                // to the preferences file at once.
                game.Tap(KeyCode.RightArrow);
                game.Frames(2);
                Assert.Contains("guides=\"2\"", System.IO.File.ReadAllText(System.IO.Path.Combine(Game.PluginDir, "accessibility.xml")));
                game.Tap(KeyCode.DownArrow);
                game.Frames(2);
                game.Tap(KeyCode.DownArrow);
                game.Frames(2);
                System.IO.Directory.CreateDirectory(blocker);
                try { game.Tap(KeyCode.RightArrow); game.Frames(2); }
                finally { System.IO.Directory.Delete(blocker); }
                game.Tap(KeyCode.UpArrow);
                game.Frames(2);
                game.Tap(KeyCode.RightArrow);
                // Frames are stepped with real time passing between them. After Key presses
                // interrupt is chosen, the next line carries flag 1.
                for (int i = 0; i < 30; i++) { System.Threading.Thread.Sleep(20); game.Frames(1); }
                game.Tap(KeyCode.DownArrow);
                for (int i = 0; i < 30; i++) { System.Threading.Thread.Sleep(20); game.Frames(1); }
                Assert.Equal(new[] {
                    "0\tControl guides Once per run When control guides are spoken. Decide Enter key Back Escape key",
                    "0\tAccessibility Screen reader options.", "0\tControl guides Once per run When control guides are spoken.",
                    "0\tEvery time Decide Enter key Back Escape key",
                    "0\tInterruptions Screen reader decides Whether new speech interrupts the current speech.",
                    "0\tPuzzle adaptation On Adapts puzzles that need sight for screen reader users.",
                    "0\tThis item could not be read.",
                    "0\tInterruptions Screen reader decides Whether new speech interrupts the current speech.",
                    "0\tKey presses interrupt Decide Enter key Back Escape key",
                    "1\tPuzzle adaptation On Adapts puzzles that need sight for screen reader users." }, game.Spoken());
                // Quit restores the settings screen: the item list goes back to
                // optionCtrl.ItemCount, and both category lists go back to nine.
                game.Quit();
                Assert.Equal(optionCtrl.ItemCount, options.option_item_.Count);
                Assert.Equal(9, options.categoryItem.Count);
                Assert.Equal(9, ((optionCtrl.Category[][])Game.Get(typeof(optionCtrl), "useCats"))[0].Length);
            }
        }

        [Fact]
        public void SaveScreenSpeaksSlotsStatusAndWhatIsUnderneathOnClose()
        {
            using (var game = new Game())
            {
                // Settings are opened first, so the save screen opens over them, and closing it
                // re-reads the settings row underneath.
                OpenSettings(game, optionCtrl.Category.OTHER);
                var save = Game.Add<SaveLoadUICtrl>();
                save.Open(SaveLoadUICtrl.SlotType.LOAD);
                game.Frames(2);
                // Cursor 1 is the second slot, which is empty.
                save.UpdateCursorPosition(1);
                game.Frames(2);
                // The loading window is announced, and closing it re-reads the slot under the
                // cursor.
                save.save_window_.Open(false);
                save.save_window_.LoadingPlay();
                game.Frames(2);
                save.save_window_.CloseWindow();
                game.Frames(2);
                save.Close();
                game.Frames(2);
                Assert.Equal(new[] {
                    "0\tSetting 37 Save Adjusts setting 37. Decide Enter key Back Escape key",
                    "0\tSlot 1 Lantern Harbor Cases Episode 1: The Second Lantern Trial, day 1 12:40", "0\tSlot 2 No data",
                    "0\tLoading. Please wait.", "0\tSlot 2 No data", "0\tSetting 37 Save Adjusts setting 37." }, game.Spoken());
            }
        }

        [Fact]
        public void CreditsAreReadOnceWhenTheirGuideShows()
        {
            using (var game = new Game())
            {
                // The credits controller is added before settings open. Its text is spoken only
                // when its key guide becomes active, and that guide follows it.
                var credits = Game.Add<creditCtrl>();
                OpenSettings(game, optionCtrl.Category.OTHER);
                game.Tap(KeyCode.DownArrow);
                game.Frames(2);
                game.Tap(KeyCode.Return);
                game.Frames(2);
                credits.key_guide_.ActiveTouch();
                game.Frames(2);
                // Ending the credits re-reads the settings row that opened them.
                credits.End();
                game.Frames(2);
                Assert.Equal(new[] {
                    "0\tSetting 37 Save Adjusts setting 37. Decide Enter key Back Escape key", "0\tSetting 38 Show credits Adjusts setting 38.",
                    "0\tCredits Stand-in Staff Story: Pat Example Pictures: Sam Sample Music: Lee Placeholder Thank you for playing.",
                    "0\tClose Escape key", "0\tSetting 38 Show credits Adjusts setting 38." }, game.Spoken());
            }
        }

        [Fact]
        public void EveryTimeGuidesAreSpokenAgainOnReenteringTheTitleSettingsAndCredits()
        {
            // The preferences file sets guides to Every time before the Game starts, so each guide
            // repeats on every entry.
            Game.WritePluginFile("accessibility.xml", "<accessibilityPreferences guides=\"2\" interruptions=\"1\" firstRunCompleted=\"True\"/>");
            using (var game = new Game())
            {
                Game.Add<padCtrl>(); Game.Add<systemCtrl>();
                var title = Game.Add<mainTitleCtrl>();
                // Entering the title twice speaks its guide twice.
                for (int i = 0; i < 2; i++) { title.Init(); game.Frames(3); title.End(); }
                var credits = Game.Add<creditCtrl>();
                var options = OpenSettings(game, optionCtrl.Category.OTHER);
                options.Close();
                options.Open();
                game.Frames(2);
                game.Tap(KeyCode.DownArrow);
                // Entering the credits twice gives the Close guide twice.
                for (int i = 0; i < 2; i++) { game.Tap(KeyCode.Return); game.Frames(2); credits.End(); game.Frames(2); }
                List<string> said = game.Spoken();
                Assert.Equal(2, said.Count(l => l.EndsWith("Move with Up arrow key、Down arrow key, choose with Enter key.")));
                Assert.Equal(2, said.Count(l => l.StartsWith("0\tSetting 37 Save") && l.EndsWith("Decide Enter key Back Escape key")));
                Assert.Equal(2, said.Count(l => l == "0\tClose Escape key"));
            }
        }

        [Fact]
        public void GallerySpeaksShellOrchestraArtLibraryAndActionStudio()
        {
            using (var game = new Game())
            {
                var shell = Game.Add<GalleryCtrl>();
                shell.IsExecuting = true;
                shell.SelectItem(1);
                var orchestra = Under<GalleryOrchestraCtrl>(shell);
                orchestra.m_IsExecuting = true;
                orchestra.IsInit = true;
                game.Frames(2);
                orchestra.SelectSong(1);
                orchestra.UpdatePlayMode(GalleryOrchestraCtrl.PlayMode.SHUFFLE);
                orchestra.ToggleSettingBgmModeIfNeeded();
                orchestra.SetInformationSongText();
                game.Frames(2);
                var kinds = Under<GalleryArtLibraryKindSelectorCtrl>(shell);
                kinds.IsShow = true;
                kinds.SelectItem(1);
                var tags = Under<GalleryArtLibraryTitleSelector>(shell);
                tags.setTagText(1);
                var viewer = Under<GalleryArtLibraryViewerCtrl>(shell);
                viewer.IsShow = true;
                game.Frames(2);
                viewer.NotifyNowTag(1);
                game.Frames(2);
                Game.Add<GalleryActionStudioSelectorCtrl>().m_TitleSelector.NotifyCallback(EasySelector.ObservableKind.IndexChanged, 1);
                var studio = Under<GalleryActionStudioCtrl>(shell);
                studio.m_IsExecuting = true;
                studio.SelectItem(1);
                game.Frames(2);
                studio.UpdateActionTable(2);
                var voice = Under<VoiceEasySelectorListItem>(studio);
                voice.StartCoroutine(voice.UpdateItemAsync(1));
                var row = Under<TextEasySelectorListItem>(studio);
                row.StartCoroutine(row.UpdateItemAsync(0, "Line one"));
                game.Frames(3);
                var list = Under<GalleryActionStudioListWindowCtrl>(studio);
                // Both list rows are read: the one shown by Show(0, …) and the one chosen by
                // OnSelectItem(1).
                list.Show(0, new[] { new GalleryActionStudioListItemContent { Identifer = 7, BodyMessage = "Take one" }, new GalleryActionStudioListItemContent { Identifer = 8, BodyMessage = "Take two" } });
                game.Frames(2);
                list.OnSelectItem(1);
                game.Frames(2);
                OpenSettings(game, optionCtrl.Category.GAME);
                // before counts the lines up to and including the settings opening line.
                // Take(before - 1) keeps only the gallery lines, and Substring(2) drops the
                // one-digit flag and its tab.
                int before = game.Spoken().Count;
                // With settings open over the gallery, a selection in the gallery shell speaks
                // nothing.
                shell.SelectItem(2);
                game.Frames(2);
                Assert.Equal(new[] { "Picture Archive", "Morning at the Office", "Searching the Scene", "Shuffle songs",
                    "Menu music: this song", "Searching the Scene", "Sketches", "Places",
                    "Old Library Hall Picture: A high-ceilinged reading hall lined with shelves and green lamps.",
                    "Paper Courthouse Cases", "Points across the room.", "Folds arms and thinks.", "Inspector Marlow Look at this!",
                    "Line one", "Take one", "Take two" }, game.Spoken().Take(before - 1).Select(l => l.Substring(2)));
                Assert.Equal(before, game.Spoken().Count);
            }
        }

        [Fact]
        public void KeyGuidesSpeakEachIconFilteredByPolicyAndSceneEndClears()
        {
            using (var game = new Game())
            {
                Game.Add<padCtrl>();
                var scene = Game.Add<sceneCtrl>();
                var guide = Under<titleGuideCtrl>(scene);
                // A second guideIconSet for the same guide is not spoken again under the default
                // preference.
                guide.guideIconSet();
                game.Frames(2);
                guide.guideIconSet();
                game.Frames(2);
                // A guide that is set and then cleared by the scene's End within the same frame is
                // never spoken.
                var pending = Under<titleGuideCtrl>(scene);
                pending.guideIconSet();
                scene.End();
                game.Frames(2);
                // With Guides off, a new guide stays silent.
                Soltaza.Accessibility.Ui.UiRuntime.Current.Speech.Preferences.Guides = Soltaza.Accessibility.Ui.GuideAnnouncement.Off;
                Under<titleGuideCtrl>(scene).guideIconSet();
                game.Frames(2);
                Assert.Equal(new[] { "0\tDecide Enter key Back Escape key" }, game.Spoken());
            }
        }

        [Fact]
        public void PlateReadsTheEntryPastItsOffsetAndReportsACursorOutsideTheList()
        {
            using (var game = new Game())
            {
                Game.Add<padCtrl>();
                var plate = Game.Add<titleSelectPlate>();
                plate.mainTitleInit(new[] { "A", "B", "C", "D" });
                // index_offset_ 2 shifts reading, so cursor 0 reads C and Down reads D.
                plate.index_offset_ = 2;
                plate.playCursor(0);
                game.Frames(4);
                game.Tap(KeyCode.DownArrow);
                game.Frames(2);
                // Position 9 is past the four entries, so the item is reported as unreadable
                // instead of read.
                plate.updateCursorPosition(9);
                game.Frames(2);
                Assert.Equal(new[] { "0\tC", "0\tD", "0\tThis item could not be read." }, game.Spoken());
            }
        }

        [Fact]
        public void AccessibilityValuesWrapBothWaysAndPuzzleTogglesOnOddSteps()
        {
            using (var game = new Game())
            {
                var options = OpenSettings(game, (optionCtrl.Category)9);
                // Item 38 sets Guides and item 40 sets PuzzleAdaptation, as the assertions below
                // show.
                var items = options.option_item_;
                var prefs = Soltaza.Accessibility.Ui.UiRuntime.Current.Speech.Preferences;
                // From the default Once per run, -1 gives Off and a second -1 wraps to EveryEntry.
                // SelectDecision steps forward and wraps from EveryEntry back to Off.
                items[38].ChangeValue(-1);
                Assert.Equal(Soltaza.Accessibility.Ui.GuideAnnouncement.Off, prefs.Guides);
                items[38].ChangeValue(-1);
                Assert.Equal(Soltaza.Accessibility.Ui.GuideAnnouncement.EveryEntry, prefs.Guides);
                items[38].SelectDecision();
                Assert.Equal(Soltaza.Accessibility.Ui.GuideAnnouncement.Off, prefs.Guides);
                // Puzzle adaptation flips only on odd steps: +2 leaves it on, and -1 turns it off.
                items[40].ChangeValue(2);
                Assert.True(prefs.PuzzleAdaptation);
                items[40].ChangeValue(-1);
                Assert.False(prefs.PuzzleAdaptation);
                // Each change is written to accessibility.xml at once, with Off stored as
                // guides="0".
                Assert.Contains("guides=\"0\" interruptions=\"1\" puzzleAdaptation=\"False\"",
                    System.IO.File.ReadAllText(System.IO.Path.Combine(Game.PluginDir, "accessibility.xml")));
            }
        }

        [Fact]
        public void AccessibilityCategoryIsNotAddedToAnUnexpectedOrSecondSettingsScreen()
        {
            using (var game = new Game())
            {
                Game.Add<padCtrl>(); Game.Add<mainCtrl>();
                var odd = Game.Add<optionCtrl>();
                // Removing native item 37 leaves a list of unexpected shape, so the accessibility
                // category is not added and nine categories remain.
                odd.option_item_.RemoveAt(37);
                odd.Open();
                game.Frames(2);
                Assert.Equal(9, odd.categoryItem.Count);
                Assert.Equal(9, ((optionCtrl.Category[][])Game.Get(typeof(optionCtrl), "useCats"))[0].Length);
                odd.Close();
                // When a second settings instance opens while the first is still open, only the
                // first gains the tenth category, and the replacement is logged.
                var first = Game.Add<optionCtrl>();
                first.Open();
                var second = Game.Add<optionCtrl>();
                second.Open();
                game.Frames(2);
                Assert.Equal(new[] { 10, 9 }, new[] { first.categoryItem.Count, second.categoryItem.Count });
                Assert.Contains("Native settings instance replaced without cleanup.", game.Log());
            }
        }

        [Fact]
        public void SettingsDescriptionNotYetOnScreenIsReportedNotSpoken()
        {
            using (var game = new Game())
            {
                var options = OpenSettings(game, optionCtrl.Category.GAME);
                // Selecting row 1 right after opening, before its description is on screen, is
                // reported as an unreadable item.
                Game.Set(options, "current_num_", 1);
                options.SelectItemSet();
                game.Frames(2);
                Assert.Equal("0\tThis item could not be read.", game.Spoken().Last());
            }
        }
    }
}
