/*
 * Voices the video-confrontation screen through the runtime's presentation layer. VideoTapeClock
 * maps each frame from 1 to 1420 to a clock text loaded from embedded XML. VideoTapeHandler
 * follows one MovieController between Begin and Close and turns native commit signals (image,
 * collision, cursor, mode, phase, input) into Request calls. Request queues Read, which announces
 * scene, playback mode, clickable targets and cursor focus only when they differ from what was
 * last spoken. A generation counter bumped by Close lets queued reads and help pauses recognise
 * that their movie is gone, and Navigate moves the native cursor onto a chosen target by probing
 * positions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace Soltaza.Accessibility.Ui
{
    internal static class VideoTapeClock
    {
        /// <summary>
        /// Each reading covers the inclusive frame range First to Last.
        /// </summary>
        private sealed class Reading { internal int First, Last; internal string Text; }
        private static readonly Reading[] Readings = Load();

        /// <summary>
        /// Requires the clock entries to tile frames 1 to 1420 in order with no gap or overlap:
        /// each first must be the previous last plus one, starting at 1, and each text must be
        /// eight characters. Entries 1-40 then 41-115 pass, while 1-40 then 42-115 throw. Any
        /// violation throws from the static initializer, so a partial table is never used.
        /// </summary>
        private static Reading[] Load()
        {
            var readings = new List<Reading>();
            int expected = 1;
            foreach (System.Xml.XmlElement node in UiResources.EmbeddedXml(
                "Soltaza.Accessibility.VideoFrames.xml").SelectNodes("/videoFrames/clock"))
            {
                int first = int.Parse(node.GetAttribute("first"));
                int last = int.Parse(node.GetAttribute("last"));
                string text = node.GetAttribute("text");
                if (first != expected || last < first || last > 1420 || text.Length != 8)
                {
                    throw new InvalidOperationException("Invalid reviewed video clock range.");
                }
                readings.Add(new Reading { First = first, Last = last, Text = text });
                expected = last + 1;
            }
            if (expected != 1421) throw new InvalidOperationException("Incomplete reviewed video clock coverage.");
            return readings.ToArray();
        }
        /// <summary>
        /// Linear search over the validated ranges; a frame outside 1 to 1420 throws instead of
        /// returning a default text.
        /// </summary>
        internal static string At(int frame)
        {
            foreach (var reading in Readings)
            {
                if (frame >= reading.First && frame <= reading.Last) return reading.Text;
            }
            throw new ArgumentOutOfRangeException("frame");
        }
    }

    internal sealed class VideoTapeHandler : IDisposable
    {
        private readonly UiRuntime _runtime;
        private MovieController _controller;
        private ConfrontWithMovie _owner;
        /// <summary>
        /// Increases on every Close; deferred callbacks compare a captured value with it to drop
        /// work meant for an earlier movie.
        /// </summary>
        private int _generation;
        private int _lastScene = -1;
        private int _lastMode = -1;
        /// <summary>
        /// The _last fields hold what Read last announced, while the _signal fields hold what
        /// commit signals last saw, so a commit requests a read only when scene, target mask or
        /// mode changed; -1 means unknown and makes the next comparison differ.
        /// </summary>
        private int _lastMask;
        private int _lastHit = -2;
        private int _signalScene = -1;
        private int _signalMask = -1;
        private int _signalMode = -1;
        /// <summary>
        /// _ready is set once native input is idle, _intro makes the first read name the scene,
        /// _force re-announces mode, scene and focus, _forceFocus only focus, _replayTargets lists
        /// every present target, and _navigating silences cursor commits while Navigate probes.
        /// </summary>
        private bool _ready, _intro, _force, _disposed, _navigating, _hasPosition, _forceFocus, _replayTargets;
        private Vector3 _position;
        private MovieController _helpController;
        private int _helpGeneration;
        private bool _helpWasPaused;

        internal int Generation { get { return _generation; } }
        internal bool Owns(int generation)
        {
            return !_disposed && _controller != null && generation == _generation;
        }

        internal VideoTapeHandler(UiRuntime runtime) { _runtime = runtime; }
        /// <summary>
        /// Generation 3 while detailing gives "video:3:detail".
        /// </summary>
        internal string Page { get { return "video:" + _generation + ":" + (_owner != null && _owner.IsDetailing ? "detail" : "confront"); } }

        /// <summary>
        /// Returns the index of the last SceneStarts entry not above the frame, or -1 outside 1 to
        /// 1420. Frame 120 passes 41 and 116 but stops at 216, giving 2; SceneKeys[2] then selects
        /// the message video.description-18.
        /// </summary>
        internal static int SceneAt(int frame)
        {
            if (frame < 1 || frame > 1420) return -1;
            int result = 0;
            for (int i = 1; i < SceneStarts.Length; i++)
            {
                if (frame >= SceneStarts[i]) result = i; else break;
            }
            return result;
        }

        /// <summary>
        /// True only when this movie is the active, visible, playing foreground in a focused
        /// window; any open option or save screen, fade, story autoplay, blocking assistance,
        /// blocking story box or slider makes it false.
        /// </summary>
        private bool Foreground()
        {
            if (_disposed || _controller == null || _owner == null || _owner != ConfrontWithMovie.instance
                || _controller != _owner.controller || !_controller.enabled || !_controller.is_play
                || !NativeFields.Visible(_controller) || !Application.isFocused
                || !GSMain.is_active_ || advCtrl.instance == null || !advCtrl.instance.active) return false;
            if (_runtime.Assistance != null && _runtime.Assistance.BlocksInput) return false;
            if (optionCtrl.instance != null && optionCtrl.instance.is_open) return false;
            if (SaveLoadUICtrl.instance != null && SaveLoadUICtrl.instance.is_open) return false;
            if (_runtime.StoryUi != null && _runtime.StoryUi.BoxBlocks()) return false;
            if (autoPlayCtrl.instance != null && autoPlayCtrl.instance.isStoryMode()) return false;
            if (fadeCtrl.instance != null && fadeCtrl.instance.status != fadeCtrl.Status.NONE) return false;
            if (recordListCtrl.instance != null && recordListCtrl.instance.is_open && !_owner.IsDetailing) return false;
            return bgCtrl.instance == null || !bgCtrl.instance.is_slider;
        }

        /// <summary>
        /// The screen image's texture must be named after the current frame in five digits, so
        /// frame 42 needs texture 00042; text is never read for a frame the image has not shown
        /// yet.
        /// </summary>
        private bool HasFrame()
        {
            if (_controller == null || SceneAt(_controller.Frame) < 0) return false;
            var image = (RawImage)Screen.GetValue(_controller);
            return image != null && NativeFields.Visible(image) && image.enabled && image.texture != null
                && image.texture.name == _controller.Frame.ToString("D5", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// True only when the sub-window routine has no_0 equal to 29 and no_1 equal to 1, 3 or 4
        /// with no pending request, bar request or busy count, and the key guide is settled on a
        /// story guide with cursor and collision player enabled.
        /// </summary>
        private bool Interactive()
        {
            if (_owner == null || _controller == null || _owner.IsDetailing || _owner.auto_play || !_ready
                || advCtrl.instance == null || advCtrl.instance.sub_window_ == null) return false;
            var sub = advCtrl.instance.sub_window_;
            var routine = sub.GetCurrentRoutine();
            if (routine == null || routine.r.no_0 != 29 || sub.req_ != SubWindow.Req.NONE
                || sub.bar_req_ != SubWindow.BarReq.NONE || sub.busy_ != 0) return false;
            if (routine.r.no_1 != 1 && routine.r.no_1 != 3 && routine.r.no_1 != 4) return false;
            var guide = _owner.movie_guide;
            if (guide == null || !guide.active || !NativeFields.Visible(guide) || guide.CheckOpen() || guide.CheckClose()) return false;
            return (guide.current_guide == keyGuideBase.Type.MAINSTORY || guide.current_guide == keyGuideBase.Type.SIDESTORY)
                && _owner.cursor != null && _owner.cursor.enabled && NativeFields.Visible(_owner.cursor)
                && _owner.collision_player != null && _owner.collision_player.enabled;
        }
        /// <summary>
        /// Detail view and autoplay are readable without the interactive checks; otherwise the
        /// screen must be interactive.
        /// </summary>
        internal bool CanRead()
        {
            return Foreground() && HasFrame() && (_owner.IsDetailing || _owner.auto_play || Interactive());
        }
        /// <summary>
        /// Rects returns an empty list while collision data lags behind the shown frame, so
        /// navigation waits until all four slots describe the current frame.
        /// </summary>
        internal bool CanNavigate() { return CanRead() && Interactive() && Rects().Count == 4; }
        internal bool HasDirectionalCursor { get { return CanNavigate(); } }
        internal string Help { get { return _runtime.Messages.Get(CanNavigate() ? "video.help" : "video.help-view"); } }

        internal string NativeGuide
        {
            get
            {
                var guide = _owner == null ? null : _owner.movie_guide;
                if (guide == null || !guide.active || !NativeFields.Visible(guide) || guide.CheckOpen() || guide.CheckClose()) return null;
                if (guide.current_guide != keyGuideBase.Type.MAINSTORY && guide.current_guide != keyGuideBase.Type.SIDESTORY
                        && guide.current_guide != keyGuideBase.Type.MOVIE_CONFRONT) return null;
                return _runtime.Batch.ReadGuideText(guide);
            }
        }

        /// <summary>
        /// Always closes the previous session first, then adopts the controller only if it belongs
        /// to the current ConfrontWithMovie singleton; otherwise the handler stays idle.
        /// </summary>
        internal void Begin(MovieController controller)
        {
            Close();
            if (_disposed || ConfrontWithMovie.instance == null || controller != ConfrontWithMovie.instance.controller) return;
            _controller = controller;
            _owner = ConfrontWithMovie.instance;
            _intro = true;
        }

        /// <summary>
        /// A press marks the screen not ready; the first report without a press afterwards makes it
        /// ready and requests a read, so repeated idle reports request only once.
        /// </summary>
        internal void InputReady(ConfrontWithMovie owner, KeyType key, bool pressed)
        {
            if (_owner == null || _owner != owner) return;
            if (pressed) { _ready = false; return; }
            if (!_ready) { _ready = true; Request(); }
        }

        internal void GuideReady(keyGuideBoard guide)
        {
            if (_owner != null && guide == _owner.movie_guide) Request();
        }

        private static readonly FieldInfo Screen = UiResources.Field(typeof(MovieController), "screen");
        private static readonly FieldInfo Pausing = UiResources.Field(typeof(MovieController), "isPausing");
        private static readonly FieldInfo Speed = UiResources.Field(typeof(MovieController), "speed_rate");
        private static readonly FieldInfo Touch = UiResources.Field(typeof(FingerCursor), "touch_rect");

        /// <summary>
        /// A stopped movie ends the session; otherwise _signalMode is re-armed so the next image or
        /// collision commit compares afresh.
        /// </summary>
        internal void ModeCommitted(MovieController controller)
        {
            if (controller != _controller) return;
            if (!controller.is_play) { Close(); return; }
            _signalMode = -1;
            Request();
        }

        /// <summary>
        /// Returns 0 when paused, 2 when rewinding, 3 when playing faster than speed 1, and 1
        /// otherwise; the number selects the video.mode message.
        /// </summary>
        private int Mode()
        {
            if ((bool)Pausing.GetValue(_controller)) return 0;
            if (_controller.State == MovieController.PlayState.Rewind) return 2;
            return (float)Speed.GetValue(_controller) > 1f ? 3 : 1;
        }

        /// <summary>
        /// One slot per native collision rect, null for a missing or inactive rect, so a slot index
        /// stays the target index. The list is empty when the collision data belongs to a different
        /// frame than the controller shows.
        /// </summary>
        private List<RectTransform> Rects()
        {
            var result = new List<RectTransform>();
            if (_owner == null || _owner.collision_player == null || _controller == null || _owner.collision_player.previousFrame != _controller.Frame) return result;
            foreach (var rect in _owner.collision_player.Rects)
                result.Add(rect != null && rect.gameObject.activeInHierarchy ? rect : null);
            if (result.Count == 0) return result;
            // Native priority and messages use exactly four slots.
            // Any other count means the game file changed, so do not guess.
            if (result.Count != 4)
                throw new InvalidOperationException("Native video collision dataset count changed.");
            return result;
        }
        /// <summary>
        /// Bit i is set for each present slot; slots 0 and 2 present give 5.
        /// </summary>
        private static int Mask(List<RectTransform> rects)
        {
            int mask = 0;
            for (int i = 0; i < rects.Count; i++) if (rects[i] != null) mask |= 1 << i;
            return mask;
        }
        private string Target(int index)
        {
            // Slot 3 uses its own message while the frame is below 899.
            return _runtime.Messages.Get(index == 3 && _controller.Frame < 899 ? "video.target-coat" : "video.target-" + index);
        }
        private string Timed(string text) { return string.Format(_runtime.Messages.Get("video.timed"), VideoTapeClock.At(_controller.Frame), text); }

        /// <summary>
        /// Reacts only when the routine's no_1 changes into 1; arriving from 3 or 4 also forces a
        /// full re-announcement with every target listed.
        /// </summary>
        internal void PhaseCommitted(SubWindow sub, int previous)
        {
            if (_owner == null || advCtrl.instance == null || sub != advCtrl.instance.sub_window_) return;
            var routine = sub.GetCurrentRoutine();
            if (routine != null && routine.r.no_1 != previous && routine.r.no_1 == 1)
            {
                _ready = true;
                if (previous == 3 || previous == 4) { _force = true; _replayTargets = true; }
                Request();
            }
        }
        /// <summary>
        /// The native collision number, or -1 when it falls outside the list or names an absent
        /// slot.
        /// </summary>
        private int Hit(List<RectTransform> rects)
        {
            int hit = _owner.cursor.GetCollidedNo();
            return hit >= 0 && hit < rects.Count && rects[hit] != null ? hit : -1;
        }

        /// <summary>
        /// Image commits compare scene and mode only; the target mask is left to collision commits.
        /// </summary>
        internal void ImageCommitted(MovieController controller)
        {
            if (controller != _controller || controller == null) return;
            int scene = SceneAt(controller.Frame), mode = Mode();
            if (scene != _signalScene || mode != _signalMode)
            {
                _signalScene = scene; _signalMode = mode; Request();
            }
        }

        internal void CollisionCommitted(MovieCollisionPlayer player)
        {
            if (_owner == null || player != _owner.collision_player || _controller == null) return;
            int scene = SceneAt(_controller.Frame), mode = Mode();
            // Mask is held at 0 in detail view and autoplay so targets are not tracked there.
            int mask = _owner.IsDetailing || _owner.auto_play ? 0 : Mask(Rects());
            if (scene != _signalScene || mask != _signalMask || mode != _signalMode)
            {
                _signalScene = scene; _signalMask = mask; _signalMode = mode; Request();
            }
        }

        internal void CursorCommitted(FingerCursor cursor)
        {
            // Cursor moves made by Navigate's probing are ignored, and only X or Y changes request
            // a read.
            if (_owner == null || cursor != _owner.cursor || _navigating) return;
            var position = cursor.transform.localPosition;
            bool changed = !_hasPosition || position.x != _position.x || position.y != _position.y;
            _hasPosition = true;
            _position = position;
            if (changed) Request();
        }

        /// <summary>
        /// Captures controller and generation so the deferred read is dropped if Close or Begin ran
        /// in between or the handler was disposed; a read failure is reported instead of
        /// propagating.
        /// </summary>
        private void Request()
        {
            var controller = _controller;
            int generation = _generation;
            if (controller == null || _runtime.Presentation == null) return;
            _runtime.Presentation.ReadUi(controller, () =>
            {
                if (_disposed || _controller != controller || generation != _generation) return;
                try { Read(); } catch (Exception ex) { _runtime.ReadFailure("video-read", ex, "read_failed"); }
            });
        }

        /// <summary>
        /// Builds one message from only what changed since the last read, then clears the one-shot
        /// flags whether or not anything is spoken.
        /// </summary>
        private void Read()
        {
            if (!CanRead()) return;
            int scene = SceneAt(_controller.Frame), mode = Mode();
            var parts = new List<string>();
            if (_intro)
            {
                parts.Add(Timed(_runtime.Messages.Get("video.scene"))); _intro = false;
            }
            if (mode != _lastMode || _force)
            {
                parts.Add(_runtime.Messages.Get("video.mode-" + mode));
                _lastMode = mode;
            }
            if (scene != _lastScene || _force)
            {
                parts.Add(Timed(_runtime.Messages.Get("video.description-" + SceneKeys[scene])));
                _lastScene = scene;
            }
            if (CanNavigate())
            {
                var rects = Rects();
                // Last mask 0101 and current mask 0110 give appeared 0010 and disappeared 0001.
                int mask = Mask(rects), appeared = mask & ~_lastMask, disappeared = _lastMask & ~mask;
                int hit = Hit(rects);
                if (disappeared != 0) soundCtrl.instance.PlaySE(51, true);
                if (appeared != 0) soundCtrl.instance.PlaySE(363, true);
                var available = new List<string>();
                int announce = appeared | (_replayTargets ? mask : 0);
                for (int i = 0; i < 4; i++) if ((announce & (1 << i)) != 0) available.Add(Target(i));
                if (available.Count != 0) parts.Add(Timed(string.Format(_runtime.Messages.Get("video.available"), string.Join("; ", available.ToArray()))));
                // Focus is spoken when the hit changed to a target that was not just listed as
                // appeared, or when forced; a hit of -1 speaks no-targets or outside depending on
                // whether any target exists.
                if ((hit != _lastHit && hit >= 0 && (appeared & (1 << hit)) == 0) || _force || _forceFocus)
                    parts.Add(hit < 0 ? _runtime.Messages.Get(mask == 0 ? "video.no-targets" : "video.outside") : Target(hit));
                _lastMask = mask;
                _lastHit = hit;
            }
            var nativeGuide = NativeGuide;
            if (!string.IsNullOrEmpty(nativeGuide) && _runtime.Assistance != null)
            {
                var assisted = _runtime.Assistance.AutomaticGuide(_owner.movie_guide, nativeGuide);
                if (!string.IsNullOrEmpty(assisted)) parts.Add(assisted);
            }
            _force = false; _forceFocus = false; _replayTargets = false;
            if (parts.Count > 0) _runtime.Presentation.Ui(_controller, string.Join("\n", parts.ToArray()), null);
        }

        internal void Repeat()
        {
            if (!CanRead()) return;
            _force = true;
            Request();
        }

        internal static readonly int[] SceneStarts = { 1, 41, 116, 216, 281, 321, 401, 451, 465, 485, 505, 521, 641, 681, 801, 841, 883, 899, 928, 941, 1161, 1201, 1321, 1361 };
        /// <summary>
        /// Indexed by the result of SceneAt, so it must keep the same 24 entries as SceneStarts,
        /// whose ascending order lets SceneAt stop early.
        /// </summary>
        private static readonly int[] SceneKeys = { 0, 1, 18, 19, 2, 3, 4, 5, 20, 6, 21, 7, 8, 9, 10, 11, 12, 22, 23, 13, 14, 15, 16, 17 };

        internal void Navigate(int direction)
        {
            // With no present targets the cursor is not moved and only the focus is re-announced.
            if (!CanNavigate() || direction == 0) return;
            var rects = Rects();
            if (Mask(rects) == 0)
            {
                _forceFocus = true; Request(); return;
            }
            int original = Hit(rects), target = -1;
            for (int step = 1; step <= 4; step++)
            {
                // From the current hit, slots are tried in the given direction wrapping modulo 4,
                // the double modulo keeping negative sums in range; hit 1 going backward tries 0
                // then 3. With no hit, the search starts at slot 0 going forward or slot 3 going
                // backward. A non-zero mask guarantees a target, possibly the current hit itself.
                int i = original < 0 ? (direction < 0 ? 4 - step : step - 1) : ((original + (direction < 0 ? -step : step)) % 4 + 4) % 4;
                if (rects[i] != null) { target = i; break; }
            }
            var cursor = _owner.cursor;
            Vector3 position = cursor.transform.localPosition;
            var corners = new Vector3[4];
            var touchCorners = new Vector3[4];
            rects[target].GetWorldCorners(corners);
            var touch = (RectTransform)Touch.GetValue(cursor);
            touch.GetWorldCorners(touchCorners);
            Vector3 cursorPosition = cursor.transform.position;
            // Candidate points of the cursor's touch rect relative to the cursor position, centre
            // first and then its four corners; Unity gives world corners as bottom-left, top-left,
            // top-right, bottom-right.
            var offsets = new[] {
                (touchCorners[0] + touchCorners[2]) * 0.5f - cursorPosition,
                touchCorners[0] - cursorPosition,
                touchCorners[1] - cursorPosition,
                touchCorners[2] - cursorPosition,
                touchCorners[3] - cursorPosition
            };
            bool success = false;
            _navigating = true;
            try
            {
                // Each touch point is tried at the target's centre and quarter positions, up to 5
                // × 9 = 45 placements; the wanted position is where the cursor must go for that
                // touch point to land on the target point.
                float[] fractions = { 0.5f, 0.25f, 0.75f };
                foreach (var offset in offsets)
                {
                    foreach (var horizontal in fractions)
                    {
                        foreach (var vertical in fractions)
                        {
                            var wantedWorld = corners[0] + (corners[3] - corners[0]) * horizontal
                                + (corners[1] - corners[0]) * vertical - offset;
                            var wanted = cursor.transform.parent.InverseTransformPoint(wantedWorld);
                            // Keep each visual point inside native range.
                            var range = cursor.MovableRange;
                            wanted.x = Mathf.Clamp(wanted.x, range.x, range.x + range.width);
                            wanted.y = Mathf.Clamp(wanted.y, range.y, range.y + range.height);
                            // Past the key guide scroll limit, lift any point
                            // below Y=-400 to that edge.
                            if (wanted.x > cursor.movie_keyguide_scroll_limit && wanted.y < -400f)
                                wanted.y = -400f;
                            wanted.z = position.z;
                            // Each probe moves the real cursor and asks the native collision test;
                            // the first position that hits the target is kept.
                            cursor.transform.localPosition = wanted;
                            if (cursor.GetCollidedNo() == target) { success = true; break; }
                        }
                        if (success) break;
                    }
                    if (success) break;
                }
                // On failure or an exception the cursor returns to where it started, and
                // _navigating is cleared in every case so cursor commits resume.
                if (!success) cursor.transform.localPosition = position;
            }
            catch { cursor.transform.localPosition = position; throw; }
            finally { _navigating = false; }
            if (!success)
            {
                _runtime.Presentation.Ui(_controller, _runtime.Messages.Get("video.unreachable"), null);
                return;
            }
            // Records the new position so the next cursor commit for it is not treated as a
            // change, then forces a focus announcement.
            _position = cursor.transform.localPosition; _hasPosition = true;
            _forceFocus = true;
            Request();
        }

        internal void PauseForHelp()
        {
            // Only one help pause is held at a time; the earlier pause state is saved so restoring
            // leaves an already paused movie paused.
            if (!CanRead() || _helpController != null) return;
            _helpController = _controller; _helpGeneration = _generation;
            _helpWasPaused = (bool)Pausing.GetValue(_controller);
            Pausing.SetValue(_controller, true);
        }

        internal void RestoreAfterHelp()
        {
            // Restores only for the same controller and generation, so a movie that replaced the
            // paused one is left alone; the saved record is dropped either way.
            if (_helpController != null && _helpController == _controller && _helpGeneration == _generation) Pausing.SetValue(_controller, _helpWasPaused);
            _helpController = null;
        }

        internal void HelpReturned()
        {
            if (_controller != null)
            {
                _signalMode = -1;
                Request();
            }
        }

        internal void Close()
        {
            // Must run before the generation increment and the clearing of _controller, because it
            // restores only while both still match.
            RestoreAfterHelp();
            if (_controller != null && _runtime.Presentation != null) _runtime.Presentation.ClearUi(_controller);
            _generation++; _controller = null; _owner = null; _ready = _intro = _force = _forceFocus = _hasPosition = _replayTargets = false;
            _lastScene = _lastMode = _lastHit = -1; _lastMask = 0;
            _signalScene = _signalMask = _signalMode = -1;
        }
        internal void Stop(MovieController controller) { if (controller == _controller) Close(); }
        /// <summary>
        /// Close runs before _disposed is set; afterwards Begin and every queued read return
        /// without work.
        /// </summary>
        public void Dispose() { Close(); _disposed = true; }
    }
}
