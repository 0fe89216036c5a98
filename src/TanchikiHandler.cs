/*
 * Gives sound and spoken feedback for the detector mini game through Harmony patches installed by
 * TanchikiHooks. Each Main call of the sub window is bracketed: BeforeMain records the cursor
 * position, HitComputed captures the hit test result, and MainCommitted compares them. From that
 * comparison it plays movement and target cues and detects pushing against a cursor limit. Spoken
 * parts, which are the shown half of a sliding background and edge hits, are queued as pending
 * flags and read in a deferred callback. Any exception in a hook calls Fail, which keeps the
 * handler silent until the next Begin. A generation counter discards callbacks from a closed
 * session.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Chess;
using UnityEngine;

namespace Soltaza.Accessibility.Ui
{
    internal sealed class TanchikiHandler : IDisposable
    {
        private static readonly FieldInfo CursorField =
            UiResources.Field(typeof(TanchikiMiniGame), "cursor_");
        private static readonly FieldInfo Limits =
            UiResources.Field(typeof(MiniGameCursor), "cursor_limit_");

        private readonly UiRuntime _runtime;
        /// <summary>
        /// Keeps edge state between Main calls; an edge mask of 0 resets it, and its result decides
        /// whether an edge is announced.
        /// </summary>
        private readonly InvestigationFeedback _feedback = new InvestigationFeedback();
        private TanchikiMiniGame _owner;
        private MiniGameCursor _cursor;
        private SubWindow _scope;
        /// <summary>
        /// _beforePosition, _sample and _sampled only mean something between BeforeMain and
        /// MainCommitted of the same sub window call.
        /// </summary>
        private Vector3 _beforePosition;
        private int _sample = -1;
        /// <summary>
        /// _lastHit is the target the cursor was over after the previous Main, with -1 for none;
        /// _side is the last background half seen, with -1 for unknown.
        /// </summary>
        private int _lastHit = -1;
        private int _side = -1;
        private int _pointCount;
        private int _generation;
        private bool _sampled;
        private bool _failed;
        /// <summary>
        /// Request sets these flags and its callback consumes them, so several requests before one
        /// callback merge into a single announcement.
        /// </summary>
        private bool _sidePending;
        private bool _edgePending;

        internal TanchikiHandler(UiRuntime runtime) { _runtime = runtime; }

        internal void Begin(TanchikiMiniGame owner)
        {
            Close();
            // All table entries except the last count as hit indices, so five entries give hits 0
            // to 3.
            GSPoint4[] points = TanchikiMiniGame.find_target;
            if (points == null || points.Length < 2)
                throw new InvalidOperationException("Detector point data missing.");
            _cursor = CursorField.GetValue(owner) as MiniGameCursor;
            if (_cursor == null) throw new InvalidOperationException("Detector cursor missing.");
            // Validating the movement cue here makes a missing sound record fail at game start
            // rather than on the first move.
            TanchikiHooks.PrepareSounds();
            _owner = owner;
            _pointCount = points.Length - 1;
            // Begin is the only place that clears _failed, so a failure or Dispose silences every
            // hook until the next game starts.
            _failed = false;
        }

        internal void BeforeMain(SubWindow subWindow)
        {
            // A Main call is tracked only for the bound, live game; otherwise _scope stays null
            // and HitComputed ignores the result.
            _scope = !_failed && _owner != null && _owner == TanchikiMiniGame.instance ? subWindow : null;
            _sampled = false;
            if (_scope != null) _beforePosition = _cursor.cursor_position;
        }

        internal void HitComputed(TanchikiMiniGame owner, int hit)
        {
            if (_scope == null || owner != _owner || _failed) return;
            _sample = hit;
            _sampled = true;
        }

        internal void MainCommitted(SubWindow subWindow)
        {
            // The hit is trusted only if HitComputed ran inside this same Main call on this sub
            // window; the scope is cleared in every case.
            bool sampled = _scope == subWindow && _sampled;
            _scope = null;
            _sampled = false;
            if (!sampled || _failed || _owner == null || _owner != TanchikiMiniGame.instance) return;
            int hit = _sample >= 0 && _sample < _pointCount ? _sample : -1;
            int previous = _lastHit;
            // The hit is recorded even when feedback is suppressed, so a target change made during
            // a fade or overlay is not signalled later.
            _lastHit = hit;
            if (!CanFeedback(subWindow))
            {
                // Passing 0 resets edge tracking, so pushing against a limit is detected fresh
                // once feedback resumes.
                _feedback.Edge(0, _runtime.Speech.Clock);
                return;
            }
            var position = _cursor.cursor_position;
            bool moved = position.x != _beforePosition.x || position.y != _beforePosition.y;
            if (soundCtrl.instance != null)
            {
                if (moved) TanchikiHooks.PlayMovement();
                // Leaving a target and entering one each play their own cue, so moving directly
                // from one target to another plays both.
                if (previous != hit)
                {
                    if (previous >= 0) soundCtrl.instance.PlaySE(51, true);
                    if (hit >= 0) soundCtrl.instance.PlaySE(363, true);
                }
            }
            bool edge = _feedback.Edge(Edge(position), _runtime.Speech.Clock);
            // The background side is requested only on the first movement while it is unknown;
            // StateCommitted re-checks it after Appear, Scroll or Back.
            if (edge || (moved && _side < 0)) Request(subWindow, moved && _side < 0, edge);
        }

        internal void StateCommitted(SubWindow subWindow)
        {
            if (_owner != null && !_failed && CanFeedback(subWindow))
            {
                _feedback.Edge(0, _runtime.Speech.Clock);
                Request(subWindow, true, false);
            }
        }

        /// <summary>
        /// Builds a bitmask of limits being pushed against: 1 left, 2 right, 4 up, 8 down, set only
        /// for directions held on the pad keys or the left stick. The limit rectangle's x and y act
        /// as minimum coordinates and its width and height as maximum coordinates, with 0.01
        /// tolerance. A nonzero exception point moves the right limit to exception.x where y
        /// exceeds exception.y, and the bottom limit to exception.y where x exceeds exception.x.
        /// Holding right at x equal to limit.width gives 2.
        /// </summary>
        private int Edge(Vector3 position)
        {
            padCtrl pad = padCtrl.instance;
            if (pad == null) return 0;
            var limit = (Rect)Limits.GetValue(_cursor);
            var exception = _cursor.cursor_exception_limit;
            int edge = 0;
            if (pad.GetKey(KeyType.LEFT) || pad.axis_pos_L.x < 0f)
            {
                if (position.x <= limit.x + 0.01f) edge |= 1;
            }
            if (pad.GetKey(KeyType.RIGHT) || pad.axis_pos_L.x > 0f)
            {
                if (position.x >= limit.width - 0.01f ||
                    (exception != Vector2.zero && position.y > exception.y && position.x >= exception.x - 0.01f)) edge |= 2;
            }
            if (pad.GetKey(KeyType.UP) || pad.axis_pos_L.y > 0f)
            {
                if (position.y <= limit.y + 0.01f) edge |= 4;
            }
            if (pad.GetKey(KeyType.DOWN) || pad.axis_pos_L.y < 0f)
            {
                if (position.y >= limit.height - 0.01f ||
                    (exception != Vector2.zero && position.x > exception.x && position.y >= exception.y - 0.01f)) edge |= 8;
            }
            return edge;
        }

        private void Request(SubWindow subWindow, bool side, bool edge)
        {
            if (_owner == null || _runtime.Presentation == null) return;
            _sidePending |= side;
            _edgePending |= edge;
            TanchikiMiniGame owner = _owner; int generation = _generation;
            _runtime.Presentation.ReadUi(owner, delegate
            {
                if (owner != _owner || generation != _generation || _failed) return;
                // The flags are cleared before the feedback checks, so requests arriving while
                // feedback is blocked or the background is sliding are dropped rather than carried
                // over.
                bool sidePending = _sidePending; bool edgePending = _edgePending;
                _sidePending = _edgePending = false;
                if (!CanFeedback(subWindow) || bgCtrl.instance == null || bgCtrl.instance.is_slider) return;
                try
                {
                    var parts = new List<string>();
                    if (sidePending)
                    {
                        bool slide = GSMain_TanteiPart.IsBGSlide(bgCtrl.instance.bg_no);
                        // A sliding background maps to 1 when bg_pos_x is positive and to 0
                        // otherwise; 2 marks a fixed background, which is remembered but never
                        // announced.
                        int side = slide ? bgCtrl.instance.bg_pos_x > 0f ? 1 : 0 : 2;
                        if (side != _side)
                        {
                            _side = side;
                            if (slide) parts.Add(_runtime.Messages.Get(side == 0 ? "tanchiki.left-screen" : "tanchiki.right-screen"));
                        }
                    }
                    if (edgePending)
                    {
                        CursorFeedbackAudio.Edge();
                        parts.Add(_runtime.Messages.Get("investigation.edge"));
                    }
                    if (parts.Count > 0) _runtime.Presentation.Ui(owner, string.Join("\n", parts.ToArray()), null);
                }
                catch (Exception error) { Fail(error); }
            });
        }

        private bool CanFeedback(SubWindow subWindow)
        {
            // Feedback needs the bound game to be live with its cursor, the window focused and in
            // the foreground, and no blocking assistance, open record list, story auto-play or
            // fade. It also needs this sub window to be the adventure controller's idle sub window
            // running the routine checked below.
            if (_failed || _owner == null || _owner != TanchikiMiniGame.instance || _cursor == null || !Application.isFocused ||
                _runtime.Presentation == null || !_runtime.Presentation.Foreground() ||
                _runtime.Assistance != null && _runtime.Assistance.BlocksInput ||
                recordListCtrl.instance != null && recordListCtrl.instance.is_open ||
                autoPlayCtrl.instance != null && autoPlayCtrl.instance.isStoryMode()) return false;
            if (fadeCtrl.instance == null || fadeCtrl.instance.status != fadeCtrl.Status.NONE ||
                advCtrl.instance == null || advCtrl.instance.sub_window_ != subWindow || subWindow.IsBusy())
                return false;
            Routine routine = subWindow.GetCurrentRoutine();
            return routine != null && routine.r.no_0 == 22 && routine.r.no_1 == 2;
        }

        internal void Fail(Exception error)
        {
            // Only the first failure is reported; Close runs before the flag is set because Close
            // does not touch _failed.
            if (_failed) return;
            Close();
            _failed = true;
            _runtime.ReadFailure("tanchiki", error, "read_failed");
        }

        internal void Close()
        {
            if (_owner != null && _runtime.Presentation != null) _runtime.Presentation.ClearUi(_owner);
            // Bumping the generation makes any callback already queued by Request return without
            // speaking.
            _generation++;
            _owner = null;
            _cursor = null;
            _scope = null;
            _pointCount = 0;
            _sample = _lastHit = _side = -1;
            _sampled = _sidePending = _edgePending = false;
            _feedback.Clear();
        }

        public void Dispose()
        {
            Close();
            _failed = true;
        }
    }

    internal static class TanchikiHooks
    {
        /// <summary>
        /// Thread-static, so the flag only affects sound lookups made on the thread inside
        /// PlayMovement.
        /// </summary>
        [ThreadStatic] private static bool _movementSound;
        private static soundData _movementData;

        /// <summary>
        /// Resolves a method by exact parameter types across all visibilities and throws when it is
        /// absent, so Install fails instead of patching the wrong overload.
        /// </summary>
        private static MethodInfo M(Type type, string name, params Type[] args)
        {
            MethodInfo method = type.GetMethod(name,
                BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public |
                BindingFlags.NonPublic, null, args, null);
            if (method == null) throw new MissingMethodException(type.FullName, name);
            return method;
        }

        private static HarmonyLib.HarmonyMethod H(string name)
        {
            return new HarmonyLib.HarmonyMethod(typeof(TanchikiHooks).GetMethod(name,
                BindingFlags.Static | BindingFlags.NonPublic));
        }

        internal static void PrepareSounds()
        {
            // Finds cue 451 in the sound table and checks its name and path against the expected
            // record before caching it for MovementSoundData.
            _movementData = Array.Find(soundDataCtrl.sound_data_se_gs1,
                delegate(soundData data) { return data != null && data.no == 451; });
            if (_movementData == null || _movementData.name != "se0e3" || _movementData.path != "/Sound/se/wsd/")
                throw new InvalidOperationException("Detector movement cue record unavailable: SE451.");
        }

        internal static void PlayMovement()
        {
            if (soundCtrl.instance == null) return;
            // The earlier value is restored in finally, so nested calls and exceptions leave the
            // flag as it was.
            bool previous = _movementSound;
            _movementSound = true;
            try { soundCtrl.instance.PlaySE(451, false); }
            finally { _movementSound = previous; }
        }

        /// <summary>
        /// A Harmony prefix on the sound table lookup: inside PlayMovement, a request for 451 gets
        /// the cached record, and returning false skips the native lookup. All other lookups run
        /// unchanged.
        /// </summary>
        private static bool MovementSoundData(int __0, ref soundData __result)
        {
            if (!_movementSound || __0 != 451) return true;
            __result = _movementData;
            return false;
        }

        internal static void Install(HarmonyLib.Harmony harmony)
        {
            harmony.Patch(M(typeof(soundDataCtrl), "get_sound_data", typeof(int)),
                prefix: H("MovementSoundData"));
            harmony.Patch(M(typeof(TanchikiMiniGame), "init"),
                postfix: H("Started"));
            // The prefix and postfix on Main bracket the hit_check postfix below, which is how
            // HitComputed knows which Main call its result belongs to.
            harmony.Patch(M(typeof(SubWindow_Tanchiki), "Main", typeof(SubWindow)),
                prefix: H("BeforeMain"), postfix: H("MainCommitted"));
            harmony.Patch(M(typeof(TanchikiMiniGame), "hit_check"),
                postfix: H("HitComputed"));
            foreach (string name in new[] { "Appear", "Scroll", "Back" })
                harmony.Patch(M(typeof(SubWindow_Tanchiki), name, typeof(SubWindow)),
                    postfix: H("StateCommitted"));
            // Ending the game, resetting the message system or ending the adventure controller all
            // close the handler.
            harmony.Patch(M(typeof(TanchikiMiniGame), "end"), prefix: H("Close"));
            harmony.Patch(M(typeof(MessageSystem), "Reset", typeof(bool)), prefix: H("Close"));
            harmony.Patch(M(typeof(advCtrl), "end"), prefix: H("Close"));
        }

        /// <summary>
        /// Every hook runs through here: with no runtime or handler it does nothing, and any
        /// exception becomes Fail instead of propagating into the game's methods.
        /// </summary>
        private static void Safe(Action<TanchikiHandler> action)
        {
            UiRuntime runtime = UiRuntime.Current;
            if (runtime == null || runtime.Tanchiki == null) return;
            try { action(runtime.Tanchiki); }
            catch (Exception error) { runtime.Tanchiki.Fail(error); }
        }

        /// <summary>
        /// Harmony binds __instance, __result and __0 to the patched instance, its return value and
        /// its first argument.
        /// </summary>
        private static void Started(TanchikiMiniGame __instance) { Safe(delegate(TanchikiHandler p) { p.Begin(__instance); }); }
        private static void BeforeMain(SubWindow __0) { Safe(delegate(TanchikiHandler p) { p.BeforeMain(__0); }); }
        private static void MainCommitted(SubWindow __0) { Safe(delegate(TanchikiHandler p) { p.MainCommitted(__0); }); }
        private static void HitComputed(TanchikiMiniGame __instance, int __result) { Safe(delegate(TanchikiHandler p) { p.HitComputed(__instance, __result); }); }
        private static void StateCommitted(SubWindow __0) { Safe(delegate(TanchikiHandler p) { p.StateCommitted(__0); }); }
        private static void Close() { Safe(delegate(TanchikiHandler p) { p.Close(); }); }
    }
}
