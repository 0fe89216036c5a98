/*
 * Batches spoken output from story text, UI owners, evidence panels, key guides and the health
 * gauge into one speech call a frame after the first request. Callers queue data through Story,
 * Ui, ReadUi, Guide and the health and evidence events. Each of these calls Request, which starts
 * at most one AfterCommit coroutine on the host. That coroutine runs Flush, which orders
 * everything into a single joined line and then empties the queues. Image, BalloonVisible,
 * JudgmentImpact and QueryHealth speak at once instead. Image text comes from an embedded XML
 * table whose keys join path, bundle, a colon and the sprite name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using UnityEngine;

namespace Soltaza.Accessibility.Ui
{
    // Synthetic story/evidence presentation without adding accessible native controls.
    internal sealed class StoryPresentationHandler : IDisposable
    {
        private readonly UiRuntime _runtime;
        private readonly MonoBehaviour _host;
        private readonly ControlGlyphs _glyphs;
        /// <summary>
        /// Keyed by path + bundle + ":" + sprite name with ordinal comparison; filled once in the
        /// constructor and read only by Image.
        /// </summary>
        private readonly Dictionary<string, string> _images =
            new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly HashSet<keyGuideBase> _guides = new HashSet<keyGuideBase>();
        /// <summary>
        /// Last text read per guide, written in Flush and dropped when the guide closes or on
        /// Clear.
        /// </summary>
        private readonly Dictionary<keyGuideBase, string> _guideLast =
            new Dictionary<keyGuideBase, string>();
        /// <summary>
        /// Story lines keep their arrival order and are spoken only if the story view is in the
        /// foreground at flush time.
        /// </summary>
        private readonly List<string> _story = new List<string>();
        /// <summary>
        /// Per-owner text spoken last in the flush, after the guides and the hotkey intro.
        /// </summary>
        private readonly Dictionary<Component, string> _uiTails =
            new Dictionary<Component, string>();
        /// <summary>
        /// Latest text per owner; a second Ui call for the same owner before a flush replaces the
        /// first.
        /// </summary>
        private readonly Dictionary<Component, string> _ui = new Dictionary<Component, string>();
        // Secondary views read from their producer after committing their own view.
        private readonly Dictionary<Component, Action> _uiReads = new Dictionary<Component, Action>();
        /// <summary>
        /// Set while Flush runs so that Story, Ui or other calls made from inside it do not
        /// schedule another coroutine.
        /// </summary>
        private bool _flushing;
        /// <summary>
        /// -1 means no evidence entry is tracked.
        /// </summary>
        private int _evidenceId = -1;
        private picePlateCtrl _evidence;
        private bool _evidenceSpoken;
        private bool _evidenceReady;
        /// <summary>
        /// True while an AfterCommit coroutine is pending, which keeps one flush per frame.
        /// </summary>
        private bool _requested;
        /// <summary>
        /// The hotkey hint is appended once, on the first foreground flush that has something to
        /// say.
        /// </summary>
        private bool _introPending = true;
        private bool _disposed;
        private bool _healthRequested;
        private bool _healthShown;
        /// <summary>
        /// Null until a visible gauge has been reported, so the first reading is always spoken.
        /// </summary>
        private decimal? _lastHealth;
        /// <summary>
        /// Nesting count of BeginDamage calls; only the outermost call records _beforeDamage.
        /// </summary>
        private int _damageDepth;
        private decimal _beforeDamage;
        private string _damageText;
        private judgmentCtrl _judgment;
        private int _judgmentType;
        /// <summary>
        /// Counts JudgmentImpact calls since JudgmentStarting; it picks which sprites each impact
        /// reads.
        /// </summary>
        private int _judgmentPulse;
        internal StoryPresentationHandler(UiRuntime runtime, MonoBehaviour host)
        {
            _runtime = runtime;
            _host = host;
            _glyphs = new ControlGlyphs(runtime.Messages);
            // Dictionary.Add throws on a duplicate key, so each path/bundle/sprite triple may
            // appear only once in the table.
            foreach (XmlElement image in
                UiResources.EmbeddedXml("Soltaza.Accessibility.StoryImageText.xml")
                .SelectNodes("/images/image"))
                _images.Add(image.GetAttribute("path") + image.GetAttribute("bundle") + ":"
                    + image.GetAttribute("sprite"), image.InnerText);
        }
        /// <summary>
        /// True only when no overlay (assistance, options, save/load, blocking story box) is open
        /// and the adventure controller is active, its body is in the hierarchy, and it is visible.
        /// </summary>
        internal bool Foreground()
        {
            return (_runtime.Assistance == null || !_runtime.Assistance.IsOpen)
                && advCtrl.instance != null && advCtrl.instance.active
                && advCtrl.instance.body != null && advCtrl.instance.body.activeInHierarchy
                && NativeFields.Visible(advCtrl.instance)
                && (optionCtrl.instance == null || !optionCtrl.instance.is_open)
                && (SaveLoadUICtrl.instance == null || !SaveLoadUICtrl.instance.is_open)
                && (_runtime.StoryUi == null || !_runtime.StoryUi.BoxBlocks());
        }
        /// <summary>
        /// Health-capable record page: record list open with body shown, none of the overlays
        /// blocking, routine no_0 equal to 8, and the psyche-lock status challenge reported. Unlike
        /// Foreground it checks Assistance.BlocksInput rather than IsOpen.
        /// </summary>
        private bool IsPsycheStatusPage()
        {
            recordListCtrl record = recordListCtrl.instance;
            GlobalWork global = GSStatic.global_work_;
            return record != null && record.is_open && record.body_active
                && (_runtime.Assistance == null || !_runtime.Assistance.BlocksInput)
                && (optionCtrl.instance == null || !optionCtrl.instance.is_open)
                && (SaveLoadUICtrl.instance == null || !SaveLoadUICtrl.instance.is_open)
                && (_runtime.StoryUi == null || !_runtime.StoryUi.BoxBlocks())
                && global != null && global.r.no_0 == 8 && _runtime.PsycheLocks != null
                && _runtime.PsycheLocks.IsStatusChallenge();
        }
        internal bool CanAcceptHealthQuery()
        {
            return Foreground() || IsPsycheStatusPage();
        }

        /// <summary>
        /// Writes a one-line diagnostic snapshot of the states that decide whether a health query
        /// is accepted; gauge fields read false when no gauge instance exists.
        /// </summary>
        internal void TraceHealthRequest()
        {
            recordListCtrl record = recordListCtrl.instance;
            GlobalWork global = GSStatic.global_work_;
            _runtime.Trace("health_hotkey", "foreground=" + Foreground()
                + " statusPage=" + IsPsycheStatusPage()
                + " recordOpen=" + (record != null && record.is_open)
                + " recordBody=" + (record != null && record.body_active)
                + " detail=" + (record != null && record.detail_open)
                + " routine=" + global.r.no_0 + ":" + global.r.no_1 + ":" + global.r.no_2
                + " return=" + global.r_bk.no_0 + ":" + global.r_bk.no_1 + ":" + global.r_bk.no_2
                + " menu=" + global.psy_menu_active_flag
                + " page=" + (GSStatic.status_work_ == null ? "unavailable"
                    : GSStatic.status_work_.page_status.ToString(CultureInfo.InvariantCulture))
                + " gaugeBody=" + (lifeGaugeCtrl.instance != null && lifeGaugeCtrl.instance.body_active)
                + " gaugeActive=" + (lifeGaugeCtrl.instance != null && lifeGaugeCtrl.instance.gauge_active)
                + " gaugePosition=" + (lifeGaugeCtrl.instance != null
                    && (bool)NativeFields.Get(lifeGaugeCtrl.instance, "to_active_pos_")));
        }
        private void Request()
        {
            // Suppressed after Dispose and during a flush; data queued then waits in its
            // collection until a later Request.
            if (_requested || _disposed || _flushing) return;
            _requested = true;
            _host.StartCoroutine(AfterCommit());
        }
        private IEnumerator AfterCommit()
        {
            // Native objects often commit their body in the same Update as their original announcement.
            yield return null;
            // Cleared before flushing so requests after this frame's flush schedule a new
            // coroutine.
            _requested = false;
            if (_disposed) yield break;
            // The owner rejects reentrancy and preserves the pending flag from a foreign flush.
            _flushing = true;
            // A failing flush is reported through ReadFailure, and the finally block resets
            // _flushing so later requests still schedule.
            try { Flush(); }
            catch (Exception exception) { _runtime.ReadFailure("story-presentation", exception, "read_failed"); }
            finally { _flushing = false; }
        }
        internal void Story(string text)
        {
            // Null or empty text is ignored and does not schedule a flush.
            if (!string.IsNullOrEmpty(text))
            {
                _story.Add(text);
                Request();
            }
        }
        internal void ReadUi(Component owner, Action read)
        {
            if (owner != null)
            {
                // One pending read per owner; the action runs at the start of the next flush.
                _uiReads[owner] = read;
                Request();
            }
        }
        internal void Ui(Component owner, string text, string tail = null)
        {
            if (owner != null)
            {
                _ui[owner] = text;
                // An empty tail removes any tail left by an earlier call for this owner.
                if (!string.IsNullOrEmpty(tail)) _uiTails[owner] = tail; else _uiTails.Remove(owner);
                Request();
            }
        }
        internal void ClearUi(Component owner)
        {
            // The object cast compares the reference itself, bypassing Unity's overloaded null
            // check, so a destroyed component still has its entries removed.
            if ((object)owner != null)
            {
                _ui.Remove(owner);
                _uiTails.Remove(owner);
                _uiReads.Remove(owner);
            }
        }
        internal void EvidenceEntry(picePlateCtrl owner, int id)
        {
            // All evidence state is reset first, so an owner that fails the checks below leaves
            // nothing tracked.
            _evidence = null;
            _evidenceId = -1;
            _evidenceSpoken = false;
            _evidenceReady = false;
            // The id must index an existing entry in note_data; otherwise the entry is not
            // tracked.
            if (owner == null || piceDataCtrl.instance == null || id < 0
                || id >= piceDataCtrl.instance.note_data.Count) return;
            _evidence = owner;
            _evidenceId = id;
        }
        internal void EvidenceReady(picePlateCtrl owner, bool completed = false)
        {
            if (_evidence == owner && !_evidenceSpoken)
            {
                // OR keeps a completed signal once given, until the next EvidenceEntry resets it.
                _evidenceReady |= completed;
                Request();
            }
        }
        internal void EvidenceHidden(picePlateCtrl owner)
        {
            // _evidenceReady is not reset here; the next EvidenceEntry clears it.
            if (_evidence == owner)
            {
                _evidence = null;
                _evidenceSpoken = false;
                _evidenceId = -1;
            }
        }
        internal string EvidenceText()
        {
            picePlateCtrl owner = _evidence;
            // Null unless the tracked panel is active, playing and visible; otherwise its name and
            // comment lines become one record text.
            return owner == null || !owner.body_active || !owner.is_play
                || !NativeFields.Visible(owner)
                ? null
                : RecordText(_runtime.Messages, NativeFields.TextValue(owner.icon_name),
                    NativeFields.Texts(owner.comment.line_));
        }
        internal static string RecordText(UiMessages messages, string name, string description)
        {
            // With a description the name is wrapped by the "story.evidence-name" format before
            // joining; without one, the bare name is used.
            return NativeFields.Join(string.IsNullOrEmpty(description)
                ? name
                : string.Format(messages.Get("story.evidence-name"), name),
                description);
        }
        private bool IsStoryGuide(keyGuideBase guide)
        {
            if (guide == null) return false;
            // Only the message board guide, the record list guide and the shared key guide
            // instance count as story guides.
            return messageBoardCtrl.instance != null && guide == messageBoardCtrl.instance.guide_ctrl
                || recordListCtrl.instance != null && guide == recordListCtrl.instance.record_guide
                || guide == keyGuideCtrl.instance;
        }
        internal void Guide(keyGuideBase guide)
        {
            if (IsStoryGuide(guide))
            {
                // Guides outside the story set are ignored and schedule nothing.
                _guides.Add(guide);
                Request();
            }
        }
        internal void GuideClosed(keyGuideBase guide)
        {
            _guides.Remove(guide);
            _guideLast.Remove(guide);
            // The assistance layer is told so it can drop its own state for this guide.
            if (_runtime.Assistance != null) _runtime.Assistance.GuideHidden(guide);
        }
        private string ReadGuide(keyGuideBase guide)
        {
            recordListCtrl record = recordListCtrl.instance;
            // The record guide may be read outside the story foreground, but only while the record
            // list is open on its list page, not changing pages, and not covered by an overlay.
            bool recordGuide = record != null && guide == record.record_guide && record.is_open
                && record.body_active && !record.detail_open && !record.is_page_changing
                && (_runtime.Assistance == null || !_runtime.Assistance.BlocksInput)
                && (optionCtrl.instance == null || !optionCtrl.instance.is_open)
                && (SaveLoadUICtrl.instance == null || !SaveLoadUICtrl.instance.is_open)
                && (_runtime.StoryUi == null || !_runtime.StoryUi.BoxBlocks());
            // The shared key guide may also be read while the luminol reader reports it can read.
            bool luminolGuide = _runtime.Luminol != null && _runtime.Luminol.CanRead()
                && guide == keyGuideCtrl.instance;
            if ((!Foreground() && !recordGuide && !luminolGuide) || !IsStoryGuide(guide)
                || !NativeFields.Visible(guide)) return null;
            GameObject body = NativeFields.Get(guide, "body_") as GameObject;
            // A body with zero or negative vertical scale counts as hidden even if active.
            if (body != null && (!body.activeInHierarchy || body.transform.localScale.y <= 0f)) return null;
            guideCtrl standard = guide as guideCtrl;
            // A standard guide must be enabled, show a guide type, and not be in the state
            // is_open_close_guid reports.
            if (standard != null && (!standard.getEnables()
                || standard.current_guide == guideCtrl.GuideType.NONE)) return null;
            if (standard != null && standard.is_open_close_guid()) return null;
            keyGuideBoard board = guide as keyGuideBoard;
            // A board guide must be active, show a type, and not be opening or closing.
            if (board != null && (!board.active || board.current_guide == keyGuideBase.Type.NONE
                || board.CheckOpen() || board.CheckClose())) return null;
            // recordListCtrl.close() hides the board's existing guide without closing the board.
            if (messageBoardCtrl.instance != null && guide == messageBoardCtrl.instance.guide_ctrl
                && recordListCtrl.instance != null && recordListCtrl.instance.is_open) return null;
            // The record guide is read only while the record list body is shown.
            if (guide is recordGuideCtrl && (recordListCtrl.instance == null
                || !recordListCtrl.instance.is_open || !recordListCtrl.instance.body_active))
                return null;
            return _runtime.Batch.ReadGuideText(guide);
        }
        internal void HealthEvent()
        {
            _healthRequested = true;
            Request();
        }

        internal bool HealthVisible()
        {
            lifeGaugeCtrl gauge = lifeGaugeCtrl.instance;
            // Beyond the query checks, the gauge must be visible, active, and have its
            // to_active_pos_ field set.
            return CanAcceptHealthQuery() && gauge != null && NativeFields.Visible(gauge) && gauge.body_active
                && gauge.gauge_active && (bool)NativeFields.Get(gauge, "to_active_pos_");
        }

        internal decimal RenderedHealth()
        {
            // Throws when no gauge exists; callers check HealthVisible or the instance first.
            if (lifeGaugeCtrl.instance == null) throw new InvalidOperationException("No native gauge.");
            IList blue = (IList)NativeFields.Get(lifeGaugeCtrl.instance, "gauge_blue_");
            int rendered = 0;
            bool narrow = false;
            foreach (AssetBundleSprite segment in blue)
            {
                // Counts only blue segments that are active, enabled and in the hierarchy; any
                // segment showing the "gauge_8" sprite marks the bar as short.
                if (segment == null || !segment.active || !segment.enabled || segment.obj == null
                    || !segment.obj.activeInHierarchy) continue;
                rendered++;
                Sprite sprite = segment.sprite_renderer_ == null ? null : segment.sprite_renderer_.sprite;
                if (sprite != null && sprite.name == "gauge_8") narrow = true;
            }
            return HealthUnits(rendered, GSStatic.global_work_.title == TitleId.TITLE_GS1, narrow);
        }

        /// <summary>
        /// Examples: 7 segments in GS1 give 3.5, in other titles 7; a short bar with 1 segment
        /// gives 1 regardless of title. Counts outside 0..10 throw.
        /// </summary>
        internal static decimal HealthUnits(int renderedSegments, bool gs1, bool shortBar)
        {
            if (renderedSegments < 0 || renderedSegments > 10) throw new ArgumentOutOfRangeException("renderedSegments");
            if (shortBar && renderedSegments == 1) return 1m;
            return gs1 ? renderedSegments / 2.0m : renderedSegments;
        }

        private string HealthText(decimal cells)
        {
            // "0.#" with the invariant culture prints 3.5 as "3.5" and 4 as "4".
            return string.Format(_runtime.Messages.Get("story.health"),
                cells.ToString("0.#", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Spoken immediately rather than batched; a hidden gauge yields the "story.no-health"
        /// message, and psyche-lock remaining text is appended when that tracker exists.
        /// </summary>
        internal void QueryHealth()
        {
            string status = _runtime.Messages.Get("story.no-health");
            if (HealthVisible()) status = HealthText(RenderedHealth());
            else _runtime.Trace("health_query", "stage=hidden");
            if (_runtime.PsycheLocks != null) status = NativeFields.Join(status, _runtime.PsycheLocks.RemainingText(true));
            _runtime.Speech.Say(status, true);
        }

        internal void BeginDamage()
        {
            // The health before the wrapped ReduceRest coroutine runs.
            if (_damageDepth++ == 0) _beforeDamage =
                    lifeGaugeCtrl.instance == null ? 0m : RenderedHealth();
        }
        internal void EndDamage()
        {
            // Depth never drops below zero; a health event is raised on every call.
            if (_damageDepth > 0) _damageDepth--;
            HealthEvent();
        }
        internal void HealthUpdated()
        {
            if (_damageDepth > 0)
            {
                // Example: baseline 8, now 6, gives loss 2 and damage text "2"; the baseline moves
                // to 6 so the next update reports only further loss. A gain changes nothing.
                decimal after = RenderedHealth();
                decimal loss = _beforeDamage - after;
                if (loss > 0)
                {
                    _damageText = string.Format(_runtime.Messages.Get("story.damage"),
                        loss.ToString("0.#", CultureInfo.InvariantCulture));
                    _beforeDamage = after;
                }
            }
            HealthEvent();
        }

        internal void HealthHidden()
        {
            // Fading is not a zero reading; the next visible gauge is a fresh reading.
            _healthShown = false;
            _lastHealth = null;
        }

        private void Flush()
        {
            // With the assistance layer open, queued story, UI, guides and reads are discarded
            // unspoken; health and damage state is kept.
            if (_runtime.Assistance != null && _runtime.Assistance.IsOpen)
            {
                _story.Clear();
                _uiTails.Clear();
                _ui.Clear();
                _guides.Clear();
                _uiReads.Clear();
                return;
            }
            // Reads are copied and cleared before running, so a read that queues Story or Ui text
            // is heard in this same flush, while a read that re-queues itself waits for a later
            // Request.
            var reads = new List<Action>(_uiReads.Values);
            _uiReads.Clear();
            foreach (Action read in reads) read();
            var lines = new List<string>();
            // Computed after the reads, which may change what is shown.
            bool foreground = Foreground();
            if (foreground)
            {
                string evidence = EvidenceText();
                // Queue once; only an ongoing story line can back the delayed evidence name.
                if (!_evidenceSpoken && !string.IsNullOrEmpty(evidence) && (_story.Count > 0 || _evidenceReady))
                {
                    lines.Add(evidence);
                    _evidenceSpoken = true;
                    _runtime.Trace("story_evidence", "id=" + _evidenceId);
                }
                lines.AddRange(_story);
            }
            // Story lines not spoken because the view was not in the foreground are dropped, not
            // carried over.
            _story.Clear();
            // UI texts are spoken whenever their owner is visible, even outside the story
            // foreground.
            foreach (KeyValuePair<Component, string> entry in _ui)
                if (entry.Key != null && NativeFields.Visible(entry.Key)) lines.Add(entry.Value);
            _ui.Clear();
            bool damage = foreground && !string.IsNullOrEmpty(_damageText);
            if (damage) lines.Add(_damageText);
            // Damage text is consumed even when it was not spoken, so it cannot leak into a later
            // frame; unspoken, it leaves the health line to report the loss.
            _damageText = null;
            if (_healthRequested)
            {
                _healthRequested = false;
                if (HealthVisible())
                {
                    decimal cells = RenderedHealth();
                    // Example: last report 5 and reading 5 adds nothing; after HealthHidden the
                    // same 5 is spoken again. A spoken damage line replaces the health line but
                    // still updates _lastHealth.
                    if (!damage && (!_healthShown || _lastHealth != cells)) lines.Add(HealthText(cells));
                    _healthShown = true;
                    _lastHealth = cells;
                }
            }
            foreach (keyGuideBase guide in _guides)
            {
                string text;
                // One failing guide is reported and skipped without stopping the others.
                try { text = ReadGuide(guide); }
                catch (Exception exception)
                {
                    _runtime.ReadFailure("story-guide/" + guide.GetType().Name, exception, "read_failed");
                    continue;
                }
                if (!string.IsNullOrEmpty(text))
                {
                    // The assistance layer may rewrite the guide text or return empty to suppress
                    // it; _guideLast still records the raw text.
                    string speech = _runtime.Assistance == null ? text
                        : _runtime.Assistance.AutomaticGuide(guide, text);
                    if (!string.IsNullOrEmpty(speech)) lines.Add(speech);
                    _guideLast[guide] = text;
                }
            }
            _guides.Clear();
            if (foreground && _introPending && lines.Count > 0)
            {
                // The intro is marked done even when guide announcements are off, so it is never
                // added later.
                if (_runtime.Speech.Preferences.Guides != GuideAnnouncement.Off)
                    lines.Add(_runtime.Messages.Get("story.hotkeys"));
                _introPending = false;
            }
            foreach (KeyValuePair<Component, string> entry in _uiTails)
                if (entry.Key != null && NativeFields.Visible(entry.Key)) lines.Add(entry.Value);
            _uiTails.Clear();
            string value = NativeFields.Join(lines.ToArray());
            // Nothing is spoken when every part is empty.
            if (!string.IsNullOrEmpty(value)) _runtime.Speech.Say(value, true);
        }
        internal string Image(Sprite sprite, string folder, string bundle)
        {
            string text;
            // A null sprite uses "<null>" in the key; any key missing from the table throws
            // instead of speaking nothing.
            string key = folder + ReplaceLanguage.GetFileName(folder, bundle, -1) + ":"
                + (sprite == null ? "<null>" : sprite.name);
            if (!_images.TryGetValue(key, out text))
                throw new InvalidOperationException("Unaudited story image: " + key);
            return text;
        }
        internal void BalloonVisible(objMoveCtrl owner)
        {
            if (!Foreground() || owner == null || !owner.is_play) return;
            // Speaks at once from the first sprite in obj_, falling back to the image component's
            // sprite when there is no renderer.
            AssetBundleSprite sprite = ((AssetBundleSprite[])NativeFields.Get(owner, "obj_"))[0];
            if (!sprite.active || !sprite.obj.activeInHierarchy) return;
            Sprite value = sprite.sprite_renderer_ != null ? sprite.sprite_renderer_.sprite : sprite.image_.sprite;
            _runtime.Speech.Say(Image(value, sprite.path_, sprite.name_), false);
        }
        internal void JudgmentStarting(judgmentCtrl owner, int type)
        {
            // Resets the pulse so the first impact of this judgment reads from the first sprite.
            _judgment = owner;
            _judgmentType = type;
            _judgmentPulse = 0;
        }
        internal void JudgmentImpact(judgmentCtrl owner)
        {
            if (_judgment != owner || owner == null || !owner.body_active || !owner.result_active
                || !Foreground()) return;
            int pulse = _judgmentPulse++;
            IList sprites = (IList)NativeFields.Get(owner, "sprite_list_");
            int not = NativeFields.Number(owner, "not_count_");
            int guilty = NativeFields.Number(owner, "guilty_count_");
            bool japaneseLayout = GSUtility.GetLanguageLayoutType(GSStatic.global_work_.language) == Language.JP;
            int index = 0, count = 0;
            // Japanese layout: pulse 0 reads sprite 0, pulse 1 sprite 1, later pulses nothing.
            // Type 0 outside FREE_FLOW: with not_count_ 3 and guilty_count_ 2, pulse 0 reads
            // sprites 0-2 and pulse 1 sprites 3-4. Otherwise only pulse 0 reads, from sprite 0.
            if (japaneseLayout) { index = pulse; count = pulse < 2 ? 1 : 0; }
            else if (_judgmentType == 0 && GSStatic.global_work_.language != Language.FREE_FLOW)
            { index = pulse == 0 ? 0 : not; count = pulse == 0 ? not : pulse == 1 ? guilty : 0; }
            else if (pulse == 0) count = GSStatic.global_work_.language == Language.FREE_FLOW
                    ? _judgmentType == 0 ? not : 7 : not + guilty;
            if (count == 0) return;
            string bundle = "etc014" + GSUtility.GetResourceNameLanguage(GSStatic.global_work_.language);
            var lines = new List<string>();
            // The loop stops at the list end; an inactive sprite or missing sprite image abandons
            // the whole announcement.
            for (int i = index; i < index + count && i < sprites.Count; i++)
            {
                AssetBundleSprite sprite = (AssetBundleSprite)sprites[i];
                if (!sprite.active || !sprite.obj.activeInHierarchy ||
                    sprite.sprite_renderer_.sprite == null) return;
                lines.Add(Image(sprite.sprite_renderer_.sprite, "/GS1/etc/", bundle));
            }
            // Sprite texts are concatenated with no separator.
            _runtime.Speech.Say(string.Join("", lines.ToArray()), false);
        }
        internal void JudgmentEnded(judgmentCtrl owner)
        {
            // Only the tracked judgment clears the state, so a late end from another controller is
            // ignored.
            if (_judgment == owner) _judgment = null;
        }
        internal void Clear()
        {
            _story.Clear();
            _uiTails.Clear();
            _ui.Clear();
            _uiReads.Clear();
            _guides.Clear();
            _guideLast.Clear();
            _evidence = null;
            _evidenceId = -1;
            _healthRequested = false;
            _healthShown = false;
            _lastHealth = null;
            _damageText = null;
            _damageDepth = 0;
            _judgment = null;
        }
        public void Dispose()
        {
            // Set before Clear so a pending AfterCommit exits without flushing and later calls
            // schedule nothing.
            _disposed = true;
            Clear();
        }
    }
}
