/*
 * Turns the state of the game's native menus (selection plates, settings, save slots, dialogs,
 * credits, gallery screens and key guides) into spoken text. Each entry point hands Request an
 * owner component, a channel name and a read delegate. Request keeps one pending read per owner
 * and channel and runs it from a coroutine one frame later, so several notifications in the same
 * frame become one read using the latest delegate. Reads pull native fields through NativeFields,
 * build a text and pass it to Emit, which speaks only when the identity or text differs from the
 * last snapshot for that owner and channel. Clear, ClearTree and ClearSnapshots drop per-owner
 * state so the next read is spoken in full, and Dispose cancels every pending read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace Soltaza.Accessibility.Ui {
    /// <summary>
    /// Every per-owner dictionary below is keyed by Unity instance id, or by "id:channel" strings
    /// built from it, so state for one screen never leaks into another.
    /// </summary>
    internal sealed class MenuBatch : IDisposable {
        /// <summary>
        /// Source of messages, speech output, trace and failure logging, and the title, story and
        /// assistance handlers consulted below.
        /// </summary>
        private readonly UiRuntime _runtime;
        /// <summary>
        /// Converts controller glyph sprites into readable button names for descriptions and key
        /// guides.
        /// </summary>
        private readonly ControlGlyphs _glyphs;
        /// <summary>
        /// Runs the AfterCommit coroutines; reads only happen while this behaviour can run
        /// coroutines.
        /// </summary>
        private readonly MonoBehaviour _host;
        /// <summary>
        /// At most one pending read per "id:channel" key; a later Request in the same frame
        /// replaces the Read delegate instead of starting a second coroutine.
        /// </summary>
        private readonly Dictionary<string, Pending> _pending = new Dictionary<string, Pending>();
        /// <summary>
        /// Last identity and text spoken per "id:channel" key; Emit compares against it to keep
        /// repeated reads silent.
        /// </summary>
        private readonly Dictionary<string, Snapshot> _spoken = new Dictionary<string, Snapshot>();
        /// <summary>
        /// Fingerprint of the last category tab spoken per settings screen; Options removes it so a
        /// return to the tabs is spoken again.
        /// </summary>
        private readonly Dictionary<int, string> _optionCategoryFocus = new Dictionary<int, string>();
        /// <summary>
        /// Last key guide text appended to a settings read per settings screen, used to avoid
        /// repeating the guide.
        /// </summary>
        private readonly Dictionary<int, string> _optionGuideSpoken = new Dictionary<int, string>();
        /// <summary>
        /// Focused setting row per settings screen, with the value and description last spoken for
        /// it.
        /// </summary>
        private readonly Dictionary<int, OptionSnapshot> _optionFocus = new Dictionary<int, OptionSnapshot>();
        /// <summary>
        /// Every component that has made a request, by id, so ClearTree and StudioReference can
        /// walk them without searching the scene.
        /// </summary>
        private readonly Dictionary<int, Component> _owners = new Dictionary<int, Component>();
        /// <summary>
        /// Plates registered by PlateShown; PlateChanged and ReadPlate ignore any plate not in this
        /// set.
        /// </summary>
        private readonly HashSet<int> _plates = new HashSet<int>();
        /// <summary>
        /// List contents handed over by StudioListOpened, read back by index in StudioList.
        /// </summary>
        private readonly Dictionary<int, GalleryActionStudioListItemContent[]> _studioLists =
            new Dictionary<int, GalleryActionStudioListItemContent[]>();
        /// <summary>
        /// Confirm dialogs that have been shown; selection changes on a dialog not yet shown are
        /// ignored.
        /// </summary>
        private readonly HashSet<int> _shownDialogs = new HashSet<int>();

        internal MenuBatch(UiRuntime runtime, MonoBehaviour host) {
            _runtime = runtime;
            _host = host;
            // Glyph names come from the runtime's message table, so button names follow its
            // wording.
            _glyphs = new ControlGlyphs(runtime.Messages);
        }

        /// <summary>
        /// Queues a read for the next frame. Example: two calls in one frame for owner 1234 on
        /// "options" build key "1234:options"; the first adds a Pending and starts a coroutine, the
        /// second only swaps the Read, so one read runs with the second delegate. A null owner
        /// queues nothing.
        /// </summary>
        internal void Request(Component owner, string channel, Action read) {
            if (owner == null) {
                return;
            }
            // Recorded so ClearTree and StudioReference can later find this owner by id.
            _owners[owner.GetInstanceID()] = owner;
            // The colon after the id keeps prefix matches exact: the prefix "12:" used by Clear
            // does not match the key "123:plate".
            string key = owner.GetInstanceID() + ":" + channel;
            Pending pending;
            if (_pending.TryGetValue(key, out pending)) {
                // The coroutine already started for this key will run the newer delegate.
                pending.Read = read;
                return;
            }
            pending = new Pending { Owner = owner, Read = read };
            _pending.Add(key, pending);
            _host.StartCoroutine(AfterCommit(key, pending));
        }

        /// <summary>
        /// Runs one queued read. Waiting a frame lets the read see native fields as they stand
        /// after the rest of this frame's updates.
        /// </summary>
        private IEnumerator AfterCommit(string key, Pending task) {
            yield return null;
            Pending current;
            // Removes the entry only if it is still this task; after Clear a new Request may have
            // stored a newer Pending under the same key, which must stay.
            if (_pending.TryGetValue(key, out current) && ReferenceEquals(current, task)) {
                _pending.Remove(key);
            }
            // Cancelled tasks (from Clear, ClearTree or Dispose) and owners that are no longer
            // visible end silently; only settings requests leave a trace of the skip.
            if (task.Cancelled || !NativeFields.Visible(task.Owner)) {
                if (key.EndsWith(":options", StringComparison.Ordinal)) {
                    _runtime.Trace(
                        "settings_read_skipped",
                        "request=" + key + " reason=" +
                        (task.Cancelled ? "cancelled" : "invisible"));
                }
                yield break;
            }
            // A read that throws, such as the index and identity checks in ReadPlate,
            // OptionDescription and ReadArtwork, is reported under its key, and only this
            // coroutine ends.
            try {
                task.Read();
            } catch (Exception ex) {
                _runtime.ReadFailure("menu-batch/" + key, ex, "read_failed");
            }
        }

        /// <summary>
        /// Speaks text for an owner and channel unless it repeats the stored snapshot. Example: a
        /// plate cursor moving from 0 to 1 changes identity "0" to "1" and is spoken; a second read
        /// at 1 with the same text is silent. A null owner or empty text speaks nothing and stores
        /// nothing.
        /// </summary>
        private void Emit(
            Component owner,
            string channel,
            string identity,
            string text,
            bool interrupt = true) {
            if (owner == null || string.IsNullOrEmpty(text)) {
                return;
            }
            string key = owner.GetInstanceID() + ":" + channel;
            Snapshot previous;
            if (_spoken.TryGetValue(key, out previous) &&
                previous.Identity == identity && previous.Text == text) {
                return;
            }
            // The snapshot is stored before speaking, so a read repeated in a later frame is
            // suppressed even while this text is still being spoken.
            _spoken[key] = new Snapshot { Identity = identity, Text = text };
            _runtime.Trace(
                "menu_snapshot",
                "page=" + owner.GetType().FullName + " channel=" + channel +
                " identity=" + identity + " text=" + text);
            _runtime.Speech.Say(text, interrupt);
        }

        /// <summary>
        /// Forgets everything held for one owner: pending reads are cancelled so their coroutines
        /// stop at the check in AfterCommit, and all snapshots and per-screen records are removed.
        /// A null owner is ignored.
        /// </summary>
        internal void Clear(Component owner) {
            if (owner == null) {
                return;
            }
            string prefix = owner.GetInstanceID() + ":";
            // Keys are copied to a list first, because removing from a dictionary while
            // enumerating it throws.
            foreach (string key in new List<string>(_pending.Keys)) {
                if (key.StartsWith(prefix, StringComparison.Ordinal)) {
                    _pending[key].Cancelled = true;
                    _pending.Remove(key);
                }
            }
            foreach (string key in new List<string>(_spoken.Keys)) {
                if (key.StartsWith(prefix, StringComparison.Ordinal)) {
                    _spoken.Remove(key);
                }
            }
            _optionCategoryFocus.Remove(owner.GetInstanceID());
            _optionGuideSpoken.Remove(owner.GetInstanceID());
            _optionFocus.Remove(owner.GetInstanceID());
            _owners.Remove(owner.GetInstanceID());
            _plates.Remove(owner.GetInstanceID());
            _shownDialogs.Remove(owner.GetInstanceID());
            _studioLists.Remove(owner.GetInstanceID());
        }

        /// <summary>
        /// Registers a plate that has just appeared and reads it with its header. Plates owned by
        /// the title handler, and plates inside a message box while a story handler exists, are
        /// left to those handlers.
        /// </summary>
        internal void PlateShown(titleSelectPlate plate) {
            if (_runtime.Title != null && _runtime.Title.Owns(plate)) return;
            // A message box's plate is read with the box by StoryUiHandler.
            if (_runtime.StoryUi != null && plate.GetComponentInParent<messageBoxCtrl>() != null) return;
            _plates.Add(plate.GetInstanceID());
            // Clearing snapshots makes ReadPlate see no plate snapshot, which is what makes it
            // prepend the header.
            ClearSnapshots(plate);
            // initial is true, so Emit gets interrupt false and the header and choice do not cut
            // off speech already playing.
            Request(plate, "plate", delegate { ReadPlate(plate, true); });
        }

        /// <summary>
        /// Re-reads a registered plate after its cursor moved; unregistered plates and title-owned
        /// plates are ignored.
        /// </summary>
        internal void PlateChanged(titleSelectPlate plate) {
            if (!_plates.Contains(plate.GetInstanceID()) ||
                (_runtime.Title != null && _runtime.Title.Owns(plate))) {
                return;
            }
            Request(plate, "plate", delegate { ReadPlate(plate, false); });
        }

        /// <summary>
        /// Drops only spoken snapshots for the owner; pending reads, plate registration and
        /// settings records stay.
        /// </summary>
        private void ClearSnapshots(Component owner) {
            string prefix = owner.GetInstanceID() + ":";
            foreach (string key in new List<string>(_spoken.Keys)) {
                if (key.StartsWith(prefix, StringComparison.Ordinal)) {
                    _spoken.Remove(key);
                }
            }
        }

        /// <summary>
        /// Reads the focused entry of a plate. Hidden, animating or unregistered plates are
        /// skipped.
        /// </summary>
        private void ReadPlate(titleSelectPlate plate, bool initial) {
            if (!plate.body_active || plate.is_play_animation ||
                !_plates.Contains(plate.GetInstanceID())) {
                return;
            }
            IList textList = (IList)NativeFields.Get(plate, "select_list_");
            // The cursor is relative to a scrolled window; with cursor_no 2 and index_offset_ 3
            // the spoken entry is select_list_[5].
            int index = plate.cursor_no + NativeFields.Number(plate, "index_offset_");
            if (index < 0 || index >= textList.Count) {
                // An out-of-range index means the native list and cursor disagree; throwing lets
                // AfterCommit report it instead of speaking a wrong entry.
                throw new InvalidOperationException(
                    "Native plate index outside current list.");
            }
            string text = NativeFields.Text(textList[index], "text_");
            // No snapshot yet on this plate's channel means this is the first read since
            // PlateShown, so the surrounding window's text is joined in front of the choice.
            if (!_spoken.ContainsKey(plate.GetInstanceID() + ":plate")) {
                string header = FindPlateHeader(plate);
                text = NativeFields.Join(header, text);
            }
            Emit(plate, "plate", index.ToString(), text, !initial);
        }

        /// <summary>
        /// Finds text for the window that contains a plate. Ancestors are tested in this fixed
        /// order and the first match wins, so a plate under a save confirmation takes the
        /// confirmation text even when a settings screen also encloses it. Returns null when no
        /// known window encloses the plate.
        /// </summary>
        private string FindPlateHeader(Component plate) {
            SaveConfirmationWindow saveConfirmation =
                plate.GetComponentInParent<SaveConfirmationWindow>();
            if (saveConfirmation != null) {
                return NativeFields.Text(
                    NativeFields.Get(saveConfirmation, "window_"),
                    "confirmation_text_");
            }
            SavePriorConfirmation priorConfirmation =
                plate.GetComponentInParent<SavePriorConfirmation>();
            if (priorConfirmation != null) {
                return NativeFields.Texts(NativeFields.Get(
                    priorConfirmation, "confirmation_text_"));
            }
            messageBoxCtrl messageBox =
                plate.GetComponentInParent<messageBoxCtrl>();
            if (messageBox != null) {
                return NativeFields.Texts(NativeFields.Get(messageBox, "text_list_"));
            }
            scenarioSelectCtrl scenario =
                plate.GetComponentInParent<scenarioSelectCtrl>();
            if (scenario != null) {
                return NativeFields.Texts(NativeFields.Get(scenario, "start_text_"));
            }
            ChapterJumpInMenuCtrl chapter =
                plate.GetComponentInParent<ChapterJumpInMenuCtrl>();
            if (chapter != null) {
                return NativeFields.Texts(NativeFields.Get(chapter, "start_text_"));
            }
            optionCtrl options = plate.GetComponentInParent<optionCtrl>();
            if (options != null) {
                return NativeFields.Texts(NativeFields.Get(options, "title_back_text_"));
            }
            return null;
        }

        /// <summary>
        /// Reads a general select plate at cursor_no. An out-of-range cursor is skipped quietly
        /// rather than reported; the initial read clears snapshots and does not interrupt.
        /// </summary>
        internal void General(GeneralSelectPlateCtrl plate, bool initial) {
            if (initial) ClearSnapshots(plate);
            Request(plate, "general", delegate {
                IList textList = (IList)NativeFields.Get(plate, "select_list_");
                int index = plate.cursor_no;
                if (index < 0 || index >= textList.Count) return;
                Emit(plate, "general", index.ToString(), NativeFields.Text(textList[index], "text_"),
                    !initial);
            });
        }

        /// <summary>
        /// Reads the focused series title from its title image. Nothing is read once a title has
        /// been decided.
        /// </summary>
        internal void Series(seriesTitleSelectCtrl owner) {
            Request(owner, "series", delegate {
                if (owner.is_decide) return;
                int index = NativeFields.Number(owner, "title_no_");
                IList titles = (IList)NativeFields.Get(owner, "title_list_");
                if (index < 0 || index >= titles.Count) return;
                string text = ImageText.Read((AssetBundleSprite)NativeFields.Get(titles[index], "title_"));
                Emit(owner, "series", index.ToString(), text);
            });
        }

        /// <summary>
        /// Reads the focused scenario: its label image, the scenario text and a description of its
        /// artwork.
        /// </summary>
        internal void Scenario(scenarioSelectCtrl owner) {
            Request(owner, "scenario", delegate {
                int selected = NativeFields.Number(owner, "current_num_");
                int titleIndex = titleCtrlRoot.instance.data_system.title_no;
                // title_no picks the text table: 1 gives SCENARIO_SELECT, 0 gives
                // SCENARIO_SELECT_OPEN and any other value SCENARIO_SELECT_END.
                TextDataCtrl.TitleTextID table = titleIndex == 1
                    ? TextDataCtrl.TitleTextID.SCENARIO_SELECT : titleIndex == 0
                        ? TextDataCtrl.TitleTextID.SCENARIO_SELECT_OPEN
                        : TextDataCtrl.TitleTextID.SCENARIO_SELECT_END;
                IList list = (IList)NativeFields.Get(owner, "story_title_");
                AssetBundleSprite image = (AssetBundleSprite)NativeFields.Get(list[selected], "title_");
                // The title may be drawn by a sprite renderer or by a UI image; the renderer's
                // sprite is preferred when it exists.
                Sprite sprite = image.sprite_renderer_ != null ? image.sprite_renderer_.sprite : image.image_.sprite;
                // Title index 0 looks the sprite up under "/GS1/BG/" in bundle "storygs1"; a
                // missing sprite gives no description.
                string spriteInfo = sprite == null ? null : ImageText.Description(
                    "/GS" + (titleIndex + 1) + "/BG/", "storygs" + (titleIndex + 1), sprite.name);
                string label = ImageText.Read((AssetBundleSprite)NativeFields.Get(list[selected], "title_text_"));
                string text = NativeFields.Join(
                    NativeFields.Join(label, TextDataCtrl.GetText(table, selected)), spriteInfo);
                // The identity includes the title index, so the same scenario number under another
                // title, such as "0:3" versus "1:3", is spoken again.
                Emit(owner, "scenario", titleIndex + ":" + selected, text);
            });
        }

        /// <summary>
        /// Reads the focused chapter in the in-menu chapter jump: label image, chapter title and
        /// story artwork. A missing name table or an episode outside it reads nothing.
        /// </summary>
        internal void Chapter(ChapterJumpInMenuCtrl owner) {
            Request(owner, "chapter", delegate {
                int episode = NativeFields.Number(owner, "episode_cursor");
                IList names = (IList)NativeFields.Get(owner, "name_table");
                int titleIndex = NativeFields.Number(owner, "title_cursor");
                if (names == null || episode < 0 || episode >= names.Count) return;
                // Same table choice as Scenario, driven by title_cursor instead of the global
                // title number.
                TextDataCtrl.TitleTextID table = titleIndex == 1
                    ? TextDataCtrl.TitleTextID.SCENARIO_SELECT : titleIndex == 0
                        ? TextDataCtrl.TitleTextID.SCENARIO_SELECT_OPEN
                        : TextDataCtrl.TitleTextID.SCENARIO_SELECT_END;
                string title = TextDataCtrl.GetText(table, episode);
                IList artwork = (IList)NativeFields.Get(owner, "story");
                string storySprite = episode >= 0 && episode < artwork.Count
                    ? ImageText.Describe((AssetBundleSprite)NativeFields.Get(artwork[episode], "storySprite"), null)
                    : null;
                string label = episode < artwork.Count ? ImageText.Read(
                    (AssetBundleSprite)NativeFields.Get(artwork[episode], "textSprite")) : null;
                Emit(owner, "chapter", titleIndex + ":" + episode,
                    NativeFields.Join(NativeFields.Join(label, title), storySprite));
            });
        }

        /// <summary>
        /// Starts a settings session from scratch: with the focus record gone, Options treats the
        /// focused row as new and speaks title, value and description.
        /// </summary>
        internal void OptionsEntered(optionCtrl owner) {
            if (owner == null) {
                return;
            }
            _optionFocus.Remove(owner.GetInstanceID());
            ClearSnapshots(owner);
            _runtime.Trace(
                "settings_menu_ready",
                "owner=" + owner.GetInstanceID() +
                " category=" + NativeFields.Number(owner, "current_cat") +
                " index=" + NativeFields.Number(owner, "current_num_"));
            Options(owner);
        }

        /// <summary>
        /// Builds a settings line from the formatted "settings.label" message, the value and the
        /// description. An empty title gives no label part.
        /// </summary>
        private string SettingsText(string title, string value, string description) {
            string label = string.IsNullOrEmpty(title)
                ? null
                : string.Format(_runtime.Messages.Get("settings.label"), title);
            return NativeFields.Join(label, value, description);
        }

        /// <summary>
        /// Reads the focused settings row. It is skipped when the screen is closed, not in the
        /// OPTION state, or covered by a modal, and when the row, value, description and key guide
        /// all match what was last spoken.
        /// </summary>
        internal void Options(optionCtrl owner) {
            Request(owner, "options", delegate {
                if (!owner.is_open || (optionCtrl.OptionMenuState)
                    NativeFields.Get(owner, "menuState_") != optionCtrl.OptionMenuState.OPTION) {
                    _runtime.Trace(
                        "settings_read_skipped",
                        "reason=inactive owner=" + owner.GetInstanceID());
                    return;
                }
                if (ModalBlocks(owner)) {
                    _runtime.Trace(
                        "settings_read_skipped", "reason=modal owner=" + owner.GetInstanceID());
                    return;
                }
                IList items = (IList)NativeFields.Get(owner, "available_option_");
                int index = NativeFields.Number(owner, "current_num_");
                if (index < 0 || index >= items.Count) {
                    _runtime.Trace(
                        "settings_read_skipped",
                        "reason=index index=" + index + " count=" + items.Count);
                    return;
                }
                optionItem item = (optionItem)items[index];
                // Reading a row forgets the category fingerprint, so moving back to the category
                // tabs speaks the tab again.
                _optionCategoryFocus.Remove(owner.GetInstanceID());
                string value = OptionValue(item);
                string description = OptionDescription(owner, false);
                OptionSnapshot previous;
                // The same row counts as still focused only when its instance id matches the
                // recorded one.
                bool sameItem = _optionFocus.TryGetValue(owner.GetInstanceID(), out previous) &&
                    previous.Item == item.GetInstanceID();
                if (sameItem && previous.Value == value &&
                    previous.Description == description && !OptionGuideChanged(owner)) {
                    _runtime.Trace(
                        "settings_read_skipped",
                        "reason=unchanged item=" + item.GetInstanceID());
                    return;
                }
                _optionFocus[owner.GetInstanceID()] = new OptionSnapshot {
                    Item = item.GetInstanceID(), Value = value, Description = description
                };
                // On the same row a changed value speaks only the value (volume 5 to 6 speaks just
                // the new count); otherwise only the description is spoken. A new row speaks
                // title, value and description.
                string text = sameItem
                    ? previous.Value != value ? value : description
                    : SettingsText(NativeFields.Text(item, "option_title_"), value, description);
                // The identity carries the item, value and description, so Emit repeats nothing
                // that the check above already let through unchanged.
                Emit(owner, "options",
                    item.GetInstanceID() + ":" + value + ":" + description,
                    AppendOptionGuide(owner, text));
            });
        }

        /// <summary>
        /// Builds the description for the focused row, or for the focused category when category is
        /// true.
        /// </summary>
        private string OptionDescription(optionCtrl owner, bool category) {
            // Rows at or past FirstItem, counting begin_num_ scroll, and the accessibility
            // category take their text from this mod's own items rather than from the native
            // description table.
            if ((!category && (NativeFields.Number(owner, "current_num_") +
                    NativeFields.Number(owner, "begin_num_")) >= NativeAccessibilitySettings.FirstItem) ||
                (category && NativeFields.Number(owner, "current_cat") == NativeAccessibilitySettings.CategoryId)) {
                if (!category) {
                    AccessibilityOptionItem item = ((IList)NativeFields.Get(
                        owner, "available_option_"))[NativeFields.Number(
                        owner, "current_num_")] as AccessibilityOptionItem;
                    // An accessibility row with its own description control is read from that
                    // control; otherwise the visible title_back_text_ texts are used.
                    if (item != null && item.DescriptionControl != null) {
                        return NativeFields.TextValue(item.DescriptionControl);
                    }
                }
                return NativeFields.Texts(NativeFields.Get(owner, "title_back_text_"));
            }
            TextDataCtrl.OptionTextID[] source = (TextDataCtrl.OptionTextID[])
                NativeFields.Get(owner, category ? "option_category_description_"
                    : "option_description_");
            // A row's table index includes the scroll offset: current_num_ 2 with begin_num_ 4
            // reads entry 6.
            int index = category ? NativeFields.Number(owner, "current_cat")
                : NativeFields.Number(owner, "current_num_") +
                    NativeFields.Number(owner, "begin_num_");
            if (index < 0 || index >= source.Length) {
                throw new InvalidOperationException("Native option description index outside current table.");
            }
            IList visuals = (IList)NativeFields.Get(owner, "title_back_text_");
            textKeyIconCtrl keys = (textKeyIconCtrl)NativeFields.Get(owner, "key_icon_");
            List<string> lines = new List<string>();
            // One line per visible description text; lines with no table text or no visible text
            // are left out.
            for (int i = 0; i < visuals.Count; i++) {
                string body = TextDataCtrl.GetText(source[index], i);
                if (string.IsNullOrEmpty(body)) continue;
                string visible = NativeFields.TextValue(visuals[i] as Text);
                if (visible == null) continue;
                // The 【】 marker stands where the native code places a key icon; it is replaced by
                // the same icon spacing the native text uses so the comparison below can match.
                string raw = body.Contains("【】")
                    ? body.Replace("【】", keys.changeTextToIconSpase(string.Empty)) : body;
                // If the table text and the visible text differ, the screen has not yet shown this
                // description, so the read throws and AfterCommit reports it rather than speaking
                // a description that is not on screen.
                if (!string.Equals(UiResources.Plain(raw).TrimEnd('\r'), visible,
                        StringComparison.Ordinal)) {
                    throw new InvalidOperationException("Current description control does not match native description source.");
                }
                if (body.Contains("【】")) {
                    // Each marked line needs a matching key icon slot; the marker is then replaced
                    // by the glyph name for that slot.
                    if (i >= keys.key_icon.Length) {
                        throw new InvalidOperationException("Native option icon slot missing.");
                    }
                    string unused;
                    body = body.Replace("【】", _glyphs.Read(keys.key_icon[i].icon, out unused));
                }
                lines.Add(UiResources.Plain(body));
            }
            // A story setting that is active and visible adds its warning text as a last line.
            if (!category) {
                IList allOptions = (IList)NativeFields.Get(owner, "available_option_");
                int current = NativeFields.Number(owner, "current_num_");
                if (current >= 0 && current < allOptions.Count) {
                    optionStory story = allOptions[current] as optionStory;
                    if (story != null && story.active && NativeFields.Visible(story)) {
                        string warning = NativeFields.Texts(
                            NativeFields.Get(story, "warning_text"));
                        if (!string.IsNullOrEmpty(warning)) lines.Add(warning);
                    }
                }
            }
            return string.Join("\n", lines.ToArray());
        }

        /// <summary>
        /// Called once a description has been committed. In the OPTION state the focused row is
        /// read; otherwise the category item matching current_cat is read. A closed or null screen,
        /// or no matching category item, reads nothing.
        /// </summary>
        internal void OptionDescriptionCommitted(optionCtrl owner) {
            if (owner == null || !owner.is_open) {
                return;
            }
            if ((optionCtrl.OptionMenuState)NativeFields.Get(owner, "menuState_") ==
                optionCtrl.OptionMenuState.OPTION) {
                Options(owner);
                return;
            }
            foreach (optionCategoryItem category in (IList)NativeFields.Get(owner, "categoryItem")) {
                if (category.category == (optionCtrl.Category)NativeFields.Get(owner, "current_cat")) {
                    Category(category);
                    return;
                }
            }
        }

        /// <summary>
        /// Re-reads the open settings screen through its singleton; the checks in Options decide
        /// whether anything is spoken.
        /// </summary>
        internal void OptionValueChanged(optionItem item) {
            optionCtrl owner = optionCtrl.instance;
            if (owner != null && owner.is_open) {
                Options(owner);
            }
        }

        /// <summary>
        /// Speaks key capture for a key config row. When capture starts, the prompt from
        /// title_back_text_ is spoken on the row's own channel with identity "waiting".
        /// </summary>
        internal void KeyCapture(KeyConfigButtonSprite sprite, bool input) {
            optionItem item = sprite.GetComponentInParent<optionItem>();
            if (item == null || optionCtrl.instance == null || !optionCtrl.instance.is_open) return;
            if (input) {
                Request(item, "key-capture", delegate {
                    Emit(item, "key-capture", "waiting",
                        NativeFields.Texts(NativeFields.Get(optionCtrl.instance, "title_back_text_")));
                });
            } else {
                // When capture ends, the row's state is cleared so the next capture prompt is
                // spoken again, and the settings row is re-read to speak the new key.
                Clear(item);
                OptionValueChanged(item);
            }
        }

        /// <summary>
        /// Returns the spoken value of a settings row by its type. Accessibility items are tested
        /// first; types not handled here fall through to SpecificOptionValue.
        /// </summary>
        private string OptionValue(optionItem item) {
            AccessibilityOptionItem accessible = item as AccessibilityOptionItem;
            if (accessible != null) {
                return accessible.Value;
            }
            if (item is optionSelectItem) {
                return NativeFields.Text(NativeFields.Get(item, "select_"), "text_");
            }
            if (item is optionBgm || item is optionSe) {
                return NativeFields.Text(NativeFields.Get(item, "gauge_"), "count_text_");
            }
            if (item is optionKeyConfigButton || item is optionSummaryLAKeyConfig) {
                return ImageText.KeyName((KeyCode)NativeFields.Get(item, "current_key_code"));
            }
            return SpecificOptionValue(item);
        }

        /// <summary>
        /// Values for the remaining row types. Returns null when the type is unknown or the
        /// selected index is out of range, so the row is spoken with no value part.
        /// </summary>
        private string SpecificOptionValue(optionItem item) {
            if (item is optionToggleItem || item is optionSkip ||
                item is optionVibration || item is optionWindow) {
                // Toggle-like rows store a choice index in setting_value_; with value 1 the spoken
                // text is the second entry of the count_text_ list under select_.
                IList counts = (IList)NativeFields.Get(
                    NativeFields.Get(item, "select_"), "count_text_");
                int value = NativeFields.Number(item, "setting_value_");
                if (value < 0 || value >= counts.Count) {
                    return null;
                }
                return NativeFields.TextValue(counts[value] as Text);
            }
            if (item is optionKeyConfig) {
                // A key config row speaks the focused button's title together with the name of the
                // key bound to it.
                IList buttons = (IList)NativeFields.Get(item, "button_list_");
                int index = NativeFields.Number(item, "list_count_");
                if (index < 0 || index >= buttons.Count) {
                    return null;
                }
                object button = buttons[index];
                return NativeFields.Join(NativeFields.Text(button, "option_title_"),
                    ImageText.KeyName((KeyCode)NativeFields.Get(button, "current_key_code")));
            }
            if (item is optionSave) {
                IList plates = (IList)NativeFields.Get(item, "select_plate_");
                int index = NativeFields.Number(item, "cursor_num_");
                if (index < 0 || index >= plates.Count) {
                    return null;
                }
                return NativeFields.Text(plates[index], "text_");
            }
            if (item is optionCredit || item is optionPrivacyPolicy) {
                return NativeFields.Text(NativeFields.Get(item, "select_"), "text_");
            }
            return null;
        }

        /// <summary>
        /// Reads a category tab in the settings screen. It reads only when its settings screen is
        /// open, in the CATEGORY state and not covered by a modal.
        /// </summary>
        internal void Category(optionCategoryItem category) {
            Request(category, "category", delegate {
                optionCtrl owner = category.GetComponentInParent<optionCtrl>();
                if (owner == null || !owner.is_open ||
                    (optionCtrl.OptionMenuState)NativeFields.Get(owner, "menuState_") !=
                        optionCtrl.OptionMenuState.CATEGORY || ModalBlocks(owner)) {
                    return;
                }
                string label = SettingsText(NativeFields.Text(category, "m_Text"),
                    null, OptionDescription(owner, true));
                // The fingerprint combines the category, its label with the description, and the
                // key guide, so a change in any of them speaks the tab again while an unchanged
                // one stays silent.
                string fingerprint = category.category + ":" + label + ":" +
                    ReadGuideText(owner.key_guide);
                string previous;
                if (_optionCategoryFocus.TryGetValue(owner.GetInstanceID(), out previous) &&
                    previous == fingerprint) {
                    return;
                }
                _optionCategoryFocus[owner.GetInstanceID()] = fingerprint;
                // Entering a category forgets the focused setting and the settings snapshots, so
                // the next setting is read in full. The tab's own snapshot goes too, so a return
                // from its rows speaks it again.
                _optionFocus.Remove(owner.GetInstanceID());
                ClearSnapshots(owner);
                ClearSnapshots(category);
                Emit(category, "category", fingerprint, AppendOptionGuide(owner, label));
            });
        }


        /// <summary>
        /// Reads the focused save or load slot. An initial read clears snapshots and does not
        /// interrupt; nothing is read while the screen is closed or a confirmation covers it.
        /// </summary>
        internal void Save(SaveLoadUICtrl owner, bool initial) {
            if (initial) {
                ClearSnapshots(owner);
            }
            Request(owner, "save", delegate {
                if (!owner.is_open || ModalBlocks(owner)) return;
                int index = NativeFields.Number(owner, "select_num_");
                SaveSlot[] slots = (SaveSlot[])NativeFields.Get(owner, "slot_list_");
                if (index < 0 || index >= slots.Length) return;
                SaveSlot.Slot slot = slots[index].slot;
                // A used slot speaks its number, title, scenario, progress and time; an empty slot
                // speaks its number and the no-data text.
                string text = NativeFields.Join(NativeFields.TextValue(slot.number),
                    slot.save_active ? NativeFields.Join(NativeFields.TextValue(slot.title_),
                    NativeFields.TextValue(slot.scenario_), NativeFields.TextValue(slot.progress),
                    NativeFields.TextValue(slot.time_)) : NativeFields.TextValue(slot.no_data_));
                // The identity includes the screen type, so the same slot index is spoken again
                // after switching between save and load.
                Emit(owner, "save", owner.current_type_ + ":" + index, text, !initial);
            });
        }

        /// <summary>
        /// Restores speech after a native window closes. The save list under a closed confirmation,
        /// or the settings under closed credits or a closed save screen, is read again from scratch.
        /// </summary>
        internal void Closed(Component owner) {
            // Leaving a menu screen leaves the guide page, so "Every time" guides are read again.
            if (_runtime.Assistance != null && (owner is sceneCtrl || owner is optionCtrl || owner is creditCtrl))
                _runtime.Assistance.Guides.Leave();
            // A confirmation that closed without a load hands focus back to the save list, which
            // is re-read as an initial read.
            SaveConfirmationWindow confirmation = owner as SaveConfirmationWindow;
            if (confirmation != null && !confirmation.is_loaded) {
                SaveLoadUICtrl save = confirmation.GetComponentInParent<SaveLoadUICtrl>();
                if (save != null) {
                    ClearSnapshots(save);
                    Save(save, true);
                }
            }
            // When credits close over an open settings screen, the focus record and snapshots are
            // dropped so the focused row is read in full.
            if (owner is creditCtrl && optionCtrl.instance != null && optionCtrl.instance.is_open) {
                optionCtrl option = optionCtrl.instance;
                _optionFocus.Remove(option.GetInstanceID());
                ClearSnapshots(option);
                Options(option);
            }
            // A save screen closed over open settings without a load gets the same full re-read of
            // the focused settings row.
            if (owner as SaveLoadUICtrl != null &&
                !((SaveLoadUICtrl)owner).is_loaded &&
                optionCtrl.instance != null && optionCtrl.instance.is_open) {
                optionCtrl option = optionCtrl.instance;
                _optionFocus.Remove(option.GetInstanceID());
                ClearSnapshots(option);
                Options(option);
            }
        }

        /// <summary>
        /// Speaks the save progress text of a confirmation window without interrupting. Its
        /// identity is constant, so only a change of text is spoken again.
        /// </summary>
        internal void SaveIo(SaveConfirmationWindow owner) {
            Request(owner, "save-io", delegate {
                if (!owner.is_open) return;
                object confirmation = NativeFields.Get(owner, "window_");
                Emit(owner, "save-io", "active", NativeFields.Text(confirmation, "save_text_"), false);
            });
        }

        internal void Message(messageBoxCtrl owner) {
            // StoryUiHandler reads the same box from the same OpenWindow call.
            if (_runtime.StoryUi != null) return;
            Request(owner, "message", delegate {
                // The identity is constant, so a box is spoken once per text until its snapshots
                // are cleared.
                Emit(owner, "message", "opened", NativeFields.Texts(NativeFields.Get(owner, "text_list_")), false);
            });
        }

        /// <summary>
        /// Reads a confirm dialog. Calls before the dialog has been shown are ignored; showing it
        /// clears snapshots so the message is spoken with the first choice.
        /// </summary>
        internal void Confirm(ConfirmDialog owner, bool shown) {
            if (shown) {
                _shownDialogs.Add(owner.GetInstanceID());
                ClearSnapshots(owner);
            }
            if (!_shownDialogs.Contains(owner.GetInstanceID())) return;
            Request(owner, "confirm", delegate {
                IList choices = (IList)NativeFields.Get(owner, "m_Select");
                // CurrentDirection is numbered from 1: direction 1 reads the first choice, and 0
                // gives index -1, which reads nothing.
                int index = Convert.ToInt32(owner.CurrentDirection) - 1;
                if (index < 0 || index >= choices.Count) return;
                string choice = NativeFields.Text(choices[index], "m_Text");
                // The first read after showing speaks the message and the choice; later reads
                // speak only the newly selected choice.
                bool initial = !_spoken.ContainsKey(owner.GetInstanceID() + ":confirm");
                Emit(owner, "confirm", index.ToString(), initial
                    ? NativeFields.Join(NativeFields.Texts(NativeFields.Get(owner, "m_MessageTarget")), choice)
                    : choice);
            });
        }

        /// <summary>
        /// Reads the first selector text, keyed by page index so each page change is spoken.
        /// </summary>
        internal void TextSelector(TextEasySelectorListItem owner) {
            Request(owner, "selector", delegate {
                Text text = ((Text[])NativeFields.Get(owner, "m_SelectText"))[0];
                Emit(owner, "selector", owner.GetPageIndex().ToString(),
                    NativeFields.TextValue(text));
            });
        }

        /// <summary>
        /// Stores the list contents and clears snapshots so the first entry after opening is spoken
        /// even if it matches the previous list's last one.
        /// </summary>
        internal void StudioListOpened(GalleryActionStudioListWindowCtrl owner, GalleryActionStudioListItemContent[] contents) {
            _studioLists[owner.GetInstanceID()] = contents; ClearSnapshots(owner);
        }

        /// <summary>
        /// Reads the selected studio list entry. It needs stored contents and active input; an
        /// index outside the contents reads nothing.
        /// </summary>
        internal void StudioList(GalleryActionStudioListWindowCtrl owner) {
            Request(owner, "studio-list", delegate {
                GalleryActionStudioListItemContent[] contents;
                if (!_studioLists.TryGetValue(owner.GetInstanceID(), out contents) || !owner.IsActiveInput) return;
                int index = NativeFields.Number(owner, "m_SelectedIdx");
                if (index >= 0 && index < contents.Length)
                    Emit(owner, "studio-list", contents[index].Identifer.ToString(), contents[index].BodyMessage);
            });
        }

        /// <summary>
        /// Three orchestra status methods get channels of their own; every other gallery
        /// notification shares "gallery". Since Request keeps one read per key, separate channels
        /// keep a status read from replacing a selection read queued in the same frame.
        /// </summary>
        internal void Gallery(Component owner, string method) {
            string channel = method == "UpdatePlayMode" || method == "ToggleSettingBgmModeIfNeeded" ||
                method == "SetInformationSongText" ? method : "gallery";
            Request(owner, channel, delegate { ReadGallery(owner, method); });
        }

        /// <summary>
        /// Reads whichever gallery screen the owner is, by type. Nothing is read while the settings
        /// screen is open.
        /// </summary>
        private void ReadGallery(Component owner, string method) {
            if (optionCtrl.instance != null && optionCtrl.instance.is_open) return;
            GalleryCtrl shell = owner as GalleryCtrl;
            if (shell != null) {
                // The gallery shell reads only while executing and while its first scene group is
                // visible.
                if (!(bool)NativeFields.Get(shell, "IsExecuting")) return;
                CanvasGroup[] scene = (CanvasGroup[])NativeFields.Get(shell, "m_SceneGroup");
                if (scene == null || scene.Length == 0 || scene[0] == null || scene[0].alpha <= 0.0f) return;
                int index = NativeFields.Number(shell, "m_CurrentIndex");
                // The current index maps to ContentKind value index + 1 (index 0 gives kind 1),
                // looked up by reflection in the shell's TABLE; a kind with no entry reads
                // nothing.
                object kind = ((IDictionary)NativeFields.Get(typeof(GalleryCtrl), "TABLE"))[
                    Enum.ToObject(typeof(GalleryCtrl).GetNestedType("ContentKind",
                        BindingFlags.Public | BindingFlags.NonPublic), index + 1)];
                if (kind != null) Emit(owner, "gallery", index.ToString(),
                    TextDataCtrl.GetText((TextDataCtrl.GalleryTextID)NativeFields.Get(kind, "ButtonText"), 0));
                return;
            }
            GalleryOrchestraCtrl orchestra = owner as GalleryOrchestraCtrl;
            if (orchestra != null) {
                // The orchestra reads only after initialisation and while executing; the current
                // title selects its album table and the index selects the song.
                if (!orchestra.IsInit || !(bool)NativeFields.Get(orchestra, "m_IsExecuting")) return;
                int index = NativeFields.Number(orchestra, "m_CurrentSelectIndex");
                object title = NativeFields.Get(orchestra, "m_CurrentSelectTitle");
                IList table = ((IDictionary)NativeFields.Get(typeof(GalleryOrchestraCtrl), "ALBUM_TABLE"))[title] as IList;
                if (table == null || index < 0 || index >= table.Count) return;
                string text = TextDataCtrl.GetText((TextDataCtrl.GalleryTextID)NativeFields.Get(table[index], "NameText"), 0);
                // Each orchestra status uses its text as its identity, so a status is spoken only
                // when its text changes.
                if (method == "ToggleSettingBgmModeIfNeeded") Emit(owner, "bgm-setting",
                    NativeFields.Text(orchestra, "m_BgmSettingText"), NativeFields.Text(orchestra, "m_BgmSettingText"));
                else if (method == "SetInformationSongText") Emit(owner, "playing-song",
                        NativeFields.TextValue(((Text[])NativeFields.Get(orchestra, "m_SongText"))[0]),
                        NativeFields.TextValue(((Text[])NativeFields.Get(orchestra, "m_SongText"))[0]), false);
                else if (method == "UpdatePlayMode") Emit(owner, "play-mode",
                    NativeFields.Text(orchestra, "m_ModeText"), NativeFields.Text(orchestra, "m_ModeText"));
                else Emit(owner, "gallery", title + ":" + index, text);
                return;
            }
            GalleryArtLibraryKindSelectorCtrl kindSelector = owner as GalleryArtLibraryKindSelectorCtrl;
            if (kindSelector != null) {
                // The art library kind selector reads the image text of the selector label at its
                // current content index, while shown.
                if (!kindSelector.IsShow) return;
                int index = NativeFields.Number(kindSelector, "CurrentContent");
                IList names = (IList)NativeFields.Get(kindSelector, "m_SelectorText");
                Emit(owner, "gallery", index.ToString(), ImageText.Read((AssetBundleSpriteImage)names[index]));
                return;
            }
            GalleryArtLibraryContentsCtrl contents = owner as GalleryArtLibraryContentsCtrl;
            if (contents != null) {
                ReadArtwork(contents);
                return;
            }
            Component studio = owner;
            if (studio is GalleryActionStudioCtrl) {
                // The action studio reads nothing while not executing or while its list is shown;
                // the list window reads that case instead.
                if (!(bool)NativeFields.Get(studio, "m_IsExecuting") ||
                    (bool)NativeFields.Get(studio, "m_IsExecShowList")) return;
                int content = NativeFields.Number(studio, "m_CurrentContent");
                IList list = (IList)NativeFields.Get(studio, "m_ListItem");
                if (list == null || content < 0 || content >= list.Count || list[content] == null) return;
                object item = list[content];
                IList slots = (IList)NativeFields.Get(item, "m_Contents");
                if (slots == null) return;
                int index = NativeFields.Number(item, "CurrentSelectIndex");
                // The spoken text is the body message of the slot selected inside the current
                // content; a missing slot gives null, which Emit ignores.
                string description = index >= 0 && index < slots.Count && slots[index] != null
                    ? (string)NativeFields.Get(slots[index], "BodyMessage") : null;
                Emit(owner, "gallery", content + ":" + index, description);
                return;
            }
            GalleryActionStudioSelectorCtrl studioSelector = studio as GalleryActionStudioSelectorCtrl;
            if (studioSelector != null) {
                int index = NativeFields.Number(studioSelector, "m_CurrentIndex");
                // The studio selector speaks the series name for its index.
                Emit(owner, "gallery", index.ToString(), ImageText.SeriesName(index));
            }
        }

        /// <summary>
        /// Reads the focused art library tag name; an index outside the names reads nothing.
        /// </summary>
        internal void ArtTag(GalleryArtLibraryTitleSelector owner) {
            Request(owner, "art-tag", delegate {
                int index = NativeFields.Number(owner, "CurrentIndex");
                string[] names = (string[])NativeFields.Get(owner, "TagNames");
                if (names != null && index >= 0 && index < names.Length) {
                    Emit(owner, "art-tag", index.ToString(), names[index]);
                }
            });
        }

        /// <summary>
        /// Re-reads the action studio whose current list item is the given object. Only visible
        /// studios that have already made a request are searched; the first match is read and the
        /// search stops.
        /// </summary>
        internal void StudioReference(object reference) {
            // Gallery goes through Request, which writes to _owners, so the values are copied
            // before the walk.
            foreach (Component component in new List<Component>(_owners.Values)) {
                GalleryActionStudioCtrl studio = component as GalleryActionStudioCtrl;
                if (studio != null && NativeFields.Visible(studio)) {
                    IList list = (IList)NativeFields.Get(studio, "m_ListItem");
                    int content = NativeFields.Number(studio, "m_CurrentContent");
                    if (list != null && content >= 0 && content < list.Count && list[content] == reference) {
                        Gallery(studio, "current-index");
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Reads a voice entry as the character name followed by text looked up for the bubble
        /// sprite.
        /// </summary>
        internal void Voice(VoiceEasySelectorListItem owner) {
            Request(owner, "voice", delegate {
                // Read only while the native ActionStudio is executing.
                GalleryActionStudioCtrl studio = owner.GetComponentInParent<GalleryActionStudioCtrl>();
                if (studio == null || !(bool)NativeFields.Get(studio, "m_IsExecuting")) {
                    return;
                }
                int index = owner.GetPageIndex();
                IList voices = (IList)NativeFields.Get(typeof(GalleryActionStudioCtrl), "VOICE_TABLE");
                if (index < 0 || index >= voices.Count) {
                    return;
                }
                // The voice's character sprite index is matched against each character's
                // IconNoteNo across all groups of CHARACTER_TABLE; the first match supplies the
                // name, and no match leaves the name null.
                int iconNo = NativeFields.Number(voices[index], "CharacterSpriteIndex");
                string name = null;
                IDictionary table =
                    (IDictionary)NativeFields.Get(typeof(GalleryActionStudioCtrl), "CHARACTER_TABLE");
                foreach (IList group in table.Values) {
                    foreach (object character in group) {
                        if (NativeFields.Number(character, "IconNoteNo") == iconNo) {
                            name = TextDataCtrl.GetText((TextDataCtrl.GalleryTextID)
                                NativeFields.Get(character, "NameText"), 0);
                            break;
                        }
                    }
                    if (name != null) break;
                }
                Image bubble = (Image)NativeFields.Get(owner, "m_BubbleImage");
                // Nothing is read unless the speech bubble has a sprite and is active in the
                // hierarchy.
                if (bubble == null || bubble.sprite == null || !bubble.gameObject.activeInHierarchy) {
                    return;
                }
                // The lookup bundle name ends with the current language footer, so text is looked
                // up for the language being shown.
                string voiceBundle = "actioneditor_bigfont_" +
                    GSUtility.GetLanguageFooter(GSStatic.global_work_.language);
                Emit(owner, "voice", index.ToString(),
                    NativeFields.Join(name, ImageText.Lookup(
                        "/Gallery/ActionStudio/", voiceBundle, bubble.sprite.name)));
            });
        }

        /// <summary>
        /// Reads the current art library entry: its title and, except on the image selector, a
        /// description of the image on screen.
        /// </summary>
        private void ReadArtwork(GalleryArtLibraryContentsCtrl owner) {
            if (!owner.IsShow) return;
            GalleryArtLibraryTable.ContentKind kind =
                ((Func<GalleryArtLibraryTable.ContentKind>)NativeFields.Get(owner, "GetNowArtKindFunc"))();
            int index = NativeFields.Number(owner, "CurrentIndex");
            // The image selector counts within a page, so its page and in-page index are turned
            // into an index across the whole kind before the table lookup.
            if (owner is GalleryArtLibraryImageSelectorCtrl) {
                index = GalleryArtLibraryTable.pageindex2index(
                    kind, NativeFields.Number(owner, "CurrentPage"), index);
            }
            GalleryArtLibraryTable.ImageInfo entry = GalleryArtLibraryTable.GetInfoAtIndex(kind, index);
            string title = TextDataCtrl.GetText(entry.textID, 0);
            string image = null;
            if (!(owner is GalleryArtLibraryImageSelectorCtrl)) {
                AssetBundleSpriteImage current = (AssetBundleSpriteImage)NativeFields.Get(
                    owner, owner is GalleryArtLibraryViewerCtrl ? "CurrentImage" : "ContentImage");
                // The viewer shows CurrentImage and other screens ContentImage; the image must be
                // loaded, enabled and active in the hierarchy, or nothing is read.
                if (current == null || !current.HasReference || !current.active ||
                    !current.image_.enabled || current.obj == null || !current.obj.activeInHierarchy) {
                    return;
                }
                string committed = ReplaceLanguage.GetFileName(current.path_, current.name_, -1);
                // If the shown image's path or language-adjusted file name differs from the table
                // entry, the new image is not shown yet; throwing reports it instead of describing
                // the previous picture.
                if (current.path_ != entry.path || committed != ReplaceLanguage.GetFileName(entry.path, entry.name, -1)) {
                    throw new InvalidOperationException("Artwork identity has not committed to the native image.");
                }
                image = ImageText.Describe(current);
            }
            // The identity pairs kind and index, so the same index in another kind is spoken
            // again.
            Emit(owner, "gallery", kind + ":" + index,
                NativeFields.Join(title, image));
        }

        /// <summary>
        /// Reads a startup dialog. A release note dialog speaks title, message and the decide
        /// action together without interrupting; other dialogs speak the focused choice.
        /// </summary>
        internal void StartupDialog(Component owner) {
            Request(owner, "startup-dialog", delegate {
                bool initial = !_spoken.ContainsKey(owner.GetInstanceID() + ":startup-dialog");
                if (owner as DialogReleaseNoteCtrl != null) {
                    string action = NativeFields.Text(NativeFields.Get(owner, "m_DecidePlate"), "text_");
                    Emit(owner, "startup-dialog", "release", NativeFields.Join(
                        NativeFields.Text(owner, "m_TitleText"), NativeFields.Text(owner, "m_MessageText"), action),
                        false);
                    return;
                }
                int index = NativeFields.Number(owner, "cursor_no_");
                IList choices = (IList)NativeFields.Get(owner, "select_list_");
                if (index < 0 || index >= choices.Count) return;
                string choice = NativeFields.Text(choices[index], "text_");
                // The first read speaks the message with the choice and does not interrupt; later
                // reads speak just the choice and interrupt.
                Emit(owner, "startup-dialog", index.ToString(), initial
                    ? NativeFields.Join(NativeFields.Text(owner, "message_text_"),
                        NativeFields.Text(choices[index], "text_"))
                    : choice, !initial);
            });
        }

        /// <summary>
        /// Reads a key guide. Only the title guide and guides inside settings, save/load, credits
        /// or gallery screens are read; others are ignored.
        /// </summary>
        internal void Guide(keyGuideBase guide) {
            if (guide == null || (!(guide is titleGuideCtrl) &&
                guide.GetComponentInParent<optionCtrl>() == null &&
                guide.GetComponentInParent<SaveLoadUICtrl>() == null &&
                guide.GetComponentInParent<creditCtrl>() == null &&
                guide.GetComponentInParent<GalleryCtrl>() == null &&
                guide.GetComponentInParent<GalleryNestSceneCtrl>() == null)) {
                return;
            }
            // The settings key guide is not read on its own channel; it is read through the
            // settings row or category reads, which append it.
            if (guide as optionKeyGuide != null) {
                OptionDescriptionCommitted(optionCtrl.instance);
                return;
            }
            Request(guide, "guide", delegate {
                string text = ReadGuideText(guide);
                if (_runtime.Assistance != null) {
                    text = _runtime.Assistance.AutomaticGuide(guide, text);
                }
                // The guide text is also its identity, so the guide is spoken only when its
                // wording changes.
                Emit(guide, "guide", text, text, false);
            });
        }

        /// <summary>
        /// Builds guide text as one "label button" line per shown icon, joined by newlines. A null
        /// or hidden guide gives null; a guide with no shown icons gives an empty string.
        /// </summary>
        internal string ReadGuideText(keyGuideBase guide) {
            if (guide == null || !NativeFields.Visible(guide)) {
                return null;
            }
            IList icons = (IList)NativeFields.Get(guide, "guide_list_");
            List<string> parts = new List<string>();
            foreach (keyGuideBase.GuideIcon icon in icons) {
                // An icon counts only when it is active, its sprite is active, enabled and not
                // fully transparent, and it has a touch target.
                if (!icon.active || icon.sprite_ == null || !icon.sprite_.active ||
                    !icon.sprite_.enabled || icon.sprite_.color.a <= 0 || icon.touch_ == null) {
                    continue;
                }
                string description = NativeFields.TextValue(icon.text_);
                if (string.IsNullOrEmpty(description)) {
                    continue;
                }
                string unused;
                string button = _glyphs.Read(icon.sprite_, out unused);
                keyGuideBoard board = guide as keyGuideBoard;
                // For the global guide board's first icon on image library and movie guides, with
                // keyboard guides and rotation grouping on, the visible direction glyphs are
                // spoken before the button: directions d1 and d2 with button b give "d1, d2, b".
                if (board != null && ReferenceEquals(board, keyGuideCtrl.instance) &&
                    ReferenceEquals(icon, ((IList)NativeFields.Get(guide, "guide_list_"))[0]) &&
                    (board.current_guide == keyGuideBase.Type.IMAGE_LIBRARY_OPEN ||
                    board.current_guide == keyGuideBase.Type.IMAGE_LIBRARY_CLOSE ||
                    board.current_guide == keyGuideBase.Type.IMAGE_LIBRARY_BTN_SCALE ||
                    board.current_guide == keyGuideBase.Type.IMAGE_LIBRARY_BTN_UNSCALE ||
                    board.current_guide == keyGuideBase.Type.ACTION_STUDIO_GEN_MOVIE) &&
                    !keyGuideBase.keyguid_pad_ && (bool)NativeFields.Get(board, "rot_union")) {
                    List<string> directions = new List<string>();
                    foreach (AssetBundleSprite direction in
                        (IList)NativeFields.Get(board, "rot_symbol_list_")) {
                        if (direction != null && direction.HasReference && direction.active &&
                            direction.enabled && direction.sprite_renderer_ != null &&
                            direction.sprite_renderer_.enabled && direction.color.a > 0 &&
                            direction.obj != null && direction.obj.activeInHierarchy) {
                            directions.Add(_glyphs.Read(direction, out unused));
                        }
                    }
                    directions.Add(button);
                    button = string.Join(", ", directions.ToArray());
                }
                parts.Add(description + " " + button);
            }
            return string.Join("\n", parts.ToArray());
        }

        /// <summary>
        /// True only when the settings guide has text and it differs from the guide last appended
        /// for this screen, or none has been appended yet.
        /// </summary>
        private bool OptionGuideChanged(optionCtrl owner) {
            string text = ReadGuideText(owner.key_guide);
            string seen;
            return !string.IsNullOrEmpty(text) &&
                (!_optionGuideSpoken.TryGetValue(owner.GetInstanceID(), out seen) || seen != text);
        }

        /// <summary>
        /// Appends the settings key guide to a settings read. Without assistance a guide already
        /// appended is left off; with assistance it is always appended after AutomaticGuide
        /// rewrites it.
        /// </summary>
        private string AppendOptionGuide(optionCtrl owner, string text) {
            string guide = ReadGuideText(owner.key_guide);
            if (string.IsNullOrEmpty(guide)) {
                return text;
            }
            string previous;
            if (_runtime.Assistance == null &&
                _optionGuideSpoken.TryGetValue(owner.GetInstanceID(), out previous) &&
                previous == guide) {
                return text;
            }
            // The native guide text is recorded before any rewrite, so later comparisons use the
            // native wording.
            _optionGuideSpoken[owner.GetInstanceID()] = guide;
            if (_runtime.Assistance != null) guide = _runtime.Assistance.AutomaticGuide(owner.key_guide, guide);
            return NativeFields.Join(text, guide);
        }

        /// <summary>
        /// Reads the whole credits document while credits play and the body is active: a heading
        /// followed by every page's non-empty text.
        /// </summary>
        internal void Credits(creditCtrl owner) {
            Request(owner, "credits", delegate {
                if (!owner.is_play || !(bool)NativeFields.Get(owner, "body_active_")) return;
                IList pages = (IList)NativeFields.Get(owner, "credit_text_data_");
                List<string> lines = new List<string>();
                foreach (object page in pages) {
                    string raw = (string)NativeFields.Get(page, "credit_text");
                    if (!string.IsNullOrEmpty(raw)) lines.Add(UiResources.Plain(raw));
                }
                // The identity is constant, so the document is spoken again only when its text
                // changes.
                Emit(owner, "credits", "native-current-credit-document",
                    NativeFields.Join(TextDataCtrl.GetText(TextDataCtrl.OptionTextID.CREDIT, 0),
                        string.Join("\n", lines.ToArray())), false);
            });
        }

        /// <summary>
        /// When a guide becomes ready, the credits or gallery screen that encloses it is read, then
        /// the guide itself.
        /// </summary>
        internal void GuideReady(keyGuideBase guide) {
            creditCtrl credit = guide.GetComponentInParent<creditCtrl>();
            if (credit != null) Credits(credit);
            GalleryCtrl shell = guide.GetComponentInParent<GalleryCtrl>();
            if (shell != null) Gallery(shell, "ready");
            GalleryActionStudioCtrl studio = guide.GetComponentInParent<GalleryActionStudioCtrl>();
            if (studio != null) Gallery(studio, "ready");
            GalleryActionStudioSelectorCtrl studioSelector = guide.GetComponentInParent<GalleryActionStudioSelectorCtrl>();
            if (studioSelector != null) Gallery(studioSelector, "ready");
            Guide(guide);
        }

        /// <summary>
        /// Clears state for a root and every known owner beneath it. Destroyed owners compare equal
        /// to null and Clear would ignore them, so their keys and records are purged here by id.
        /// </summary>
        internal void ClearTree(Component root) {
            if (root == null) return;
            foreach (int id in new List<int>(_owners.Keys)) {
                Component owner = _owners[id];
                if (owner == null) {
                    _owners.Remove(id);
                    string prefix = id + ":";
                    foreach (string key in new List<string>(_pending.Keys))
                        if (key.StartsWith(prefix, StringComparison.Ordinal)) { _pending[key].Cancelled = true; _pending.Remove(key); }
                    foreach (string key in new List<string>(_spoken.Keys))
                        if (key.StartsWith(prefix, StringComparison.Ordinal)) _spoken.Remove(key);
                    _optionCategoryFocus.Remove(id); _optionGuideSpoken.Remove(id); _optionFocus.Remove(id);
                    _plates.Remove(id); _shownDialogs.Remove(id); _studioLists.Remove(id);
                } else if (owner == root || owner.transform.IsChildOf(root.transform)) Clear(owner);
            }
            // The root is cleared even when it never made a request itself.
            Clear(root);
        }

        /// <summary>
        /// True when another window covers the owner: a title message box the title handler blocks
        /// on, an open save confirmation over a save screen, or, over settings, an unfinished
        /// confirmation plate, an open save screen or playing credits.
        /// </summary>
        private bool ModalBlocks(Component owner) {
            if (messageBoxCtrl.instance != null && _runtime.Title != null && _runtime.Title.MessageBoxBlocks()) return true;
            SaveLoadUICtrl save = owner as SaveLoadUICtrl;
            if (save != null) {
                SaveConfirmationWindow confirmation = (SaveConfirmationWindow)NativeFields.Get(save, "save_window_");
                if (confirmation != null && confirmation.is_open) return true;
            }
            optionCtrl option = owner as optionCtrl;
            if (option != null) {
                titleSelectPlate plate = (titleSelectPlate)NativeFields.Get(option, "confirmation_select_");
                if (plate != null && plate.body_active && !plate.is_end) return true;
                if (SaveLoadUICtrl.instance != null && SaveLoadUICtrl.instance.is_open) return true;
                if (creditCtrl.instance != null && creditCtrl.instance.is_play) return true;
            }
            return false;
        }

        /// <summary>
        /// Pending reads are cancelled before the map is cleared, so coroutines already running
        /// stop at their cancellation check.
        /// </summary>
        public void Dispose() {
            foreach (Pending task in _pending.Values) task.Cancelled = true;
            _pending.Clear(); _spoken.Clear(); _plates.Clear(); _studioLists.Clear();
            _owners.Clear(); _optionFocus.Clear(); _optionGuideSpoken.Clear();
            _optionCategoryFocus.Clear();
        }

        /// <summary>
        /// A queued read: the owner tested for visibility, the delegate to run and the cancellation
        /// flag set by Clear, ClearTree and Dispose.
        /// </summary>
        private sealed class Pending {
            internal Component Owner;
            internal Action Read;
            internal bool Cancelled;
        }

        /// <summary>
        /// What was last spoken for the focused settings row: its instance id, value and
        /// description.
        /// </summary>
        private sealed class OptionSnapshot {
            internal int Item;
            internal string Value;
            internal string Description;
        }

        /// <summary>
        /// The last spoken identity and text for one "id:channel" key.
        /// </summary>
        private sealed class Snapshot {
            internal string Identity;
            internal string Text;
        }
    }
}
