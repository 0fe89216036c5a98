/*
 * Announces the investigation screens to the player: the command menu, the move list, talk topics
 * and the free inspection cursor. Hook callbacks (the Ready, Changed and Closed methods) record
 * which native controller is current and queue a ReadUi delegate that checks it again before
 * speaking the selected entry. For inspection, a cached list of reachable points is built from
 * GSStatic.inspect_data_ by probing each region with InvestigationHooks.QueryAt; the list is
 * rebuilt when _dirty is set or the background, offset, culture or label context changes.
 * CursorStarting, NativeRegion, NativeHit and CursorCommitted must bracket each native cursor
 * update so that the hovered region and message are captured. ReadInspect then matches that
 * capture against the point list to produce focus and edge announcements, and Navigate moves the
 * native cursor from point to point.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using Soltaza.Accessibility.Ui;
using UnityEngine;

namespace Soltaza.Accessibility.Ui
{
    internal sealed class InvestigationHandler : IDisposable
    {
        private readonly UiRuntime _runtime;
        private tanteiMenu _menu;
        private moveCtrl _move;
        private selectPlateCtrl _talk;
        private inspectCtrl _inspect;
        /// <summary>
        /// Inspector whose cursor update was captured last; CurrentPoint ignores the captured
        /// region unless this is the tracked _inspect.
        /// </summary>
        private inspectCtrl _nativeCursor;
        /// <summary>
        /// Cursor sprite state from CursorCommitted: 3 when the sprite equals sprite_data_[3], 0
        /// when it equals sprite_data_[0], otherwise 1. State 0 makes CurrentPoint return null, and
        /// state 3 adds the examined wording.
        /// </summary>
        private int _nativeState;
        /// <summary>
        /// Region and message reported by the native hit test, recorded only while _readingCursor
        /// is set.
        /// </summary>
        private uint _nativeMessage;
        private INSPECT_DATA _nativeRegion;
        /// <summary>
        /// True after TopicsReady when the topic history reports an addition; only the first topic
        /// index read afterwards gets the new-topic prefix.
        /// </summary>
        private bool _newTopics;
        /// <summary>
        /// While true, the move entry gets the introductory phrase; it stays false once the
        /// selection leaves the entry index.
        /// </summary>
        private bool _moveFirst;
        /// <summary>
        /// Forces EnsurePoints to rebuild the point list even when the background, offset, culture
        /// and label context are unchanged.
        /// </summary>
        private bool _dirty;
        /// <summary>
        /// Set while Navigate moves the cursor itself, so CursorCommitted skips its own read during
        /// that move.
        /// </summary>
        private bool _navigating;
        private bool _inspectionInstalled;
        /// <summary>
        /// Counts QueryAt probes during one BuildPoints run; used only in the trace.
        /// </summary>
        private int _queryCount;
        /// <summary>
        /// Label context and culture as they stood at the last build; any change to either triggers
        /// a rebuild.
        /// </summary>
        private string _labelContext;
        private string _labelCulture;
        private readonly CursorFeedbackAudio _audio = new CursorFeedbackAudio();
        private readonly TopicHistory _history = new TopicHistory();
        private INSPECT_DATA[] _data;
        /// <summary>
        /// -1 until ReadInspect runs, then 0 or 1 for the left or right half of a sliding
        /// background, or 2 for a background that does not slide.
        /// </summary>
        private int _side = -1;
        private int _background = -1;
        /// <summary>
        /// bg_pos_x at the last build; it converts between cursor coordinates, which are centred,
        /// and inspect data coordinates.
        /// </summary>
        private float _offset;
        /// <summary>
        /// Cursor limits in centred coordinates, set by Bounds so that the cursor sprite stays on
        /// screen.
        /// </summary>
        private float _minX;
        private float _maxX;
        private float _minY;
        private float _maxY;
        /// <summary>
        /// Largest X the cursor may reach while it is below Y -400, a strip whose width depends on
        /// the key guide.
        /// </summary>
        private float _guideX;
        /// <summary>
        /// Opens the capture window between CursorStarting and CursorCommitted.
        /// </summary>
        private bool _readingCursor;
        /// <summary>
        /// Selection seen on the first read after MoveReady; -1 until then.
        /// </summary>
        private int _moveEntryIndex = -1;
        private int _newTopicIndex = -1;
        /// <summary>
        /// Per-plate marks indexed by plate position, filled by ReadMark and cleared on every path
        /// through TopicsReady.
        /// </summary>
        private readonly Dictionary<int, bool> _readMarks = new Dictionary<int, bool>();
        private readonly Dictionary<int, bool> _lockMarks = new Dictionary<int, bool>();
        /// <summary>
        /// Snapshot per plate index for the current talk list; indexes skipped by TopicsReady have
        /// no entry.
        /// </summary>
        private readonly Dictionary<int, TopicSnapshot> _topics = new Dictionary<int, TopicSnapshot>();
        /// <summary>
        /// Last identity and text spoken for each owner, used by Speak to drop repeats.
        /// </summary>
        private readonly Dictionary<Component, Focus> _focus = new Dictionary<Component, Focus>();
        private readonly List<Point> _points = new List<Point>();
        private readonly InvestigationFeedback _feedback = new InvestigationFeedback();
        /// <summary>
        /// Non-public static polygon hit test of SubWindow_Inspect, bound once in the constructor.
        /// </summary>
        private readonly Func<SubWindow_Inspect.RECT, SubWindow_Inspect.POINT4, bool> _hitRegion;
        /// <summary>
        /// One message check per title, indexed by the numeric title value, from 0 to 2.
        /// </summary>
        private readonly Func<short, byte>[] _hitMessages;

        internal InvestigationHandler(UiRuntime runtime)
        {
            _runtime = runtime;
            // Delegate.CreateDelegate throws when GetMethod finds no method by this name, so
            // construction fails rather than leaving a null delegate.
            _hitRegion = (Func<SubWindow_Inspect.RECT, SubWindow_Inspect.POINT4, bool>)Delegate.CreateDelegate(
                typeof(Func<SubWindow_Inspect.RECT, SubWindow_Inspect.POINT4, bool>), typeof(SubWindow_Inspect).GetMethod(
                "ObjHitCheck2", BindingFlags.Static | BindingFlags.NonPublic));
            _hitMessages = new Func<short, byte>[3];
            // Binds GS1_, GS2_ and GS3_sw_inspect_main_CheckHitMessage to indexes 0, 1 and 2,
            // matching how IsHitMessage indexes by title.
            for (int index = 0; index < _hitMessages.Length; index++)
            {
                _hitMessages[index] = (Func<short, byte>)Delegate.CreateDelegate(
                    typeof(Func<short, byte>), typeof(inspectCtrl).GetMethod(
                    "GS" + (index + 1) + "_sw_inspect_main_CheckHitMessage", BindingFlags.Static | BindingFlags.NonPublic));
            }
        }

        internal void InspectionInstalled()
        {
            _inspectionInstalled = true;
        }

        /// <summary>
        /// True only when the application has focus, the presentation is in the foreground, the
        /// record list is closed, global work exists with r.no_0 not equal to 8 or 17, and no fade
        /// is running.
        /// </summary>
        private bool Foreground()
        {
            return Application.isFocused && _runtime.Presentation != null && _runtime.Presentation.Foreground() &&
                (recordListCtrl.instance == null || !recordListCtrl.instance.is_open) &&
                GSStatic.global_work_ != null && GSStatic.global_work_.r.no_0 != 8 &&
                GSStatic.global_work_.r.no_0 != 17 && fadeCtrl.instance != null &&
                fadeCtrl.instance.status == fadeCtrl.Status.NONE;
        }

        internal bool CanMenu()
        {
            return _menu != null && _menu.is_play && _menu.active && !_menu.select_animation_playing && Foreground();
        }

        internal bool CanMove()
        {
            return _move != null && _move.is_play && _move.active && !_move.select_animation_playing && Foreground();
        }

        /// <summary>
        /// Besides the inspector being live, this needs InspectionInstalled to have been called, a
        /// background that is not sliding, a sub-window routine at 6/2, and a sub-window that is
        /// not busy.
        /// </summary>
        internal bool CanInspect()
        {
            if (!_inspectionInstalled || _inspect == null || !_inspect.is_play || !_inspect.active ||
                _inspect.select_animation_playing || !Foreground() || bgCtrl.instance == null ||
                bgCtrl.instance.is_slider)
            {
                return false;
            }
            Routine routine = advCtrl.instance.sub_window_.GetCurrentRoutine();
            return routine.r.no_0 == 6 && routine.r.no_1 == 2 &&
                !advCtrl.instance.sub_window_.IsBusy();
        }

        /// <summary>
        /// Speaks only when the identity or the text differs from the last message for this owner.
        /// Returning to the same index with the same text stays silent, while a new identity with
        /// identical text is still spoken.
        /// </summary>
        private void Speak(Component owner, string identity, string text)
        {
            Focus current;
            if (_focus.TryGetValue(owner, out current) && current.Identity == identity && current.Text == text)
            {
                return;
            }
            _focus[owner] = new Focus { Identity = identity, Text = text };
            _runtime.Trace("investigation_focus",
                "owner=" + owner.GetType().Name + " identity=" + identity + " characters=" + text.Length);
            _runtime.Presentation.Ui(owner, text);
        }

        private void Clear(Component owner)
        {
            // ReferenceEquals tests for a true null and bypasses Unity's overloaded equality, so a
            // destroyed but still referenced component still has its focus entry removed and its
            // UI cleared.
            if (ReferenceEquals(owner, null))
            {
                return;
            }
            _focus.Remove(owner);
            _runtime.Presentation.ClearUi(owner);
        }

        internal void MenuReady(tanteiMenu owner)
        {
            _menu = owner;
            // Clearing first drops the stored focus, so the initial MenuChanged read is spoken
            // even when it repeats the last identity and text.
            Clear(owner);
            MenuChanged(owner);
        }

        internal void MenuChanged(tanteiMenu owner)
        {
            if (_menu != owner)
            {
                return;
            }
            // The delegate checks ownership and CanMenu again itself, so it stays correct whenever
            // ReadUi runs it.
            _runtime.Presentation.ReadUi(owner, delegate
            {
                if (_menu != owner || !CanMenu())
                {
                    return;
                }
                IList entries = (IList)NativeFields.Get(owner, "select_list_");
                int selected = owner.cursor_no;
                // The selection must fall within both cursor_num_ and the list's actual count; an
                // out-of-range selection announces nothing.
                if (selected < 0 || selected >= NativeFields.Number(owner, "cursor_num_") || selected >= entries.Count)
                {
                    return;
                }
                tanteiMenu.SelectPlate plate = (tanteiMenu.SelectPlate)entries[selected];
                // Inactive plates are skipped silently, and their old focus entry stays in place.
                if (plate.active)
                {
                    Speak(owner, selected.ToString(), NativeFields.TextValue(plate.text_));
                }
            });
        }

        internal void MenuClosed(tanteiMenu owner)
        {
            Clear(owner);
            if (_menu == owner)
            {
                _menu = null;
            }
        }

        internal void MoveReady(moveCtrl owner)
        {
            _move = owner;
            // Re-arms the introductory phrase and the entry tracking for each new move list.
            _moveFirst = true;
            _moveEntryIndex = -1;
            Clear(owner);
            MoveChanged(owner);
        }

        internal void MoveChanged(moveCtrl owner)
        {
            if (_move != owner)
            {
                return;
            }
            _runtime.Presentation.ReadUi(owner, delegate
            {
                if (_move != owner || !CanMove())
                {
                    return;
                }
                int selected = NativeFields.Number(owner, "cursor_no_");
                IList entries = (IList)NativeFields.Get(owner, "select_list_");
                if (selected < 0 || selected >= NativeFields.Number(owner, "cursor_num_") ||
                    selected >= entries.Count)
                {
                    return;
                }
                string text = NativeFields.Text(entries[selected], "text_");
                // The first read fixes the entry index, and any later selection that differs turns
                // the phrase off until MoveReady. Opening on entry 2 gives a prefix; moving to 3
                // gives plain text, and returning to 2 also stays plain.
                if (_moveEntryIndex == -1)
                {
                    _moveEntryIndex = selected;
                }
                if (_moveFirst && _moveEntryIndex != selected)
                {
                    _moveFirst = false;
                }
                if (_moveFirst)
                {
                    text = NativeFields.Join(_runtime.Messages.Get("investigation.move"), text);
                }
                Speak(owner, selected.ToString(), text);
            });
        }

        internal void MoveClosed(moveCtrl owner)
        {
            Clear(owner);
            if (_move == owner)
            {
                _move = null;
            }
        }

        /// <summary>
        /// Records whether the plate's select sprite is the one at sprite_data_[3] (treated as
        /// read) and whether psylook_ is active (treated as locked). These marks must arrive before
        /// TopicsReady, which consumes them.
        /// </summary>
        internal void ReadMark(selectPlateCtrl owner, int index)
        {
            IList plates = (IList)NativeFields.Get(owner, "select_list_");
            if (index < 0 || index >= plates.Count)
            {
                return;
            }
            selectPlateCtrl.SelectPlate plate = (selectPlateCtrl.SelectPlate)plates[index];
            _readMarks[index] = plate.select_.sprite_renderer_.sprite == plate.select_.sprite_data_[3];
            _lockMarks[index] = plate.psylook_.active;
        }

        internal void TopicsReady(selectPlateCtrl owner,
            selectPlateCtrl.FromEntryRequest request)
        {
            // Per-list state is reset before the request type is checked, so a list that is not a
            // talk list has no topic decoration at all.
            _topics.Clear();
            _newTopics = false;
            _newTopicIndex = -1;
            _talk = null;
            if (request != selectPlateCtrl.FromEntryRequest.TALK)
            {
                _readMarks.Clear();
                _lockMarks.Clear();
                return;
            }
            TALK_DATA talk = null;
            // Scans the talk table until an entry whose room is byte.MaxValue, which ends it, and
            // takes the first entry matching the room and the idling character with sw equal to 1.
            foreach (TALK_DATA talkData in GSStatic.talk_work_.talk_data_)
            {
                if (talkData.room == byte.MaxValue)
                {
                    break;
                }
                if (talkData.room == GSStatic.global_work_.Room && talkData.pl_id == AnimationSystem.Instance.IdlingCharacterMasked &&
                    talkData.sw == 1u)
                {
                    talk = talkData;
                    break;
                }
            }
            if (talk == null)
            {
                _readMarks.Clear();
                _lockMarks.Clear();
                return;
            }
            List<TopicSnapshot> rows = new List<TopicSnapshot>();
            int count = NativeFields.Number(owner, "cursor_num_");
            // Rows stop at the shorter of cursor_num_ and the tag array. Tags equal to
            // byte.MaxValue and plates without a read mark are skipped, so the keys of _topics can
            // have gaps.
            for (int index = 0; index < count && index < talk.tag.Length; index++)
            {
                bool read;
                if (talk.tag[index] == byte.MaxValue || !_readMarks.TryGetValue(index, out read))
                {
                    continue;
                }
                bool locked;
                // A plate without a lock mark counts as unlocked, because TryGetValue leaves the
                // value false.
                _lockMarks.TryGetValue(index, out locked);
                TopicSnapshot topic = new TopicSnapshot
                {
                    Identity = talk.tag[index].ToString(),
                    Read = read,
                    Locked = locked
                };
                _topics.Add(index, topic);
                rows.Add(topic);
            }
            // The history key is title:scenario:room:character. Commit compares the rows with what
            // was stored under that key and reports whether the list gained topics.
            string context = GSStatic.global_work_.title.ToString() + ":" +
                GSStatic.global_work_.scenario + ":" + GSStatic.global_work_.Room + ":" +
                talk.pl_id;
            _newTopics = _history.Commit(context, rows);
            _talk = owner;
            // Marks are cleared after use so that they cannot decorate the next list.
            _readMarks.Clear();
            _lockMarks.Clear();
            _runtime.Trace("investigation_topics",
                "context=" + context + " added=" + _newTopics + " rows=" + rows.Count);
        }

        /// <summary>
        /// Only one state wrapper is applied, in priority order: locked, then read, then updated.
        /// The new-topic prefix goes on top of that wrapper.
        /// </summary>
        internal string TopicText(selectPlateCtrl owner, int index, string text)
        {
            if (_talk != owner || !owner.is_talk)
            {
                return text;
            }
            TopicSnapshot topic;
            if (_topics.TryGetValue(index, out topic))
            {
                if (topic.Locked)
                {
                    text = string.Format(_runtime.Messages.Get("psyche-lock.topic"),
                        text);
                }
                else if (topic.Read)
                {
                    text = string.Format(_runtime.Messages.Get("investigation.talked"),
                        text);
                }
                else if (topic.Updated)
                {
                    text = string.Format(_runtime.Messages.Get("investigation.updated"),
                        text);
                }
            }
            // The first index read after TopicsReady claims the prefix; reading any other index
            // clears _newTopics for good. A list opening on topic 0 prefixes it, then reading
            // topic 1 turns the prefix off, and topic 0 is plain afterwards.
            if (_newTopics)
            {
                if (_newTopicIndex == -1)
                {
                    _newTopicIndex = index;
                }
                if (_newTopicIndex != index)
                {
                    _newTopics = false;
                }
                else
                {
                    text = NativeFields.Join(_runtime.Messages.Get("investigation.new-topic"), text);
                }
            }
            return text;
        }

        internal void NativeRegion(INSPECT_DATA data)
        {
            if (_readingCursor)
            {
                _nativeRegion = data;
            }
        }

        internal void NativeHit(uint message)
        {
            if (_readingCursor)
            {
                _nativeMessage = message;
            }
        }

        /// <summary>
        /// The region is reset so a move onto empty space leaves it null, while _nativeMessage
        /// keeps its previous value until NativeHit writes a new one.
        /// </summary>
        internal void CursorStarting(inspectCtrl owner)
        {
            _nativeCursor = owner;
            _nativeRegion = null;
            _readingCursor = true;
        }

        internal void CursorCommitted(inspectCtrl owner)
        {
            // The capture window closes before the sprite is read, so later native hit reports do
            // not overwrite this result.
            _readingCursor = false;
            AssetBundleSprite cursor = (AssetBundleSprite)NativeFields.Get(owner, "cursor_");
            _nativeState = cursor.sprite_renderer_.sprite == cursor.sprite_data_[3] ? 3 :
                cursor.sprite_renderer_.sprite == cursor.sprite_data_[0] ? 0 : 1;
            // Only the tracked inspector triggers a read, and reads triggered by Navigate's own
            // cursor move are left to Navigate.
            if (_inspect != owner || _navigating)
            {
                return;
            }
            // _side stays -1 until the first ReadInspect, so movement is blocked at edges only
            // after a read has established the scene.
            if (_side >= 0 && CanInspect())
            {
                _audio.BlockMovement(EdgeDirections());
            }
            RequestInspect();
        }

        internal void InspectReady(inspectCtrl owner)
        {
            // Every piece of cursor state is reset and _dirty is set, so the first read for a new
            // inspector rebuilds the points.
            _audio.Reset();
            _inspect = owner;
            _side = -1;
            _background = -1;
            _data = null;
            _dirty = true;
            _feedback.Clear();
            Clear(owner);
            RequestInspect();
        }

        internal void InspectClosed(inspectCtrl owner)
        {
            Clear(owner);
            // A close from a controller that is no longer tracked only clears its UI and leaves
            // current state untouched.
            if (_inspect == owner)
            {
                _audio.Reset();
                _inspect = null;
                _points.Clear();
                _data = null;
                _side = -1;
                _feedback.Clear();
            }
        }

        internal void SideReady()
        {
            if (_inspect != null && _inspect.is_play)
            {
                _dirty = true;
                RequestInspect();
            }
        }

        /// <summary>
        /// Only marks the point list stale; the rebuild waits for the next read.
        /// </summary>
        internal void StateChanged()
        {
            _dirty = true;
        }

        internal void VisualChanged()
        {
            _dirty = true;
            if (_inspect != null)
            {
                RequestInspect();
            }
        }

        internal void InputPressed()
        {
            // Feeds the edge tracker a zero direction at the current speech clock.
            _feedback.Edge(0, _runtime.Speech.Clock);
        }

        private void RequestInspect()
        {
            inspectCtrl owner = _inspect;
            if (owner == null)
            {
                return;
            }
            // The delegate checks that the inspector is still current, so a read queued for a
            // replaced inspector does nothing.
            _runtime.Presentation.ReadUi(owner, delegate
            {
                if (_inspect == owner)
                {
                    ReadInspect();
                }
            });
        }

        /// <summary>
        /// Limits are half the screen minus half the cursor sprite. With a width of 1920 and a
        /// cursor 64 wide, _minX is -928 and _maxX is 928. _guideX turns a left-origin screen X
        /// into the centred space: 1920 - 400 - 20 - 960 gives 540.
        /// </summary>
        private void Bounds()
        {
            Vector2 size = ((AssetBundleSprite)NativeFields.Get(_inspect, "cursor_")).sprite_renderer_.size;
            _minX = -systemCtrl.instance.ScreenWidth * 0.5f + size.x * 0.5f;
            _maxX = -_minX;
            _minY = -systemCtrl.instance.ScreenHeight * 0.5f + size.y * 0.5f;
            _maxY = -_minY;
            _guideX = systemCtrl.instance.ScreenWidth - ((keyGuideBoard)keyGuideCtrl.instance).GetGuideWidth() -
                ((keyGuideBoard)keyGuideCtrl.instance).guide_space - 960f;
        }

        private bool Within(float x, float y)
        {
            // Inside the limits, and a point right of _guideX must sit at or above Y -400. With
            // _guideX at 540, (600, -450) fails and (600, -300) passes.
            return x >= _minX && x <= _maxX && y >= _minY && y <= _maxY && (x <= _guideX || y >= -400f);
        }

        private bool IsHitMessage(uint message)
        {
            // Titles outside 0 to 2 never count as hits; the message is cast to short before the
            // check, and only a result of 1 counts.
            int title = (int)GSStatic.global_work_.title;
            return title >= 0 && title < _hitMessages.Length && _hitMessages[title]((short)message) == 1;
        }

        private static SubWindow_Inspect.POINT4 Polygon(INSPECT_DATA data)
        {
            return new SubWindow_Inspect.POINT4(
                data.x0, data.y0, data.x1, data.y1,
                data.x2, data.y2, data.x3, data.y3);
        }

        private bool RegionContains(INSPECT_DATA data, float x, float y)
        {
            // Cursor space is centred with Y pointing up, and data space starts at the top left
            // with Y pointing down. With an offset of 100, cursor (0, 0) maps to (1060, 540).
            int x0 = (int)(x + _offset + 960f);
            int y0 = (int)(540f - y);
            // TITLE_GS1 from scenario 17 on uses the RECT arguments x0-3, y0-3, 6, 6; every other
            // case uses x0, y0, 4, 16.
            bool laterScenario = GSStatic.global_work_.title == TitleId.TITLE_GS1 &&
                GSStatic.global_work_.scenario >= 17;
            SubWindow_Inspect.RECT rect = laterScenario ?
                new SubWindow_Inspect.RECT(x0 - 3, y0 - 3, 6, 6) :
                new SubWindow_Inspect.RECT(
                    x0,
                    y0, 4, 16);
            return _hitRegion(rect, Polygon(data));
        }

        /// <summary>
        /// Clips the polygon's bounding box, converted into cursor space, to the cursor limits.
        /// Because Y is flipped, top comes from the largest data Y and holds the smaller cursor Y.
        /// An empty box fails at once.
        /// </summary>
        private bool TryTarget(INSPECT_DATA data, out float x, out float y)
        {
            float left = Mathf.Max(_minX, Mathf.Min(Mathf.Min(data.x0, data.x1),
                Mathf.Min(data.x2, data.x3)) - _offset - 960f);
            float right = Mathf.Min(_maxX, Mathf.Max(Mathf.Max(data.x0, data.x1),
                Mathf.Max(data.x2, data.x3)) - _offset - 960f);
            float top = Mathf.Max(_minY, 540f - Mathf.Max(Mathf.Max(data.y0, data.y1),
                Mathf.Max(data.y2, data.y3)));
            float bottom = Mathf.Min(_maxY, 540f - Mathf.Min(Mathf.Min(data.y0, data.y1),
                Mathf.Min(data.y2, data.y3)));
            x = y = 0f;
            if (left > right || top > bottom)
            {
                return false;
            }
            // Tries 26 candidates: the centroid of the four corners first, then the centres of a 5
            // by 5 grid over the box. Step 8 is cell 7, which is column 2 and row 1, so the lerp
            // factors are 0.5 and 0.3.
            for (int step = 0; step < 26; step++)
            {
                if (step == 0)
                {
                    x = Mathf.Clamp(((float)data.x0 + (float)data.x1 + (float)data.x2 + (float)data.x3) * 0.25f - _offset - 960f,
                        left, right);
                    y = Mathf.Clamp(540f - ((float)data.y0 + (float)data.y1 + (float)data.y2 + (float)data.y3) * 0.25f,
                        top, bottom);
                }
                else
                {
                    int cell = step - 1;
                    x = Mathf.Lerp(left, right, (cell % 5 + 0.5f) / 5f);
                    y = Mathf.Lerp(top, bottom, (cell / 5 + 0.5f) / 5f);
                }
                // A candidate must lie inside the limits and inside the polygon, and the live
                // QueryAt must return this same region with its own message, which must pass the
                // title's hit check. When every candidate fails, x and y keep the last values
                // tried.
                if (!Within(x, y) || !RegionContains(data, x, y))
                {
                    continue;
                }
                _queryCount++;
                INSPECT_DATA hit;
                uint message = InvestigationHooks.QueryAt(x, y, out hit);
                if (ReferenceEquals(hit, data) && message == data.message && IsHitMessage(message))
                {
                    return true;
                }
            }
            return false;
        }

        private void BuildPoints()
        {
            long start = Stopwatch.GetTimestamp();
            _queryCount = 0;
            // Culture and context are stored before naming, so EnsurePoints compares against
            // exactly the values these labels used.
            _labelCulture = UiResources.Culture();
            _labelContext = _runtime.InvestigationNames == null ? null :
                _runtime.InvestigationNames.Context();
            Bounds();
            _points.Clear();
            _data = GSStatic.inspect_data_;
            _offset = bgCtrl.instance.bg_pos_x;
            _background = bgCtrl.instance.bg_no;
            // With no inspect data the method returns before clearing _dirty, so every
            // EnsurePoints rebuilds until data appears.
            if (_data == null)
            {
                return;
            }
            for (int index = 0; index < _data.Length; index++)
            {
                INSPECT_DATA data = _data[index];
                // A place of uint.MaxValue ends the table and 254 skips a row. Index keeps the
                // row's position in _data, which makes point identities stable across rebuilds.
                if (data.place == uint.MaxValue)
                {
                    break;
                }
                if (data.place == 254u)
                {
                    continue;
                }
                float x;
                float y;
                if (!TryTarget(data, out x, out y))
                {
                    continue;
                }
                Point point = new Point { Data = data, Index = index, X = x, Y = y };
                SetName(point);
                _points.Add(point);
            }
            // Only unnamed points are counted, by their position name, and names that occur more
            // than once get coordinates. A point at (-480, 270) becomes 25, 25, roughly percent of
            // width and height. Named points never get coordinates.
            Dictionary<string, int> counts = new Dictionary<string, int>();
            foreach (Point point in _points)
            {
                if (!point.Named)
                {
                    if (!counts.ContainsKey(point.Name))
                    {
                        counts.Add(point.Name, 0);
                    }
                    counts[point.Name]++;
                }
            }
            foreach (Point point in _points)
            {
                if (!point.Named && counts[point.Name] > 1)
                {
                    point.Name = string.Format(_runtime.Messages.Get("investigation.point-detail"),
                        point.Name, Mathf.RoundToInt((point.X + 960f) / 19.2f),
                        Mathf.RoundToInt((540f - point.Y) / 10.8f));
                }
            }
            // Cleared only after a full build, so a StateChanged arriving during the build is
            // lost.
            _dirty = false;
            _runtime.Trace("investigation_labels",
                "context=" + (_labelContext ?? "unavailable") + " named=" +
                _points.FindAll(point => point.Named).Count + " total=" + _points.Count);
            _runtime.Trace("investigation_points",
                "background=" + _background + " side=" + _side + " rows=" + _points.Count +
                " queries=" + _queryCount + " elapsedMs=" +
                ((Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency).ToString(
                    "0.###", CultureInfo.InvariantCulture));
        }

        private void EnsurePoints()
        {
            // Rebuilds when marked dirty or when the data array, background, scroll offset,
            // culture or label context differ from the last build. The float offset is compared
            // exactly.
            if (_dirty || _data != GSStatic.inspect_data_ || _background != bgCtrl.instance.bg_no ||
                _offset != bgCtrl.instance.bg_pos_x || _labelCulture != UiResources.Culture() ||
                _labelContext != (_runtime.InvestigationNames == null ? null :
                    _runtime.InvestigationNames.Context()))
            {
                BuildPoints();
            }
        }

        private void SetName(Point point)
        {
            string label = _runtime.InvestigationNames == null ? null :
                _runtime.InvestigationNames.Get(_labelContext, point.Data);
            // A null or empty label falls back to the screen-area name built from the point's
            // cursor position.
            point.Named = !string.IsNullOrEmpty(label);
            point.Name = point.Named ? label : PositionName(point.X, point.Y);
        }

        /// <summary>
        /// Maps the position to a 3 by 3 grid. (-480, 270) gives 0.25 and 0.25, so column 0 and row
        /// 0 make "tl". Min(2, …) keeps a value of exactly 1 in the last cell.
        /// </summary>
        private string PositionName(float x, float y)
        {
            float horizontal = Mathf.Clamp01((x + 960f) / 1920f);
            float vertical = Mathf.Clamp01((540f - y) / 1080f);
            string[] names = { "tl", "tc", "tr", "ml", "mc", "mr", "bl", "bc", "br" };
            int column = Mathf.Min(2, (int)(horizontal * 3));
            int row = Mathf.Min(2, (int)(vertical * 3));
            return string.Format(_runtime.Messages.Get("investigation.point"), _runtime.Messages.Get("investigation.position." + names[row * 3 + column]));
        }

        private Point CurrentPoint()
        {
            // No point when the capture came from another inspector or the cursor state is 0.
            if (_nativeCursor != _inspect || _nativeState == 0)
            {
                return null;
            }
            foreach (Point point in _points)
            {
                // A match needs both the same region object and the same message as the native
                // hit.
                if (ReferenceEquals(point.Data, _nativeRegion) && point.Data.message == _nativeMessage)
                {
                    return point;
                }
            }
            // A hovered region that the probes missed is added as a point at the cursor position.
            // It gets a stable index from _data and stays in the list, last in Navigate order,
            // until the next rebuild.
            if (_nativeRegion == null || _data == null || !Within(_inspect.pos_x, _inspect.pos_y))
            {
                return null;
            }
            int index = Array.IndexOf(_data, _nativeRegion);
            if (index < 0)
            {
                return null;
            }
            Point hovered = new Point
            {
                Data = _nativeRegion,
                Index = index,
                X = _inspect.pos_x,
                Y = _inspect.pos_y,
                Name = null
            };
            SetName(hovered);
            _points.Add(hovered);
            _runtime.Trace("investigation_native_hover_added",
                "index=" + index + " background=" + _background + " side=" + _side);
            return hovered;
        }

        private string PointText(Point point)
        {
            string name = point == null ? _runtime.Messages.Get("investigation.outside") : point.Name;
            // The examined wording applies only to a real point in state 3; outside is never
            // wrapped.
            return point != null && _nativeState == 3 ?
                string.Format(_runtime.Messages.Get("investigation.examined"), name) : name;
        }

        /// <summary>
        /// Bits 1, 2, 4 and 8 stand for left, right, up and down. A bit is set when the held key or
        /// left stick pushes toward a limit that the cursor is within 0.01 of. Right and down also
        /// treat the key guide strip below Y -400 as a limit.
        /// </summary>
        private int EdgeDirections()
        {
            float x = _inspect.pos_x;
            float y = _inspect.pos_y;
            padCtrl pad = padCtrl.instance;
            int directions = 0;
            if ((pad.GetKey(KeyType.LEFT, 2) || pad.axis_pos_L.x < 0f) && x <= _minX + 0.01f) directions |= 1;
            if ((pad.GetKey(KeyType.RIGHT, 2) || pad.axis_pos_L.x > 0f) &&
                (x >= _maxX - 0.01f || y < -400f && x >= _guideX - 0.01f)) directions |= 2;
            if ((pad.GetKey(KeyType.UP, 2) || pad.axis_pos_L.y > 0f) && y >= _maxY - 0.01f) directions |= 4;
            if ((pad.GetKey(KeyType.DOWN, 2) || pad.axis_pos_L.y < 0f) &&
                (y <= _minY + 0.01f || x > _guideX && y <= -399.99f)) directions |= 8;
            return directions;
        }

        private void ReadInspect()
        {
            // When inspection is unavailable, audio and edge state are reset so nothing stale
            // carries over to the next read.
            if (!CanInspect())
            {
                _audio.Reset();
                _feedback.Edge(0, _runtime.Speech.Clock);
                return;
            }
            bool sidesEnabled = GSMain_TanteiPart.IsBGSlide(bgCtrl.instance.bg_no);
            // Side is 2 for a background that does not slide; otherwise 1 when bg_pos_x is
            // positive and 0 when it is not.
            int side = sidesEnabled ? bgCtrl.instance.bg_pos_x > 0f ? 1 : 0 : 2;
            List<string> announcements = new List<string>();
            // A side change clears feedback and audio, forces a rebuild, and announces the scene
            // half on sliding backgrounds.
            if (_side != side)
            {
                _side = side;
                _dirty = true;
                _feedback.Clear();
                _audio.Reset();
                if (sidesEnabled)
                {
                    announcements.Add(_runtime.Messages.Get(side == 0 ? "investigation.left-scene" : "investigation.right-scene"));
                }
            }
            EnsurePoints();
            Point point = CurrentPoint();
            int direction = EdgeDirections();
            // The identity background:side:index is the key audio and feedback use, so the same
            // row on another side or background counts as a different point.
            _audio.Commit(_inspect, new Vector3(_inspect.pos_x, _inspect.pos_y, 0f),
                point == null ? null : _background + ":" + _side + ":" + point.Index, direction);
            string pointIdentity = point == null ? "outside" :
                _background + ":" + _side + ":" + point.Index;
            string text = PointText(point);
            // Text is added only when _feedback.Focus reports a change in the identity, the text
            // or the state; outside always passes state 0.
            if (_feedback.Focus(pointIdentity + ":" + text, point == null ? 0 : _nativeState))
            {
                announcements.Add(text);
            }
            if (_feedback.Edge(direction, _runtime.Speech.Clock))
            {
                CursorFeedbackAudio.Edge();
                announcements.Add(_runtime.Messages.Get("investigation.edge"));
            }
            // All announcements for one read go out in a single Ui call, joined by newlines.
            if (announcements.Count > 0)
            {
                _runtime.Presentation.Ui(_inspect, string.Join("\n", announcements.ToArray()));
            }
        }

        internal void Navigate(int direction)
        {
            if (!CanInspect())
            {
                return;
            }
            EnsurePoints();
            Point start = CurrentPoint();
            if (_points.Count == 0)
            {
                _runtime.Speech.Say(_runtime.Messages.Get("investigation.no-points"));
                return;
            }
            // The walk wraps around. With 5 points and no current one, +1 gives (-1+1+5)%5 = 0 and
            // -1 gives (0-1+5)%5 = 4; from 4, +1 gives 0.
            int currentIndex = start == null ? direction > 0 ? -1 : 0 : _points.IndexOf(start);
            Point point = _points[(currentIndex + direction + _points.Count) % _points.Count];
            INSPECT_DATA hit;
            // The target is probed again live, because the scene may have changed since the build;
            // a failure marks the list dirty and reports it as unavailable.
            uint message = InvestigationHooks.QueryAt(point.X, point.Y, out hit);
            if (!Within(point.X, point.Y) || !ReferenceEquals(hit, point.Data) ||
                message != point.Data.message || !IsHitMessage(message))
            {
                _dirty = true;
                _runtime.Speech.Say(_runtime.Messages.Get("investigation.point-unavailable"));
                return;
            }
            // The flag stops CursorCommitted from reading during the move, and finally clears it
            // even when SetCursorPos or RefreshCursor throws.
            _navigating = true;
            try
            {
                _inspect.SetCursorPos(point.X, point.Y);
                InvestigationHooks.RefreshCursor(_inspect);
            }
            finally
            {
                _navigating = false;
            }
            // After the refresh, the native capture must report the target region, or the move
            // counts as failed.
            Point landed = CurrentPoint();
            if (landed == null || !ReferenceEquals(landed.Data, point.Data))
            {
                _dirty = true;
                _runtime.Speech.Say(_runtime.Messages.Get("investigation.point-unavailable"));
                return;
            }
            // Feedback is cleared before the read, so the landed point is compared against an
            // empty history.
            _feedback.Clear();
            RequestInspect();
        }

        internal void DebugPoint(bool reload)
        {
            if (!_runtime.Settings.Debug || !CanInspect() || _runtime.InvestigationNames == null)
            {
                return;
            }
            if (reload)
            {
                // A reload forces a rebuild so that the new labels take effect, and speaks whether
                // the file loaded.
                bool loaded = _runtime.InvestigationNames.Reload();
                _dirty = true;
                _feedback.Clear();
                _runtime.Speech.Say(_runtime.Messages.Get(
                    loaded ? "investigation.file-reloaded" : "investigation.file-missing"),
                    false);
                RequestInspect();
                return;
            }
            EnsurePoints();
            Point point = CurrentPoint();
            if (point == null)
            {
                _runtime.Speech.Say(_runtime.Messages.Get("investigation.debug-no-point"));
                return;
            }
            string context = _runtime.InvestigationNames.Context();
            // Missing number and location fall back to the unlisted message and the bare context.
            string id = _runtime.InvestigationNames.Number(context, point.Data) ?? _runtime.Messages.Get("investigation.debug-unlisted");
            string location = _runtime.InvestigationNames.Location(context, point.Data) ?? context;
            string text = string.Format(
                _runtime.Messages.Get("investigation.debug-point"),
                id, point.Name, location, point.Data.message,
                InvestigationLabels.Region(point.Data));
            _runtime.Trace("investigation_debug_point",
                "id=" + id + " context=" + context + " region=" +
                InvestigationLabels.Region(point.Data) + " row=" + point.Index);
            _runtime.Speech.Say(text);
        }

        /// <summary>
        /// Returns a key for the active screen, checked in the order inspect, move, menu; null when
        /// none of them can be used.
        /// </summary>
        internal string Page()
        {
            if (CanInspect())
            {
                return "inspect:" + GSStatic.global_work_.title + ":" + GSStatic.global_work_.Room + ":" +
                    bgCtrl.instance.bg_no + ":" + bgCtrl.instance.bg_pos_x;
            }
            if (CanMove())
            {
                return "move:" + GSStatic.global_work_.Room;
            }
            if (CanMenu())
            {
                return "investigation:" + GSStatic.global_work_.Room + ":" + _menu.setting;
            }
            return null;
        }

        /// <summary>
        /// Also clears the topic history, so after a reset the next talk list compares against an
        /// empty history.
        /// </summary>
        internal void Reset()
        {
            _audio.Reset();
            Clear(_menu);
            Clear(_move);
            Clear(_inspect);
            _menu = null;
            _move = null;
            _talk = null;
            _inspect = null;
            _nativeCursor = null;
            _topics.Clear();
            _readMarks.Clear();
            _lockMarks.Clear();
            _history.Clear();
            _points.Clear();
            _data = null;
            _focus.Clear();
            _feedback.Clear();
            _side = -1;
        }

        public void Dispose()
        {
            Reset();
        }

        /// <summary>
        /// Last identity and text spoken for one owner.
        /// </summary>
        private sealed class Focus
        {
            internal string Identity;
            internal string Text;
        }

        /// <summary>
        /// One reachable inspection point: Index is the row in the inspect data, X and Y are cursor
        /// coordinates, and Named is true when the label came from InvestigationNames.
        /// </summary>
        private sealed class Point
        {
            internal INSPECT_DATA Data;
            internal int Index;
            internal float X;
            internal float Y;
            internal string Name;
            internal bool Named;
        }
    }
}
