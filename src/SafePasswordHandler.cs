/*
 * Reads the native safe keypad mini game through reflection on its private fields and turns it
 * into spoken UI text. Start binds a game instance. BeforeNumber and NumberCommitted bracket a key
 * press so the panel can be compared before and after it. Every path ends in Request, which defers
 * a Read through the presentation layer. Read speaks one kind of content: a full summary after
 * Start or Repeat, otherwise a pending digit notice, otherwise a newly focused key. A generation
 * counter, bumped by every Close, lets deferred reads from an earlier session discard themselves.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using Chess;
using UnityEngine;

namespace Soltaza.Accessibility.Ui
{
    internal sealed class SafePasswordHandler : IDisposable
    {
        /// <summary>
        /// Private members are resolved once by name; the Input and CheckAnim values are parsed
        /// from the state field's own enum type so Equals works on the boxed value GetValue
        /// returns.
        /// </summary>
        private static readonly FieldInfo State = UiResources.Field(typeof(KinkoMiniGame), "state_");
        private static readonly object InputState = Enum.Parse(State.FieldType, "Input");
        private static readonly object CheckState = Enum.Parse(State.FieldType, "CheckAnim");
        private static readonly FieldInfo Layout = UiResources.Field(typeof(KinkoMiniGame), "button_layout_");
        private static readonly FieldInfo CursorX = UiResources.Field(typeof(KinkoMiniGame), "cursor_x");
        private static readonly FieldInfo CursorY = UiResources.Field(typeof(KinkoMiniGame), "cursor_y");
        private static readonly FieldInfo Digits = UiResources.Field(typeof(KinkoMiniGame), "lock_pass");
        private static readonly FieldInfo Position = UiResources.Field(typeof(KinkoMiniGame), "current_number_");
        private static readonly FieldInfo Body = UiResources.Field(typeof(KinkoMiniGame), "body_");
        private readonly UiRuntime _runtime;
        private KinkoMiniGame _owner;
        /// <summary>
        /// -1 means no button is remembered, so the first Read after Start or Close always treats
        /// the focus as changed.
        /// </summary>
        private int _lastButton = -1;
        private int _generation;
        /// <summary>
        /// _intro is set by Start and _force by Repeat; either one makes the next Read speak the
        /// title, the focused key and the entered digits together.
        /// </summary>
        private bool _intro;
        private bool _force;
        private bool _disposed;
        /// <summary>
        /// Built by NumberCommitted and spoken by the next Read in preference to a focus change.
        /// </summary>
        private string _notice;

        internal SafePasswordHandler(UiRuntime runtime) { _runtime = runtime; }

        internal string Page
        {
            get
            {
                // The key changes with each session, e.g. safe-password:3 after three Close calls,
                // and is null whenever the keypad cannot be read.
                return CanRead() ?
                    "safe-password:" + _generation.ToString(CultureInfo.InvariantCulture) : null;
            }
        }

        /// <summary>
        /// Every check must pass: the bound game is the live, visible, unfinished instance with an
        /// active body, the adventure controller is active, the presentation is in the foreground,
        /// and no assistance overlay, open record list or fade is in the way.
        /// </summary>
        private bool Active()
        {
            if (_disposed || _owner == null || _owner != KinkoMiniGame.instance || _owner.is_end ||
                !_owner.enabled || !NativeFields.Visible(_owner) || !Application.isFocused ||
                (Transform)Body.GetValue(_owner) == null ||
                !((Transform)Body.GetValue(_owner)).gameObject.activeInHierarchy ||
                advCtrl.instance == null || !advCtrl.instance.active ||
                _runtime.Presentation == null || !_runtime.Presentation.Foreground() ||
                _runtime.Assistance != null && _runtime.Assistance.BlocksInput ||
                recordListCtrl.instance != null && recordListCtrl.instance.is_open ||
                fadeCtrl.instance == null || fadeCtrl.instance.status != fadeCtrl.Status.NONE)
                return false;
            return true;
        }

        /// <summary>
        /// Lighter than Active: it ignores focus, fades and overlays and only checks that the bound
        /// game is still the live, unfinished instance.
        /// </summary>
        internal bool IsOpen { get { return !_disposed && _owner != null && _owner == KinkoMiniGame.instance && !_owner.is_end; } }

        internal bool CanRead()
        {
            return Active() && InputState.Equals(State.GetValue(_owner));
        }

        internal void Start(KinkoMiniGame owner)
        {
            // Closing first clears the previous session's UI and makes its queued reads stale
            // before the new owner is bound.
            Close();
            _owner = owner;
            _intro = true;
            _lastButton = -1;
            _runtime.Trace("safe_password_start", "generation=" + _generation);
        }

        internal void Ready(KinkoMiniGame owner)
        {
            if (_owner == owner && CanRead()) Request();
        }

        internal void InputObserved()
        {
            if (CanRead()) Request();
        }

        internal int BeforeNumber(KinkoMiniGame owner)
        {
            // Returns how many digits were entered before the native key handler runs; -1 tells
            // NumberCommitted to ignore the press.
            return _owner == owner && CanRead() ? (int)Position.GetValue(owner) : -1;
        }

        internal void NumberCommitted(KinkoMiniGame owner, int number, int previousCount)
        {
            if (_owner != owner || previousCount < 0 || !Active()) return;
            int[] panel = CurrentDigits();
            // Button 10 is delete, and it is announced only if the panel shrank: previousCount 3
            // with a two-digit panel announces deletion, while delete on an empty panel stays
            // silent.
            if (number == 10)
            {
                if (panel.Length >= previousCount) return;
                _notice = string.Format(_runtime.Messages.Get("safe-password.deleted"), previousCount);
            }
            else
            {
                // A digit press must have appended exactly that digit: previousCount 2 with number
                // 5 requires a panel such as [4,1,5]. Anything else throws instead of announcing a
                // wrong digit.
                if (number < 0 || number > 9 || panel.Length != previousCount + 1 ||
                    panel[panel.Length - 1] != number)
                    throw new InvalidOperationException("Native safe password digit commit changed.");
                _notice = string.Format(_runtime.Messages.Get("safe-password.digit"),
                    panel.Length, number);
            }
            Request();
        }

        private int CurrentButton()
        {
            var layout = (int[,])Layout.GetValue(_owner);
            int x = (int)CursorX.GetValue(_owner);
            int y = (int)CursorY.GetValue(_owner);
            // The layout is indexed [row, column], so cursor_y selects the first dimension and
            // cursor_x the second.
            if (layout == null || y < 0 || x < 0 || y >= layout.GetLength(0) || x >= layout.GetLength(1))
                throw new InvalidOperationException("Native safe password cursor outside keypad.");
            int button = layout[y, x];
            if (button < 0 || button > 10)
                throw new InvalidOperationException("Unknown native safe password button.");
            return button;
        }

        private int[] CurrentDigits()
        {
            var digits = (int[])Digits.GetValue(_owner);
            // The native panel has seven fixed slots, and -1 fills the unused slots after the
            // entered digits.
            if (digits == null || digits.Length != 7)
                throw new InvalidOperationException("Native safe password panel size changed.");
            var result = new List<int>();
            bool ended = false;
            // Slots are walked in order; the first -1 ends the code, and a digit after it or a
            // value outside 0 to 9 is rejected. For example {3,1,-1,-1,-1,-1,-1} yields [3,1].
            foreach (int digit in digits)
            {
                if (digit == -1) ended = true;
                else if (ended || digit < 0 || digit > 9)
                    throw new InvalidOperationException("Native safe password panel contains an invalid digit.");
                else result.Add(digit);
            }
            return result.ToArray();
        }

        private string Focus(int button)
        {
            string text = button == 10 ?
                _runtime.Messages.Get("safe-password.delete") :
                button.ToString(CultureInfo.InvariantCulture);
            return string.Format(_runtime.Messages.Get("safe-password.focus"), text);
        }

        private string Entered()
        {
            var parts = new List<string>();
            foreach (int digit in CurrentDigits())
                parts.Add(digit.ToString(CultureInfo.InvariantCulture));
            return string.Format(_runtime.Messages.Get("safe-password.entered"),
                parts.Count == 0 ? _runtime.Messages.Get("safe-password.empty") :
                string.Join(" ", parts.ToArray()));
        }

        internal void Repeat()
        {
            if (CanRead())
            {
                _force = true;
                Request();
            }
        }

        private void Request()
        {
            // Owner and generation are captured now so the deferred callback can detect a Close,
            // restart or Dispose in between and do nothing.
            KinkoMiniGame owner = _owner;
            int generation = _generation;
            if (owner == null || _runtime.Presentation == null) return;
            _runtime.Presentation.ReadUi(owner, delegate
            {
                if (_disposed || owner != _owner || generation != _generation) return;
                try { Read(); }
                catch (Exception error) { _runtime.ReadFailure("safe-password-read", error, "read_failed"); }
            });
        }

        private void Read()
        {
            if (!CanRead())
            {
                // Outside Input, a read continues only when a digit notice is pending and the game
                // has moved to CheckAnim, so the final digit is still spoken after entering it
                // starts the check. Every other case drops the notice and the force flag.
                if (!Active() || _notice == null || !CheckState.Equals(State.GetValue(_owner)))
                {
                    _notice = null;
                    _force = false;
                    return;
                }
            }
            int button = CurrentButton();
            var parts = new List<string>();
            // Priority is full summary, then pending notice, then focus change; an unchanged focus
            // with nothing pending speaks nothing.
            if (_intro || _force)
            {
                parts.Add(_runtime.Messages.Get("safe-password.title"));
                parts.Add(Focus(button));
                parts.Add(Entered());
            }
            else if (_notice != null)
            {
                parts.Add(_notice);
            }
            else if (button != _lastButton)
            {
                parts.Add(Focus(button));
            }
            // State is updated even when nothing is spoken, so the same focus is not repeated by
            // the next read.
            _intro = _force = false;
            _notice = null;
            _lastButton = button;
            if (parts.Count > 0)
                _runtime.Presentation.Ui(_owner, string.Join("\n", parts.ToArray()), null);
        }

        internal void Ended(KinkoMiniGame owner)
        {
            if (_owner == owner && owner.is_end) Close();
        }

        internal void Close()
        {
            // ReferenceEquals skips any overloaded equality, so a bound owner still reaches
            // ClearUi even if == would report it as null.
            if (!ReferenceEquals(_owner, null) && _runtime.Presentation != null)
                _runtime.Presentation.ClearUi(_owner);
            _owner = null;
            _generation++;
            _intro = _force = false;
            _notice = null;
            _lastButton = -1;
        }

        public void Dispose()
        {
            Close();
            // This is set after Close, so Active, IsOpen and queued callbacks refuse all later
            // work; Start does not clear it.
            _disposed = true;
        }
    }
}
