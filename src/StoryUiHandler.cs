/*
 * Reads story choice menus, message boxes and the court-record list aloud. Each entry point queues
 * at most one pending read per Unity component through Request. The read runs when the
 * presentation layer commits it or, without one, a frame later. It is dropped if Clear cancelled
 * it or the owner is no longer available. Speak remembers the last identity and text per owner, so
 * unchanged focus stays silent. Message boxes move through BoxOpened, an optional BoxPlate, Box
 * and BoxClosed, with templates captured so button placeholders name the current control. The
 * record list stays silent between RecordStarting and RecordReady.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Soltaza.Accessibility.Ui
{
    /// <summary>Handles story choices, message boxes and the court-record list.</summary>
    internal sealed class StoryUiHandler : IDisposable
    {
        /// <summary>
        /// One queued read per owner. Cancelled lets Clear neutralise a delegate already handed to
        /// the presentation layer or a coroutine.
        /// </summary>
        private sealed class Pending
        {
            internal Component Owner;
            internal Action Read;
            internal bool Cancelled;
        }

        /// <summary>
        /// Last spoken identity and text for an owner, used by Speak to suppress repeats.
        /// </summary>
        private sealed class Focus
        {
            internal string Identity;
            internal string Text;
        }

        private readonly UiRuntime _runtime;
        private readonly MonoBehaviour _host;
        private readonly ControlGlyphs _glyphs;
        private readonly Dictionary<Component, Pending> _pending = new Dictionary<Component, Pending>();
        private readonly Dictionary<Component, Focus> _focus = new Dictionary<Component, Focus>();
        /// <summary>
        /// Row index to original template for the box in _templateOwner, used to rebuild rows that
        /// contain a button placeholder.
        /// </summary>
        private readonly Dictionary<int, string> _boxTemplates = new Dictionary<int, string>();
        private readonly MessageBoxLifecycle _box = new MessageBoxLifecycle();
        private messageBoxCtrl _boxOwner, _templateOwner;
        /// <summary>
        /// _recordType -1 forces the tab title prefix on the next record read. _boxCursor -1 means
        /// no branch has been spoken.
        /// </summary>
        private int _recordType = -1, _boxCursor = -1;
        private bool _recordReady, _boxSelecting, _boxReady, _boxPresented;
        private string _boxBody;
        internal StoryUiHandler(UiRuntime runtime, MonoBehaviour host)
        {
            _runtime = runtime;
            _host = host;
            _glyphs = new ControlGlyphs(runtime.Messages);
        }
        /// <summary>
        /// Choice and Record stay silent while this is true.
        /// </summary>
        internal bool BoxBlocks() { return _boxOwner != null && _box.Blocks(_boxOwner, _boxOwner.active, NativeFields.Visible(_boxOwner)); }
        private bool Available(Component owner)
        {
            bool messageBox = owner is messageBoxCtrl;
            // Message boxes only need to be visible; other owners also require the options and
            // save/load screens to be closed.
            return NativeFields.Visible(owner) && (messageBox || ((optionCtrl.instance == null || !optionCtrl.instance.is_open) &&
                   (SaveLoadUICtrl.instance == null || !SaveLoadUICtrl.instance.is_open)));
        }
        private void Request(Component owner, Action read)
        {
            if (owner == null) return;
            Pending task;
            // A read already queued for this owner only takes the newest delegate. Several changes
            // before the commit therefore give one announcement with the latest state. It is handed
            // to the presentation layer again (one read per owner there), because a help panel or
            // a story clear drops that layer's queue without running the read.
            if (_pending.TryGetValue(owner, out task)) { task.Read = read; if (_runtime.Presentation != null) _runtime.Presentation.ReadUi(owner, delegate { ReadCommitted(task); }); return; }
            // First request for this owner. Without a presentation layer it falls back to a
            // coroutine that waits one frame.
            task = new Pending { Owner = owner, Read = read };
            _pending.Add(owner, task);
            if (_runtime.Presentation != null) { _runtime.Presentation.ReadUi(owner, delegate { ReadCommitted(task); }); return; }
            _host.StartCoroutine(AfterCommit(task));
        }
        private IEnumerator AfterCommit(Pending task)
        {
            // Yielding null resumes next frame, after Unity has applied this frame's cursor and
            // text changes.
            yield return null;
            ReadCommitted(task);
        }
        private void ReadCommitted(Pending task)
        {
            if (task.Cancelled) return;
            // The entry is removed before reading, so the read itself, or a later change, can
            // queue a fresh request.
            _pending.Remove(task.Owner);
            if (!Available(task.Owner)) return;
            try { task.Read(); }
            catch (Exception ex) { _runtime.ReadFailure("story-ui/" + task.Owner.GetType().Name, ex, "read_failed"); }
        }
        /// <summary>
        /// The prefix is left out of the repeat check, so a prefix change alone never re-speaks.
        /// With a presentation layer, prefix and text go as the main text and the suffix
        /// separately; otherwise all three are joined and passed to speech.
        /// </summary>
        private void Speak(Component owner, string identity, string text, string prefix = null, string suffix = null)
        {
            if (string.IsNullOrEmpty(text) || text.Trim().Length == 0) return;
            Focus last;
            if (_focus.TryGetValue(owner, out last) && last.Identity == identity && last.Text == NativeFields.Join(text, suffix)) return;
            _focus[owner] = new Focus { Identity = identity, Text = NativeFields.Join(text, suffix) };
            _runtime.Trace("story_ui", "owner=" + owner.GetType().Name + " identity=" + identity + " characters=" + text.Length);
            if (_runtime.Presentation != null) _runtime.Presentation.Ui(owner, NativeFields.Join(prefix, text), suffix);
            else _runtime.Speech.Say(NativeFields.Join(prefix, text, suffix), true);
        }
        /// <summary>Reports one focused story choice after Unity commits the cursor and command state.</summary>
        internal void Choice(selectPlateCtrl owner)
        {
            Request(owner, delegate
            {
                // Choices stay silent once the plate has ended, while a message box blocks, or
                // while the record list is open.
                if (!owner.body_active || owner.is_end || BoxBlocks() ||
                    (recordListCtrl.instance != null && recordListCtrl.instance.is_open)) return;
                IList items = (IList)NativeFields.Get(owner, "select_list_");
                int cursor = owner.cursor_no;
                // The cursor must fall inside both the item list and the native cursor_num_ count.
                if (cursor < 0 || cursor >= items.Count || cursor >= NativeFields.Number(owner, "cursor_num_")) return;
                string text = NativeFields.Text(items[cursor], "text_");
                if (_runtime.Investigation != null) text = _runtime.Investigation.TopicText(owner, cursor, text);
                // Identity is the cursor index, so moving to another item re-speaks while an
                // unchanged item stays silent.
                Speak(owner, cursor.ToString(), text, null, null);
            });
        }
        /// <summary>Reports the focused court-record note and page across list page changes.</summary>
        internal void Record(recordListCtrl owner)
        {
            Request(owner, delegate
            {
                if (!_recordReady || !owner.is_open || !owner.body_active || owner.is_page_changing || owner.detail_open || BoxBlocks()) return;
                if (owner.note_id < 0 || piceDataCtrl.instance == null || owner.note_id >= piceDataCtrl.instance.note_data.Count) return;
                int type = NativeFields.Number(owner, "record_type_");
                // The tab title is spoken only when the record type differs from the last read.
                // Type 0 maps to the characters title and every other type to the data title.
                // After RecordStarting, _recordType is -1, so the first read always includes it.
                string prefix = _recordType == type ? null : TextDataCtrl.GetText(type == 0 ? TextDataCtrl.CommonTextID.TITLE_RECORD_CHARACTERS : TextDataCtrl.CommonTextID.TITLE_RECORD_DATA);
                string text = StoryPresentationHandler.RecordText(_runtime.Messages, NativeFields.TextValue(owner.icon_name), NativeFields.Texts(owner.comment.line_));
                if (_runtime.Presentation != null) _runtime.Presentation.Guide(owner.record_guide);
                string imageText = null;
                if (_runtime.RecordImages != null)
                {
                    // An image failure is logged and replaced by the read-failure message, while
                    // the note text is still spoken.
                    try { text = NativeFields.Join(text, _runtime.RecordImages.DetailHint(owner)); imageText = _runtime.RecordImages.ListDescription(owner); }
                    catch (Exception ex) { _runtime.LogReadFailure("court-record-list-image", ex); imageText = _runtime.Messages.Get("read_failed"); }
                }
                // Identity combines type, note and page, so switching tabs, notes or pages
                // re-speaks even if the text repeats.
                Speak(owner, type + ":" + owner.note_id + ":" + NativeFields.Number(owner, "page_num_"), text, prefix, imageText);
                _recordType = type;
            });
        }
        /// <summary>Captures the original template paired with one button-icon slot.</summary>
        internal void BoxText(messageBoxCtrl owner, string template, int index)
        {
            // A new box owner discards templates captured for the previous one.
            if (_templateOwner != owner) { _boxTemplates.Clear(); _templateOwner = owner; }
            if (index >= 0) _boxTemplates[index] = template;
        }
        /// <summary>Replaces stale templates when the native presenter writes an entirely new line.</summary>
        internal void BoxTexts(messageBoxCtrl owner, string[] templates)
        {
            if (_templateOwner != owner) { _boxTemplates.Clear(); _templateOwner = owner; }
            // A whole new line replaces every slot, even for the same owner, so no stale row
            // templates survive.
            _boxTemplates.Clear();
            if (templates == null) return;
            for (int i = 0; i < templates.Length; i++) _boxTemplates[i] = templates[i];
        }
        /// <summary>Clears every record readiness gate before Unity assigns a replacement generation.</summary>
        internal void RecordStarting(recordListCtrl owner) { _recordReady = false; Clear(owner); }
        /// <summary>Reads one completed record generation even if the public opened event already fired.</summary>
        internal void RecordReady(recordListCtrl owner)
        {
            // The list is read only if it is open with its body active; otherwise the gate stays
            // closed until a later call.
            if (owner != null && owner.is_open && owner.body_active) { _recordReady = true; Record(owner); }
        }
        /// <summary>Forgets stale focus when Unity finishes opening a message box.</summary>
        internal void BoxOpened(messageBoxCtrl owner, bool selecting)
        {
            // Selecting boxes are not ready until BoxPlate reports their branch plate shown; plain
            // boxes are read immediately.
            _boxOwner = owner;
            _box.Open(owner);
            _focus.Remove(owner);
            _boxSelecting = selecting;
            _boxReady = !selecting;
            _boxPresented = false;
            _boxBody = null;
            _boxCursor = -1;
            if (_boxReady) Box(owner);
        }
        /// <summary>Clears all text and choices belonging to the closed box.</summary>
        internal void BoxClosed(messageBoxCtrl owner)
        {
            _box.Close(owner);
            Clear(owner);
            // The object casts compare references without Unity's overloaded equality, so a
            // destroyed owner still matches and its state is released.
            if ((object)_templateOwner == (object)owner) { _boxTemplates.Clear(); _templateOwner = null; }
            if ((object)_boxOwner == (object)owner) _boxOwner = null;
            _boxReady = _boxSelecting = _boxPresented = false;
            _boxBody = null;
            _boxCursor = -1;
        }
        /// <summary>Reports the committed message and selected branch as one current choice list.</summary>
        internal void Box(messageBoxCtrl owner)
        {
            // Nothing is queued for a box that is not the owned one or is not yet ready.
            if (!_box.IsOwned(owner) || !_boxReady) return;
            Request(owner, delegate
            {
                if (!owner.active || !_box.IsOwned(owner)) return;
                UnityEngine.UI.Text[] rows = (UnityEngine.UI.Text[])NativeFields.Get(owner, "text_list_");
                List<string> lines = new List<string>();
                for (int i = 0; i < rows.Length; i++)
                {
                    string text = NativeFields.TextValue(rows[i]);
                    if (string.IsNullOrEmpty(text)) continue;
                    string template;
                    // Rows whose template contains the empty bracket placeholder are rebuilt from
                    // the template, with the placeholder replaced by a control name.
                    if (_boxTemplates.TryGetValue(i, out template) && template.IndexOf("\u3010\u3011", StringComparison.Ordinal) >= 0)
                    {
                        textKeyIconCtrl icon = (textKeyIconCtrl)NativeFields.Get(owner, "key_icon_");
                        // Keyboard mode inserts the OK key's name; pad mode reads the first key
                        // icon's glyph.
                        if (!keyGuideBase.keyguid_pad_) text = UiResources.Plain(template.Replace("\u3010\u3011", ImageText.KeyName(padCtrl.instance.GetKeyCode(KeyType.OK))));
                        else { string identity; text = UiResources.Plain(template.Replace("\u3010\u3011", _glyphs.Read(icon.key_icon[0].icon, out identity))); }
                    }
                    lines.Add(text);
                }
                titleSelectPlate plate = (titleSelectPlate)NativeFields.Get(owner, "select_plate_");
                string branch = null;
                int cursor = -1;
                // A branch is read only while the plate's body is active and the plate has not
                // ended.
                if (plate != null && plate.body_active && !plate.is_end)
                {
                    cursor = plate.cursor_no;
                    IList options = (IList)NativeFields.Get(plate, "select_list_");
                    if (cursor >= 0 && cursor < options.Count) branch = NativeFields.Text(options[cursor], "text_");
                }
                string body = string.Join("\n", lines.ToArray());
                // The same body with the same cursor is skipped entirely.
                if (_boxPresented && _boxCursor == cursor && _boxBody == body) return;
                bool changed = !_boxPresented || _boxBody != body;
                // The body is spoken only when it is new or changed; a cursor move under an
                // unchanged body speaks just the branch. For example, moving from branch 0 to 1
                // says only the second option's text.
                Speak(owner, cursor.ToString(), changed ? NativeFields.Join(body, branch) : branch, null, null);
                _boxPresented = true;
                _boxCursor = cursor;
                _boxBody = body;
            });
        }
        /// <summary>Completes a history-initialised box after its branch holder becomes ready.</summary>
        internal void BoxPlate(titleSelectPlate plate, bool shown)
        {
            messageBoxCtrl owner = _boxOwner;
            // Only the current box's own plate counts. A shown plate makes a selecting box ready,
            // and a non-selecting box rereads on any plate change.
            if (owner != null && NativeFields.Get(owner, "select_plate_") == (object)plate)
            {
                if (shown) _boxReady = true;
                if (!_boxSelecting || _boxReady) Box(owner);
            }
        }
        /// <summary>Invalidates and forgets one Unity object generation.</summary>
        internal void Clear(Component owner)
        {
            // The object cast lets a destroyed component that is still referenced be cleared.
            if ((object)owner == null) return;
            Pending pending;
            if (_pending.TryGetValue(owner, out pending)) { pending.Cancelled = true; _pending.Remove(owner); }
            _focus.Remove(owner);
            if (_runtime.Presentation != null) _runtime.Presentation.ClearUi(owner);
            // Clearing a record list also resets the tab prefix and closes the readiness gate.
            if (owner is recordListCtrl) { _recordType = -1; _recordReady = false; }
        }
        /// <summary>Cancels pending reads and forgets message and list state.</summary>
        public void Dispose()
        {
            // Cancelled flags silence delegates already queued in the presentation layer or in a
            // pending coroutine.
            foreach (Pending task in _pending.Values) task.Cancelled = true;
            _pending.Clear();
            _focus.Clear();
            _boxTemplates.Clear();
            _box.Close(_boxOwner);
            _boxOwner = null;
            _templateOwner = null;
            _recordReady = false;
        }
    }
}
