/*
 * Adds an accessible layer to the dying-message marker puzzle. Harmony patches in
 * DyingMessageHooks pass native state commits, cursor updates, board-body calls, the answer check
 * and touch queries to the one DyingMessageHandler reached through UiRuntime.Current. Once the
 * native state reads 2, the handler captures the puzzle's points and sprites. It then either runs
 * its own DyingMessageState editor in place of the board body and cursor, or narrates what the
 * native cursor is over. Speech is queued through Presentation.ReadUi callbacks that a generation
 * counter invalidates whenever Close resets the session. At state 3 the adapted answer is judged
 * and returned in place of the native check; any exception caught by Safe marks the handler failed
 * so the native game carries on alone.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace Soltaza.Accessibility.Ui
{
    // Complete session state for the unchanged board-side marker puzzle.
    internal sealed class DyingMessageHandler : IDisposable
    {
        /// <summary>
        /// Reflected handles to private native members, looked up once through UiResources.Field
        /// and read from the live owner, utility or cursor each time they are used.
        /// </summary>
        private static readonly FieldInfo NativeState = UiResources.Field(typeof(DyingMessageMiniGame), "SwDiemesProcState_");
        private static readonly FieldInfo Points = UiResources.Field(typeof(DyingMessageUtil), "converted_point_");
        private static readonly FieldInfo Sprites = UiResources.Field(typeof(DyingMessageMiniGame), "sprite_list_");
        private static readonly FieldInfo UtilityState = UiResources.Field(typeof(DyingMessageUtil), "stete_");
        private static readonly FieldInfo StartIndex = UiResources.Field(typeof(DyingMessageUtil), "linepoint_start_index_");
        private static readonly FieldInfo Lines = UiResources.Field(typeof(DyingMessageUtil), "line_list_");
        private static readonly FieldInfo Limits = UiResources.Field(typeof(MiniGameCursor), "cursor_limit_");
        /// <summary>
        /// _points and _sprites are captured together at the first state-2 commit of a session and
        /// are index-aligned: _sprites[i] is the marker drawn for _points[i].
        /// </summary>
        private readonly UiRuntime _runtime;
        private DyingMessageMiniGame _owner;
        private DyingMessageUtil _utility;
        private GSPoint4[] _points;
        private Sprite[] _sprites;
        private readonly DyingMessageView _view = new DyingMessageView();
        private readonly InvestigationFeedback _feedback = new InvestigationFeedback();
        /// <summary>
        /// Announcements queued by Say; Read puts them ahead of everything else it speaks, then
        /// clears them.
        /// </summary>
        private readonly List<string> _pendingText = new List<string>();
        private DyingMessageState _editor;
        private Language _language;
        /// <summary>
        /// Close increments _generation, so a ReadUi callback queued for an earlier session sees a
        /// different value and does nothing.
        /// </summary>
        private int _generation;
        /// <summary>
        /// Frame number of the last input BeforeBody consumed, or -1 after Close, so one key press
        /// is handled at most once per frame.
        /// </summary>
        private int _inputFrame = -1;

        // Focus area: 0 cells, 1 sources, 2 actions.
        private int _area = 1;
        /// <summary>
        /// In the sources area the source index is _column * 3 + _row. In the cells area each cell
        /// takes two columns of three rows, and the slot is _column % 2 * 3 + _row.
        /// </summary>
        private int _column;
        private int _row;
        private int _action;
        /// <summary>
        /// Last cells-area position, restored when a picked source sends focus back to the grid.
        /// </summary>
        private int _gridColumn;
        private int _gridRow;
        /// <summary>
        /// _braille selects the adapted editor over narration of the native board; _main is true
        /// only between a state-2 commit and the next other state.
        /// </summary>
        private bool _braille;
        private bool _main;
        private bool _intro;
        private bool _repeat;
        private bool _disposed;
        /// <summary>
        /// Set at the state-3 commit and read by TryResult to override the native answer check.
        /// </summary>
        private bool _submission;
        private bool _accepted;
        private bool _failed;
        /// <summary>
        /// Last announced native target as "point:utilityState:lineCount"; null forces the next
        /// native read to speak.
        /// </summary>
        private string _nativeIdentity;
        private string _edgeText;
        /// <summary>
        /// Cursor position from the previous CursorCommitted call, used to detect movement.
        /// </summary>
        private Vector3 _lastCursor;

        internal DyingMessageHandler(UiRuntime runtime) { _runtime = runtime; }
        /// <summary>
        /// Null whenever CanRead fails; otherwise names the active mode, for example
        /// "dying-message:braille".
        /// </summary>
        internal string Page => !CanRead() ? null :
            "dying-message:" + (_braille ? "braille" : "native");
        /// <summary>
        /// True only while the editor is in charge: not failed, owning a native instance, adapted
        /// mode chosen and the main state committed.
        /// </summary>
        internal bool IsAdapted => !_failed && _owner != null && _braille && _main;
        /// <summary>
        /// The body hook asks this so only the utility captured during the main state is
        /// intercepted.
        /// </summary>
        internal bool OwnsUtility(DyingMessageUtil utility) => _main && utility == _utility;
        // The adapted editor replaces the native board cursor.
        internal bool SuppressCursor(MiniGameCursor cursor) =>
            IsAdapted && _utility != null && cursor == _utility.cursor;

        /// <summary>
        /// Close runs first and bumps the generation, so callbacks from a previous instance are
        /// discarded before the new owner is stored.
        /// </summary>
        internal void Begin(DyingMessageMiniGame owner)
        {
            // A new native instance starts a complete fresh puzzle/editor session.
            Close(); _owner = owner; _failed = false;
        }

        internal bool CanRead()
        {
            // Stale or inactive sessions are rejected first: the owner must still be the native
            // singleton with its body active, and the game window must have focus.
            if (_disposed || _failed || !_main || _owner == null ||
                _owner != DyingMessageMiniGame.instance || !_owner.body_active ||
                !Application.isFocused) return false;
            keyGuideBoard guide = keyGuideCtrl.instance;
            // Reading needs the visible board with its settled marker guide and no modal surface.
            return advCtrl.instance != null && advCtrl.instance.active && NativeFields.Visible(_owner) &&
                !(_runtime.Assistance?.BlocksInput == true) &&
                (optionCtrl.instance == null || !optionCtrl.instance.is_open) &&
                (SaveLoadUICtrl.instance == null || !SaveLoadUICtrl.instance.is_open) &&
                (recordListCtrl.instance == null || !recordListCtrl.instance.is_open) &&
                !(_runtime.StoryUi?.BoxBlocks() == true) &&
                !(autoPlayCtrl.instance != null && autoPlayCtrl.instance.isStoryMode()) &&
                fadeCtrl.instance != null && fadeCtrl.instance.status == fadeCtrl.Status.NONE &&
                guide != null && guide.active && guide.current_guide == keyGuideBase.Type.substance_marker &&
                !guide.CheckOpen() && !guide.CheckClose();
        }

        // Reads only committed native states; intermediate display states are ignored.
        internal void StateCommitted(DyingMessageMiniGame owner)
        {
            // Commits from another instance, or after a failure, are ignored.
            if (owner != _owner || _failed) return;
            // The native state is an enum held in a private field; Convert.ToInt32 unboxes it for
            // comparison with the numeric cases below.
            int state = Convert.ToInt32(NativeState.GetValue(owner));
            if (state == 2)
            {
                // The capture runs once per session, at the first state-2 commit. Any missing or
                // mismatched resource throws, which Safe turns into Fail.
                if (_utility == null)
                {
                    _utility = DyingMessageUtil.instance;
                    if (_utility == null)
                        throw new InvalidOperationException("Dying message utility missing.");
                    _points = (GSPoint4[])Points.GetValue(_utility);
                    if (_points == null || _points.Length == 0)
                        throw new InvalidOperationException("Dying message points not committed.");
                    // The sprite list must match the point list one to one, because sprites are
                    // later drawn by point index.
                    var sprites = (List<KeyValuePair<GameObject, AssetBundleSprite>>)Sprites.GetValue(owner);
                    if (sprites.Count != _points.Length)
                        throw new InvalidOperationException("Dying message sprite/point count mismatch.");
                    _sprites = new Sprite[sprites.Count];
                    for (int i = 0; i < sprites.Count; i++)
                    {
                        _sprites[i] = sprites[i].Value.sprite_renderer_.sprite;
                        if (_sprites[i] == null)
                            throw new InvalidOperationException("Dying message point sprite missing.");
                    }
                    // The language is recorded with the resources, and _intro makes the first read
                    // announce the scene and help.
                    _language = GSStatic.global_work_.language; _intro = true;
                }
                // The captured sprites and points belong to one language, so a change mid-session
                // throws instead of reading stale resources.
                if (_language != GSStatic.global_work_.language)
                    throw new InvalidOperationException("Dying message language changed without native resource rebuild.");
                _main = true;
                // Adaptation follows the speech preference but is forced off in story mode, where
                // the visible native board is kept.
                bool braille = _runtime.Speech.Preferences.PuzzleAdaptation;
                if (autoPlayCtrl.instance != null && autoPlayCtrl.instance.isStoryMode())
                    braille = false;
                // Switching mode clears the native target memory and edge feedback and
                // re-announces the scene for the new mode.
                if (braille != _braille)
                {
                    // Settings changes restart at the puzzle/editor scene surface.
                    _braille = braille; _intro = true; _nativeIdentity = null;
                    _feedback.Clear(); Hide();
                }
                // The editor is created once per session and survives later state-2 commits, for
                // example after an options screen closes.
                if (_braille && _editor == null) _editor = new DyingMessageState(_points.Length);
                Request(); return;
            }
            // At state 3 a result is recorded only for an adapted session. It counts as accepted
            // only if no source is still held and BaseAccept approves the cell masks, so ending
            // while holding a source is a rejection.
            if (state == 3)
            {
                _submission = _braille && _main;
                _accepted = _submission && _editor != null && _editor.Held < 0 &&
                    DyingMessageAnswers.BaseAccept(_language, _editor.Masks());
            }
            // Every state other than 2 leaves the main phase and hides output; state 0 also ends
            // the session.
            _main = false; Hide();
            if (state == 0) Close();
        }
        /// <summary>
        /// True only for an adapted submission of this instance; the Result hook then skips the
        /// native check and returns result instead.
        /// </summary>
        internal bool TryResult(DyingMessageMiniGame owner, out bool result)
        {
            result = _accepted;
            return !_failed && owner == _owner && _submission;
        }

        /// <summary>
        /// Hides output without resetting the editor. Edge(0) clears corner feedback, and any
        /// queued speech is dropped.
        /// </summary>
        internal void Hide()
        {
            _view.Hide();
            _pendingText.Clear(); _feedback.Edge(0, _runtime.Speech.Clock);
            if (_owner != null && _runtime.Presentation != null) _runtime.Presentation.ClearUi(_owner);
        }
        /// <summary>
        /// Re-runs the state-2 path after an options or save/load screen closes, which re-reads the
        /// adaptation preference and requests a fresh read.
        /// </summary>
        internal void Resume()
        {
            if (_main && _owner != null) StateCommitted(_owner);
        }
        /// <summary>
        /// The owner and generation are captured so a deferred callback runs only for the same
        /// session; exceptions inside Read go to Fail instead of escaping into the presentation
        /// layer.
        /// </summary>
        private void Request()
        {
            if (_owner == null || _runtime.Presentation == null) return;
            var owner = _owner;
            int generation = _generation;
            _runtime.Presentation.ReadUi(owner, () =>
            {
                if (owner != _owner || generation != _generation || _failed) return;
                try { Read(); } catch (Exception error) { Fail(error); }
            });
        }
        /// <summary>
        /// Null or empty text is ignored; anything else is queued and triggers a read.
        /// </summary>
        private void Say(string text)
        {
            if (!string.IsNullOrEmpty(text)) { _pendingText.Add(text); Request(); }
        }

        /// <summary>
        /// Message keys are looked up under the "dying." prefix; F formats the looked-up text with
        /// positional arguments.
        /// </summary>
        private string T(string key) => _runtime.Messages.Get("dying." + key);
        private string F(string key, params object[] args) => string.Format(T(key), args);
        /// <summary>
        /// Builds the spoken focus with one-based numbers. Sources: column 1, row 2 gives index 5,
        /// spoken as source 6. Cells: column 3, row 1 gives cell 1 (spoken 2) and slot 1 * 3 + 1 =
        /// 4 (spoken 5).
        /// </summary>
        private string FocusText()
        {
            if (_area == 1)
            {
                int source = _column * 3 + _row;
                return F("source", source + 1) + " " + T(_editor.Used(source) ? "used" : "available");
            }
            if (_area == 2) return T(_action == 0 ? "add" : "remove-cell");
            int cell = _column / 2, publicSlot = _column % 2 * 3 + _row;
            return F("slot", cell + 1, publicSlot + 1) + " " +
                T(_editor.At(cell, publicSlot) < 0 ? "empty" : "filled");
        }
        /// <summary>
        /// Names the current pad bindings for the four stick directions and Ok, so help matches the
        /// player's key configuration.
        /// </summary>
        internal string Help => F("navigation", Key(KeyType.LeftStickLeft), Key(KeyType.LeftStickRight),
            Key(KeyType.LeftStickUp), Key(KeyType.LeftStickDown)) + "\n" + F("controls", Key(KeyType.Ok));
        private static string Key(KeyType key) => ImageText.KeyName(padCtrl.instance.GetKeyCode(key));
        /// <summary>
        /// Uses the first non-null font found on the native message board lines, and throws if none
        /// is available.
        /// </summary>
        private Font Font()
        {
            // Board line resources are committed; reuse their actual theme font.
            if (messageBoardCtrl.instance != null)
                foreach (Text line in messageBoardCtrl.instance.line_list)
                    if (line != null && line.font != null) return line.font;
            throw new InvalidOperationException("Dying message native font unavailable.");
        }
        /// <summary>
        /// Reading stops and output hides as soon as the board is not readable, so nothing is
        /// spoken over modal surfaces or transitions.
        /// </summary>
        private void Read()
        {
            if (!CanRead()) { Hide(); return; }
            var parts = new List<string>();
            // The scene line and help are spoken once per session or mode switch.
            if (_intro)
            {
                parts.Add(T(_braille ? "scene-grid" : "scene-native")); parts.Add(Help);
                _intro = false;
            }
            // In adapted mode the focus line carries the held source, a repeat request adds the
            // full cell summary first, and the view is redrawn with the same focus and help text.
            if (_braille)
            {
                string focus = FocusText();
                if (_editor.Held >= 0) focus = NativeFields.Join(focus, F("holding", _editor.Held + 1));
                if (_repeat) parts.Add(Summary());
                parts.Add(focus);
                _view.Render(Font(), _runtime.Messages, _editor, _sprites, _area, _column, _row, _action,
                    focus, Help);
            }
            else
            {
                // In native mode a line is spoken only when the hit point, utility state or line
                // count changes, or when a repeat is requested.
                int point = Hit();
                int state = Convert.ToInt32(UtilityState.GetValue(_utility));
                int lines = ((System.Collections.ICollection)Lines.GetValue(_utility)).Count;
                string target = point < 0 ? T("outside") : F("source", point + 1);
                // Appearing, moving, or editing a line is a layout change, not a new target.
                string identity = point + ":" + state + ":" + lines;
                if (_repeat || identity != _nativeIdentity)
                {
                    parts.Add(target);
                    // When the utility state reads 2, the start point index is also spoken,
                    // one-based.
                    if (state == 2) parts.Add(F("start", Convert.ToInt32(StartIndex.GetValue(_utility)) + 1));
                    // The line count is skipped on the very first native announcement of a session
                    // or mode unless a repeat asked for it.
                    if (_nativeIdentity != null || _repeat) parts.Add(F("lines", lines));
                    _nativeIdentity = identity;
                }
            }
            // Edge text is spoken after the focus, while queued Say text goes before all other
            // parts.
            if (_edgeText != null) { parts.Add(_edgeText); _edgeText = null; }
            parts.InsertRange(0, _pendingText); _pendingText.Clear();
            _repeat = false;
            string output = NativeFields.Join(parts.ToArray());
            if (!string.IsNullOrEmpty(output)) _runtime.Presentation.Ui(_owner, output);
        }
        /// <summary>
        /// Tests a 16 by 16 box centred on the cursor against the points. A cursor at (100, 50)
        /// gives the box (92, 42, 16, 16); coordinates are truncated to short. A negative result is
        /// treated as no point.
        /// </summary>
        private int Hit()
        {
            var point = _utility.cursor.cursor_position;
            return MiniGameGSPoint4Hit.CheckHit(
                new GSRect((short)(point.x - 8f), (short)(point.y - 8f), 16, 16), _points);
        }

        // Corner detection starts only after the native cursor movement was committed.
        internal void CursorCommitted(MiniGameCursor cursor)
        {
            // Only the native cursor of the captured utility is watched, and only while the native
            // board is in use.
            if (_failed || !_main || _braille || _utility == null || cursor != _utility.cursor) return;
            var position = cursor.cursor_position;
            bool moved = position != _lastCursor; _lastCursor = position;
            // Held directions become a bitmask: 1 left, 2 right, 4 up, 8 down; the same bits
            // describe the edges being pushed.
            int input = 0;
            if (padCtrl.instance.GetKey(KeyType.LeftStickLeft)) input |= 1;
            if (padCtrl.instance.GetKey(KeyType.LeftStickRight)) input |= 2;
            if (padCtrl.instance.GetKey(KeyType.LeftStickUp)) input |= 4;
            if (padCtrl.instance.GetKey(KeyType.LeftStickDown)) input |= 8;
            // Corner edges are unavailable during a dialogue, reset, or board transition.
            if (!moved && input == 0) { _feedback.Edge(0, _runtime.Speech.Clock); return; }
            if (!CanRead()) { _feedback.Edge(0, _runtime.Speech.Clock); return; }
            // The cursor limit rect is used as bounds, with x and y as minimums and width and
            // height as maximums. For example, holding left with position.x at or below limit.x
            // sets edge bit 1.
            var limit = (Rect)Limits.GetValue(cursor);
            int edges = 0;
            if ((input & 1) != 0 && position.x <= limit.x) edges |= 1;
            if ((input & 2) != 0 && position.x >= limit.width) edges |= 2;
            if ((input & 4) != 0 && position.y <= limit.y) edges |= 4;
            if ((input & 8) != 0 && position.y >= limit.height) edges |= 8;
            // Sound and the edge message fire only when Edge reports a change, so holding against
            // a bound does not repeat them every frame.
            bool changed = _feedback.Edge(edges, _runtime.Speech.Clock);
            if (changed)
            {
                CursorFeedbackAudio.Edge();
                _edgeText = _runtime.Messages.Get("investigation.edge");
            }
            if (moved || changed) Request();
        }

        /// <summary>
        /// Called after the native body has handled Ok or Cancel, so the resulting board change is
        /// narrated.
        /// </summary>
        internal void NativeActionCommitted()
        {
            if (_main && !_braille) Request();
        }

        // False skips the native board body: always while the adapted editor is active, except
        // when story mode hands the board back.
        internal bool BeforeBody()
        {
            // Outside adapted mode the native body always runs.
            if (!IsAdapted) return true;
            // When story mode takes over, the session drops to native narration with a fresh intro
            // and the native body runs.
            if (autoPlayCtrl.instance != null && autoPlayCtrl.instance.isStoryMode())
            {
                // Preserve visual story mode rather than adapting an off-screen puzzle.
                _braille = false; _intro = true; Hide(); return true;
            }
            padCtrl pad = padCtrl.instance;
            if (pad == null) return false;
            bool west = pad.GetKeyDown(KeyType.LeftStickLeft);
            bool east = pad.GetKeyDown(KeyType.LeftStickRight);
            bool north = pad.GetKeyDown(KeyType.LeftStickUp);
            bool south = pad.GetKeyDown(KeyType.LeftStickDown);
            bool ok = pad.GetKeyDown(KeyType.Ok);
            bool cancel = pad.GetKeyDown(KeyType.Cancel);
            // Returning false even without input keeps the native body from acting while the
            // editor is in charge.
            if (!west && !east && !north && !south && !ok && !cancel) return false;
            if (!CanRead()) { Hide(); return false; }
            // A second call in the same frame is ignored, so one press is applied once.
            if (_inputFrame == Time.frameCount) return false;
            _inputFrame = Time.frameCount;
            // Input with a held modifier key is left alone.
            if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl) ||
                Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt) ||
                Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)) return false;
            // Whether a source was held is read before Back, because Back may release it; the
            // message then tells returning a held source from undoing a placement.
            if (cancel)
            {
                bool held = _editor.Held >= 0;
                Say(T(_editor.Back() ? held ? "returned" : "undone" : "nothing"));
            }
            else if (ok) Activate();
            else Move((east ? 1 : 0) - (west ? 1 : 0), (south ? 1 : 0) - (north ? 1 : 0));
            // Every handled input requests a read, and the native body is skipped.
            Request(); return false;
        }

        /// <summary>
        /// Moves focus across three areas. In actions, up enters the bottom row of the cells and
        /// left or right clamps between the two actions. In cells, down from row 2 reaches actions,
        /// left stops at column 0, and moving right past the last cell column enters sources at
        /// column 0. In sources, moving left past column 0 enters the last cell column, moving
        /// right clamps to the last source column, and the row is clamped so the index stays below
        /// SourceCount. With 7 sources, the last column is 2 and its only row is 0.
        /// </summary>
        private void Move(int dx, int dy)
        {
            int oldArea = _area, oldColumn = _column, oldRow = _row, oldAction = _action;
            if (_area == 2)
            {
                if (dy < 0) { _area = 0; _column = Math.Min(_column, _editor.CellCount * 2 - 1); _row = 2; }
                else if (dx != 0) _action = Math.Max(0, Math.Min(1, _action + dx));
            }
            else if (_area == 0)
            {
                if (dy > 0 && _row == 2) { _area = 2; _action = 0; }
                else
                {
                    _row = Math.Max(0, Math.Min(2, _row + dy)); _column += dx;
                    if (_column < 0) _column = 0;
                    else if (_column >= _editor.CellCount * 2) { _area = 1; _column = 0; }
                }
            }
            else
            {
                _row = Math.Max(0, Math.Min(2, _row + dy)); _column += dx;
                if (_column < 0) { _area = 0; _column = _editor.CellCount * 2 - 1; }
                else if (_column > (_editor.SourceCount - 1) / 3) _column = (_editor.SourceCount - 1) / 3;
                if (_area == 1 && _column * 3 + _row >= _editor.SourceCount)
                    _row = (_editor.SourceCount - 1) % 3;
            }
            // A move that changes nothing plays the edge sound and speaks the edge message instead
            // of the move sound.
            if (oldArea == _area && oldColumn == _column && oldRow == _row && oldAction == _action)
            { CursorFeedbackAudio.Edge(); Say(_runtime.Messages.Get("investigation.edge")); return; }
            // Each grid position reached is remembered for the return after a pick.
            if (_area == 0) { _gridColumn = _column; _gridRow = _row; }
            if (soundCtrl.instance != null) soundCtrl.instance.PlaySE(42, true);
        }

        private void Activate()
        {
            if (_area == 1)
            {
                int source = _column * 3 + _row;
                // A successful pick moves focus to the last grid position, clamped to the current
                // cell count, ready to place.
                if (_editor.Pick(source))
                {
                    Say(F("picked", source + 1)); _area = 0;
                    _column = Math.Min(_gridColumn, _editor.CellCount * 2 - 1); _row = _gridRow;
                }
                else Say(T("unavailable"));
            }
            else if (_area == 0)
            {
                // Slot numbering matches FocusText: with no source held, Ok removes whatever is in
                // the slot.
                int cell = _column / 2, publicSlot = _column % 2 * 3 + _row;
                // While holding, every slot is the native place action.
                if (_editor.Held >= 0) Say(T(_editor.Place(cell, publicSlot) ? "placed" : "unavailable"));
                else Say(T(_editor.Remove(cell, publicSlot) ? "removed" : "nothing"));
            }
            else
            {
                // Action 0 adds a cell; action 1 removes the last cell. Only a success moves
                // focus.
                bool ok = _action == 0 ? _editor.AddCell() : _editor.RemoveLastCell();
                Say(T(ok ? (_action == 0 ? "added" : "cell-removed") : "unavailable"));
                // Focus goes to the first slot of the last cell: with three cells, column 4, row
                // 0.
                if (ok) { _area = 0; _column = (_editor.CellCount - 1) * 2; _row = 0; }
            }
            if (soundCtrl.instance != null) soundCtrl.instance.PlaySE(52, true);
        }

        /// <summary>
        /// Each cell mask holds one bit per slot for six slots, and set bits are spoken one-based.
        /// A mask of 5 (bits 0 and 2) reads as "1 3"; a mask of 0 reads as empty.
        /// </summary>
        private string Summary()
        {
            int[] masks = _editor.Masks();
            var cells = new List<string>();
            for (int cell = 0; cell < masks.Length; cell++)
            {
                var markers = new List<string>();
                for (int marker = 0; marker < 6; marker++)
                    if ((masks[cell] & 1 << marker) != 0) markers.Add((marker + 1).ToString());
                cells.Add(F("cell", cell + 1, markers.Count == 0 ? T("empty") : string.Join(" ", markers.ToArray())));
            }
            return NativeFields.Join(cells.ToArray());
        }

        /// <summary>
        /// Requests a read that speaks the full current state, including the summary in adapted
        /// mode.
        /// </summary>
        internal void Repeat()
        { if (CanRead()) { _repeat = true; Request(); } }
        /// <summary>
        /// Runs once per session. After it, IsAdapted, TryResult and the state hooks all give way
        /// to native behaviour.
        /// </summary>
        internal void Fail(Exception error)
        {
            if (_failed) return; _failed = true; Hide();
            _runtime.ReadFailure("dying-message", error, "read_failed");
        }
        /// <summary>
        /// Resets the session to its initial state: source area focused, generation bumped, editor
        /// and captured resources released, and all queued output and views cleared.
        /// </summary>
        internal void Close()
        {
            if (_owner != null && _runtime.Presentation != null) _runtime.Presentation.ClearUi(_owner);
            _inputFrame = -1;
            _generation++; _owner = null; _utility = null; _points = null; _sprites = null; _editor = null;
            _main = _braille = _intro = _repeat = _submission = _accepted = false;
            _nativeIdentity = _edgeText = null; _area = 1;
            _column = _row = _action = _gridColumn = _gridRow = 0;
            _feedback.Clear(); _pendingText.Clear(); _view.Hide();
        }
        /// <summary>
        /// Closes the session, then marks the handler disposed so CanRead stays false.
        /// </summary>
        public void Dispose() { Close(); _disposed = true; _view.Dispose(); }
    }

    // Retargeting and input are active only for the committed marker puzzle.
    internal static class DyingMessageHooks
    {
        /// <summary>
        /// Looks up a member by exact parameter types across every binding, and throws
        /// MissingMethodException so Install fails when a patched member is absent.
        /// </summary>
        private static MethodInfo M(Type type, string name, params Type[] args) =>
            type.GetMethod(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public |
                BindingFlags.NonPublic, null, args, null) ?? throw new MissingMethodException(type.FullName, name);
        /// <summary>
        /// Wraps a private static patch method of this class by name.
        /// </summary>
        private static HarmonyMethod H(string name) =>
            new HarmonyMethod(typeof(DyingMessageHooks).GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic));
        /// <summary>
        /// Starting the puzzle closes any old session before Begin binds the new instance. Ending,
        /// message reset and adventure end close it; options and save/load hide output and restore
        /// it when they close.
        /// </summary>
        internal static void Install(Harmony harmony)
        {
            harmony.Patch(M(typeof(DyingMessageMiniGame), "StartDyingMessage"), prefix: H(nameof(Close)),
                postfix: H(nameof(Started)));
            // The private nested enum type is needed to select the state-change overload by
            // signature.
            var stateType = typeof(DyingMessageMiniGame).GetNestedType("SwDiemesProc",
                BindingFlags.NonPublic) ??
                throw new MissingMemberException("Dying message state enum missing.");
            harmony.Patch(M(typeof(DyingMessageMiniGame), "_chengeStaete", stateType),
                postfix: H(nameof(StateChanged)));
            // The board body gets a prefix that can skip it and a postfix that narrates native Ok
            // or Cancel actions.
            harmony.Patch(M(typeof(DyingMessageUtil), "body_die_message"), prefix: H(nameof(BeforeBody)),
                postfix: H(nameof(AfterBody)));
            harmony.Patch(M(typeof(MiniGameCursor), "Process"), prefix: H(nameof(CursorAllowed)));
            harmony.Patch(M(typeof(MiniGameCursor), "UpdateCursorPosition"), postfix: H(nameof(CursorMoved)));
            harmony.Patch(M(typeof(DyingMessageMiniGame), "_checkDieMessage", typeof(Language)),
                prefix: H(nameof(Result)));
            harmony.Patch(M(typeof(DyingMessageUtil), "end_die_message"), postfix: H(nameof(Close)));
            harmony.Patch(M(typeof(MessageSystem), "Reset", typeof(bool)), prefix: H(nameof(Close)));
            harmony.Patch(M(typeof(advCtrl), "end"), prefix: H(nameof(Close)));
            harmony.Patch(M(typeof(optionCtrl), "Init"), prefix: H(nameof(Hidden)));
            harmony.Patch(M(typeof(optionCtrl), "Close"), postfix: H(nameof(Restored)));
            harmony.Patch(M(typeof(SaveLoadUICtrl), "Open", typeof(SaveLoadUICtrl.SlotType)),
                prefix: H(nameof(Hidden)));
            harmony.Patch(M(typeof(SaveLoadUICtrl), "Close"), postfix: H(nameof(Restored)));
            foreach (string name in new[] { "GetDown", "GetTouched", "GetTouch" })
                harmony.Patch(M(typeof(TouchSystem), name, typeof(KeyType)), prefix: H(nameof(TouchAllowed)));
        }
        /// <summary>
        /// Does nothing when no handler exists; any exception from the action marks the handler
        /// failed instead of reaching the game.
        /// </summary>
        private static void Safe(Action<DyingMessageHandler> action)
        {
            var r = UiRuntime.Current; if (r?.DyingMessage == null) return;
            try { action(r.DyingMessage); } catch (Exception error) { r.DyingMessage.Fail(error); }
        }
        private static void Started(DyingMessageMiniGame __instance) => Safe(p => p.Begin(__instance));
        private static void StateChanged(DyingMessageMiniGame __instance) => Safe(p => p.StateCommitted(__instance));
        /// <summary>
        /// __state passes to AfterBody whether Ok or Cancel was down when the native body was
        /// allowed to run. If BeforeBody throws, run stays true and the native body runs.
        /// </summary>
        private static bool BeforeBody(DyingMessageUtil __instance, out bool __state)
        {
            bool run = true; __state = false;
            var r = UiRuntime.Current;
            if (r?.DyingMessage == null || !r.DyingMessage.OwnsUtility(__instance)) return true;
            Safe(p => run = p.BeforeBody());
            if (run && padCtrl.instance != null)
                __state = padCtrl.instance.GetKeyDown(KeyType.Ok) || padCtrl.instance.GetKeyDown(KeyType.Cancel);
            return run;
        }
        private static void AfterBody(bool __state)
        { if (__state) Safe(p => p.NativeActionCommitted()); }
        /// <summary>
        /// Returning false skips the native cursor's processing while the adapted editor replaces
        /// it.
        /// </summary>
        private static bool CursorAllowed(MiniGameCursor __instance)
        {
            var r = UiRuntime.Current;
            return r?.DyingMessage == null || !r.DyingMessage.SuppressCursor(__instance);
        }
        private static void CursorMoved(MiniGameCursor __instance) => Safe(p => p.CursorCommitted(__instance));
        /// <summary>
        /// When TryResult applies, its answer becomes the method's result and the native check is
        /// skipped.
        /// </summary>
        private static bool Result(DyingMessageMiniGame __instance, ref bool __result)
        {
            var r = UiRuntime.Current;
            if (r?.DyingMessage != null && r.DyingMessage.TryResult(__instance, out bool result))
            { __result = result; return false; }
            return true;
        }
        /// <summary>
        /// While the editor is active, touch queries for Ok report false and skip the native check,
        /// so a touch cannot confirm on the hidden board; other keys pass through.
        /// </summary>
        private static bool TouchAllowed(KeyType __0, ref bool __result)
        {
            var r = UiRuntime.Current;
            if (__0 != KeyType.Ok || r?.DyingMessage == null || !r.DyingMessage.IsAdapted) return true;
            __result = false; return false;
        }
        /// <summary>
        /// Thin adapters that let the patch methods reach the handler through Safe.
        /// </summary>
        private static void Close() => Safe(p => p.Close());
        private static void Hidden() => Safe(p => p.Hide());
        private static void Restored() => Safe(p => p.Resume());
    }
}
