/*
 * Turns the court-record image on screen into spoken text. It loads an embedded XML table of
 * descriptions, original captions, entity names and hints, keyed by folder, bundle and sprite
 * name. The list view is read on demand through ListDescription and DetailHint. The detail view
 * runs as a small session: Starting captures the controllers, the focused note and the title and
 * returns a generation number; Opened on a record-detail key guide marks the session ready and
 * reads page 0; Page rereads. Clear, reached from Closing, Ended and Dispose, bumps the generation
 * so queued reads drop themselves. A visible image with no reviewed row throws instead of staying
 * silent.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Xml;
using UnityEngine;

namespace Soltaza.Accessibility.Ui
{
    /// <summary>Reviewed prose for every originally visible court-record image.</summary>
    internal sealed class CourtRecordImages : IDisposable
    {
        private readonly UiRuntime _runtime;
        /// <summary>
        /// Keys are folder+bundle+":"+sprite+":"+culture+":"+note. A row without a note attribute
        /// ends in "culture:" and serves as the fallback for every note of that image.
        /// </summary>
        private readonly Dictionary<string, string> _descriptions = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly Dictionary<string, string> _originals = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Entity display names keyed "id:culture", substituted for {e:id} tokens in descriptions.
        /// </summary>
        private readonly Dictionary<string, string> _names = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly Dictionary<string, string> _hints = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Optional message key per hint; its text is spoken before the hint itself.
        /// </summary>
        private readonly Dictionary<string, string> _hintMessages = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Keys of images that are visible but have nothing to describe; Description returns null
        /// for them rather than throwing.
        /// </summary>
        private readonly HashSet<string> _empty = new HashSet<string>(StringComparer.Ordinal);
        private recordDetailCtrl _detail;
        private recordListCtrl _record;
        /// <summary>
        /// _entryNote and _title are captured by Starting and are -1 outside a session. _page is
        /// only traced. _generation rises on every Clear.
        /// </summary>
        private int _entryNote = -1, _title = -1, _page, _generation;
        /// <summary>
        /// Set by Opened once the detail key guide appears; Page and queued reads do nothing until
        /// then.
        /// </summary>
        private bool _ready;
        internal CourtRecordImages(UiRuntime runtime)
        {
            _runtime = runtime;
            XmlDocument document = UiResources.EmbeddedXml("Soltaza.Accessibility.CourtRecordImages.xml");
            foreach (XmlElement image in document.SelectNodes("/courtRecordImages/image"))
            {
                // Path and bundle are concatenated with no separator, matching Description's
                // folder + bundle. For example, path "/a/", bundle "b" and sprite "c" give
                // "/a/b:c".
                string key = image.GetAttribute("path") + image.GetAttribute("bundle") + ":" + image.GetAttribute("sprite");
                if (image.GetAttribute("empty") == "true") _empty.Add(key);
                // Dictionary.Add throws on a duplicate key, so two description rows with the same
                // culture and note for one image make construction fail.
                foreach (XmlElement text in image.SelectNodes("description"))
                    _descriptions.Add(key + ":" + text.GetAttribute("culture") + ":" + image.GetAttribute("note"), text.InnerText);
                XmlElement original = image.SelectSingleNode("original") as XmlElement;
                // The original caption is optional; when present it is read after the description.
                if (original != null) _originals.Add(key, original.InnerText);
            }
            // Each text child of an entity supplies one culture's name for that entity's id.
            foreach (XmlElement name in document.SelectNodes("/courtRecordImages/entity/text"))
                _names.Add(((XmlElement)name.ParentNode).GetAttribute("id") + ":" + name.GetAttribute("culture"), name.InnerText);
            foreach (XmlElement hint in document.SelectNodes("/courtRecordImages/hint"))
            {
                // Hint keys leave out the path, unlike image keys, so one hint covers a bundle and
                // sprite pair wherever it is loaded from.
                string key = hint.GetAttribute("bundle") + ":" + hint.GetAttribute("sprite");
                _hints.Add(key, hint.InnerText);
                if (hint.HasAttribute("keyMessage")) _hintMessages.Add(key, hint.GetAttribute("keyMessage"));
            }
        }
        /// <summary>
        /// Yields the displayed sprite only when the wrapper has a reference, is active and
        /// enabled, and its GameObject is active in the hierarchy. Whichever renderer it uses must
        /// also be enabled with alpha above zero; a SpriteRenderer takes precedence over a UI
        /// Image. Otherwise it returns null, so hidden or fully transparent art reads as nothing.
        /// </summary>
        private static Sprite Visible(AssetBundleSprite image)
        {
            if (image == null || !image.HasReference || !image.active || !image.enabled ||
                image.obj == null || !image.obj.activeInHierarchy) return null;
            if (image.sprite_renderer_ != null)
            {
                if (!image.sprite_renderer_.enabled || image.sprite_renderer_.color.a <= 0f) return null;
                return image.sprite_renderer_.sprite;
            }
            if (image.image_ == null || !image.image_.enabled || image.image_.color.a <= 0f) return null;
            return image.image_.sprite;
        }
        /// <summary>Gets the original completed-request hint for the focused court-record image.</summary>
        internal string DetailHint(recordListCtrl owner)
        {
            // Hints apply only to the open list body, not to the detail view or to a list that is
            // changing pages.
            if (owner == null || !owner.is_open || !owner.body_active || owner.detail_open || owner.is_page_changing) return null;
            AssetBundleSprite image = NativeFields.Get(owner, "info_") as AssetBundleSprite;
            Sprite visible = Visible(image);
            if (visible == null) return null;
            string bundle = ReplaceLanguage.GetFileName(image.path_, image.name_, -1);
            string hint;
            // A visible info sprite without an audited hint throws; the list reader catches this
            // and speaks a read-failure message instead.
            if (!_hints.TryGetValue(bundle + ":" + visible.name, out hint)) throw new InvalidOperationException("Unaudited record detail hint: " + bundle + ":" + visible.name);
            string message;
            if (!_hintMessages.TryGetValue(bundle + ":" + visible.name, out message)) return hint;
            // With a key message, the localised message comes first and the hint is joined after
            // it.
            return NativeFields.Join(_runtime.Messages.Get(message), hint);
        }
        /// <summary>
        /// Looks up the reviewed row, expands its tokens, optionally swaps in layer text, then
        /// appends the filtered original caption and finally the markers. Missing rows throw;
        /// images in the empty set return null.
        /// </summary>
        private string Description(string folder, string bundle, Sprite sprite, int note, string visibleLayer = null,
                                   string markers = null, string[] hiddenLabels = null)
        {
            if (sprite == null) return null;
            string key = folder + bundle + ":" + sprite.name;
            // This image is visible but deliberately remains empty; it has no description row.
            if (_empty.Contains(key)) return null;
            string description;
            // The prefix ends in ':' so the second lookup hits the note-less fallback row. For
            // note 12 it tries "key:<culture>:12" first, then "key:<culture>:".
            string culture = key + ":" + UiResources.Culture() + ":";
            if (!_descriptions.TryGetValue(culture + note, out description) && !_descriptions.TryGetValue(culture, out description))
                throw new InvalidOperationException("Unaudited court record image: " + key + " note=" + note);

            // {n:ID} becomes the profile name for that note id. ProfileName throws when the id is
            // out of range, which aborts the whole description.
            description = Regex.Replace(description, @"\{n:(\d+)\}", delegate(Match match) {
                return ProfileName(int.Parse(match.Groups[1].Value), null);
            });
            // {p:ID:text} works the same way, but its text is used when no matching character
            // record is found.
            description = Regex.Replace(description, @"\{p:(\d+):([^{}]+)\}", delegate(Match match) {
                return ProfileName(int.Parse(match.Groups[1].Value), match.Groups[2].Value);
            });
            // {e:id} must have a name for the current culture; the indexer throws
            // KeyNotFoundException otherwise.
            description = Regex.Replace(description, @"\{e:([a-z0-9-]+)\}", delegate(Match match) {
                return _names[match.Groups[1].Value + ":" + UiResources.Culture()];
            });
            // Layer text from the background path replaces the looked-up description wholesale,
            // and no tokens are expanded in it. An empty layer text yields no description
            // sentence, leaving only the original and the markers.
            description = visibleLayer ?? description;
            string result = string.IsNullOrEmpty(description) ? null : string.Format(_runtime.Messages.Get("image.description"), description);
            string original;
            if (_originals.TryGetValue(key, out original))
            {
                // Lines whose trimmed text equals a trimmed, non-empty label are dropped. For
                // example, original "A\nB" with label " B " leaves "A".
                if (hiddenLabels != null && hiddenLabels.Length != 0)
                {
                    List<string> visibleLines = new List<string>();
                    foreach (string line in original.Split('\n'))
                        if (Array.Exists(hiddenLabels, delegate(string label) { return !string.IsNullOrEmpty(label) && line.Trim() == label.Trim(); })) continue;
                        else visibleLines.Add(line);
                    original = string.Join("\n", visibleLines.ToArray());
                }
                // The caption is read only if some non-whitespace text survives the filtering.
                if (original.Trim().Length > 0)
                    result = NativeFields.Join(result, string.Format(_runtime.Messages.Get("image.original"), original));
            }
            return NativeFields.Join(result, markers);
        }
        /// <summary>
        /// Checks the id against note_data and throws if it is outside it. It then scans the note
        /// list of the second record page for a type-1 note with the same file_id and path, and
        /// returns that note's name. If nothing matches, it uses the fallback, or the id's own name
        /// when there is no fallback.
        /// </summary>
        private static string ProfileName(int id, string fallback)
        {
            if (piceDataCtrl.instance == null || id < 0 || id >= piceDataCtrl.instance.note_data.Count)
                throw new InvalidOperationException("Missing reviewed profile name: " + id);
            piceData data = piceDataCtrl.instance.note_data[id];
            recordListCtrl records = recordListCtrl.instance;
            if (records != null)
            {
                IList pages = NativeFields.Get(records, "record_data_") as IList;
                if (pages != null && pages.Count > 1)
                {
                    IList characters = NativeFields.Get(pages[1], "note_list_") as IList;
                    if (characters != null) foreach (int noteID in characters)
                    {
                        piceData note = piceDataCtrl.instance.note_data[noteID];
                        if (note.type == 1 && note.file_id == data.file_id && note.path == data.path) return note.name;
                    }
                }
            }
            return fallback ?? data.name;
        }
        internal string ListDescription(recordListCtrl owner)
        {
            AssetBundleSprite image = NativeFields.Get(owner, "icon_") as AssetBundleSprite;
            Sprite visible = Visible(image);
            // The list icon is described with the list's focused note_id, so a note-specific row
            // wins over the fallback row.
            return visible == null ? null : Description(image.path_, ReplaceLanguage.GetFileName(image.path_, image.name_, -1), visible, owner.note_id);
        }
        /// <summary>Starts one detail attempt after both native initialisers have observed current state.</summary>
        internal int Starting(recordDetailCtrl detail)
        {
            // Clearing first invalidates reads queued by an earlier attempt before the new state
            // is captured.
            Clear();
            _detail = detail;
            _record = recordListCtrl.instance;
            if (_record != null) _entryNote = _record.note_id;
            _title = (int)GSStatic.global_work_.title;
            // The returned generation must be passed back to Page and Ended so those calls can
            // tell whether they belong to this attempt.
            return _generation;
        }
        /// <summary>
        /// Stale owners or generations are ignored, so a late end from an earlier attempt cannot
        /// clear a newer session.
        /// </summary>
        internal void Ended(recordDetailCtrl owner, int generation) { if (owner == _detail && generation == _generation) Clear(); }
        /// <summary>
        /// True only while the captured detail is still open over the same note and title, the
        /// window has focus, and no options, save/load, blocking message box or assistance panel
        /// covers it.
        /// </summary>
        private bool Foreground()
        {
            return _detail != null && _record != null && _detail.is_open && _record.detail_open && _entryNote == _record.note_id &&
                   _title == (int)GSStatic.global_work_.title && NativeFields.Visible(_detail) && Application.isFocused &&
                   (optionCtrl.instance == null || !optionCtrl.instance.is_open) && (SaveLoadUICtrl.instance == null || !SaveLoadUICtrl.instance.is_open) &&
                   (_runtime.StoryUi == null || !_runtime.StoryUi.BoxBlocks()) && (_runtime.Assistance == null || !_runtime.Assistance.IsOpen);
        }
        internal void Opened(keyGuideBoard guide)
        {
            // Only the shared key guide showing a record-detail layout (keyboard or pad) starts
            // reading, and only once per session.
            if (_ready || _detail == null || guide != keyGuideCtrl.instance ||
                guide.current_guide != keyGuideBase.Type.GBT_RECORD_DETAIL && guide.current_guide != keyGuideBase.Type.GBT_RECORD_DETAIL_PAD) return;
            _ready = true;
            _page = 0;
            Read();
        }
        internal int Generation { get { return _generation; } }
        internal void Closing(keyGuideBoard guide)
        {
            // Closing the detail key guide ends a ready session; other guides or an unready
            // session leave it alone.
            if (guide == keyGuideCtrl.instance && _ready &&
                (guide.current_guide == keyGuideBase.Type.GBT_RECORD_DETAIL || guide.current_guide == keyGuideBase.Type.GBT_RECORD_DETAIL_PAD)) Clear();
        }
        internal void Page(recordDetailCtrl detail, int page, int generation)
        {
            // Page turns from another detail, before Opened, or from an older generation are
            // ignored.
            if (_detail != detail || !_ready || generation != _generation) return;
            _page = page;
            Read();
        }

        private void Read()
        {
            // Generation and owner are snapshotted now because the callback may run after Clear
            // has ended or replaced the session.
            int generation = _generation;
            recordDetailCtrl owner = _detail;
            if (owner == null || _runtime.Presentation == null) return;
            _runtime.Presentation.ReadUi(owner, delegate
            {
                if (generation != _generation || owner != _detail || !_ready || !Foreground()) return;
                try
                {
                    AssetBundleSprite image = NativeFields.Get(owner, "detail_sprite_") as AssetBundleSprite;
                    Sprite visible = Visible(image);
                    string folder, assetBundle;
                    string visibleLayer = null, markers = null;
                    string[] hiddenLabels = new string[0];
                    if (visible != null) { folder = image.path_; assetBundle = ReplaceLanguage.GetFileName(folder, image.name_, -1); }
                    else
                    {
                        // Several detail pages use a persistent stage background
                        // rather than a detail sprite. Reuse the committed game-data BG
                        // selection, but only when that exact background is visibly displayed.
                        piceDetailData detail = (piceDetailData)NativeFields.Get(owner, "detailData_");
                        // If the stage background does not match the detail's bg_id, the page is
                        // left silent rather than described from the wrong image.
                        if (bgCtrl.instance == null || bgCtrl.instance.bg_no != detail.bg_id) return;
                        SpriteRenderer backgroundRenderer = NativeFields.Get(bgCtrl.instance, "sprite_renderer_") as SpriteRenderer;
                        if (backgroundRenderer == null || !backgroundRenderer.enabled || !backgroundRenderer.gameObject.activeInHierarchy || backgroundRenderer.color.a <= 0f) return;
                        visible = backgroundRenderer.sprite;
                        // The folder is derived from the title index; for example, title 0 gives
                        // "/GS1/BG/".
                        folder = "/GS" + (_title + 1) + "/BG/";
                        assetBundle = ReplaceLanguage.GetFileName(folder, bgCtrl.instance.GetBGName((int)detail.bg_id), -1);
                        // When available, picture pointing supplies the layer text, the markers to
                        // append and the caption lines to hide.
                        if (_runtime.PicturePointing != null)
                            visibleLayer = _runtime.PicturePointing.RecordBackgroundLayer((int)detail.bg_id, visible, out markers, out hiddenLabels);
                    }
                    // Detail pages always use the note captured at Starting, not the current page
                    // number, to pick the description row.
                    string text = Description(folder, assetBundle, visible, _entryNote, visibleLayer, markers, hiddenLabels);
                    _runtime.Trace("court_record_detail", "note=" + _entryNote + " page=" + _page + " bundle=" + assetBundle + " sprite=" + (visible == null ? "null" : visible.name));
                    // The trace is written for every read, but only non-empty text reaches the
                    // presentation layer.
                    if (!string.IsNullOrEmpty(text)) _runtime.Presentation.Ui(owner, null, text);
                }
                catch (Exception ex) { _runtime.ReadFailure("court-record-detail", ex, "read_failed"); }
            });
        }
        internal void Clear()
        {
            // Raising the generation makes every pending Read callback and every Page or Ended
            // call carrying the old value a no-op.
            _generation++;
            _ready = false;
            if (_detail != null && _runtime.Presentation != null) _runtime.Presentation.ClearUi(_detail);
            // The -1 sentinels make Foreground fail until the next Starting.
            _detail = null; _record = null; _entryNote = _title = -1;
        }
        public void Dispose() { Clear(); }
    }
}
