/*
 * Hooks a fingerprint minigame through Harmony and tracks how much powder each pixel still needs.
 * Install patches the minigame's coroutine-returning methods so each returned enumerator is
 * wrapped in Observe. Observe records the owning game and handler generation on the current thread
 * while each step runs, and sends phase, tutorial, blow and result notifications to the active
 * FingerprintHandler. A transpiler reroutes key reads so the handler hears of input just before it
 * is read. FingerprintCoverage compares committed alpha against a required mask and picks the next
 * unfinished pixel or brush stamp to move to.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Soltaza.Accessibility
{
    namespace Ui
    {
        internal static class FingerprintHooks
        {
            /// <summary>
            /// Resolved when the class is first used, with exact parameter types; if the method is
            /// absent, Method throws and the type initializer fails, so no hook can install.
            /// </summary>
            private static readonly MethodInfo NativeKey = Method(typeof(padCtrl), "GetKeyDown", typeof(KeyType), typeof(int), typeof(bool), typeof(KeyType));
            private const BindingFlags Flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
            /// <summary>
            /// Set only by Advance for the duration of one wrapped MoveNext and restored
            /// afterwards. Null means the current code is not running inside any wrapped minigame
            /// coroutine.
            /// </summary>
            [ThreadStatic] private static FingerMiniGame _scopeOwner;
            /// <summary>
            /// The handler generation captured when the running coroutine was wrapped; read
            /// together with _scopeOwner by Owns.
            /// </summary>
            [ThreadStatic] private static int _scopeGeneration;
            /// <summary>
            /// Looks a method up by exact parameter types across public, private, instance and
            /// static members, and throws rather than returning null. This makes Install stop at
            /// the first signature that no longer matches.
            /// </summary>
            private static MethodInfo Method(Type type, string name, params Type[] args)
            {
                MethodInfo method = type.GetMethod(name, Flags, null, args, null);
                if (method == null)
                {
                    throw new MissingMethodException(type.FullName, name);
                }
                return method;
            }

            /// <summary>
            /// Finds a hook method on this class by name alone, so each name passed here must stay
            /// unique among this class's methods.
            /// </summary>
            private static HarmonyMethod H(string name)
            {
                return new HarmonyMethod(typeof(FingerprintHooks).GetMethod(name, Flags));
            }

            /// <summary>
            /// Resolves GetClipSE by reflection on every call and invokes it on the live sound
            /// controller. Throws if there is no controller, or if the result is null or not an
            /// AudioClip.
            /// </summary>
            internal static AudioClip Clip(int id)
            {
                if (soundCtrl.instance == null)
                {
                    throw new InvalidOperationException("Native fingerprint audio unavailable.");
                }
                AudioClip clip = Method(typeof(soundCtrl), "GetClipSE", typeof(int)).Invoke(soundCtrl.instance, new object[] { id }) as AudioClip;
                if (clip == null)
                {
                    throw new InvalidOperationException("Selected native fingerprint cue unavailable: " + id);
                }
                return clip;
            }

            /// <summary>
            /// Start and Close are prefixes; most others are postfixes that replace the returned
            /// coroutine. DropPowder gets a prefix and postfix pair joined through __state. Close
            /// runs before both MessageSystem.Reset and advCtrl.end, and both result coroutines
            /// share the Result wrapper.
            /// </summary>
            internal static void Install(Harmony harmony)
            {
                harmony.Patch(Method(typeof(FingerMiniGame), "Init", typeof(ushort)), H("Start"));
                harmony.Patch(Method(typeof(FingerMiniGame), "ProcCoroutine"), null, H("Lifetime"));
                harmony.Patch(Method(typeof(FingerMiniGame), "SelectCoroutine"), null, H("Select"));
                harmony.Patch(Method(typeof(FingerMiniGame), "MainCoroutine"), null, H("Dust"));
                harmony.Patch(Method(typeof(FingerMiniGame), "CompMainCoroutine"), null, H("Compare"));
                harmony.Patch(Method(typeof(FingerMiniGame), "ComparisonCoroutine"), null, H("Scan"));
                harmony.Patch(Method(typeof(FingerMiniGame), "TutorialCoroutine", typeof(int)), null, H("Tutorial"));
                harmony.Patch(Method(typeof(FingerMiniGame), "Blow", typeof(bool)), null, H("Blow"));
                harmony.Patch(Method(typeof(FingerMiniGame), "CompResultMessageCoroutine"), null, H("Result"));
                harmony.Patch(Method(typeof(FingerMiniGame), "CompResultMessage_U_Coroutine"), null, H("Result"));
                harmony.Patch(Method(typeof(FingerMiniGame), "LoadMainCoroutineData"), null, H("Loaded"));
                harmony.Patch(Method(typeof(FingerMiniGame), "DropPowder", typeof(int), typeof(int)), H("Dusting"), H("Dusted"));
                harmony.Patch(Method(typeof(FingerMiniGame), "UpdateCompCursor"), null, H("Person"));
                harmony.Patch(Method(typeof(MiniGameCursor), "Process"), null, H("Cursor"));
                harmony.Patch(Method(typeof(keyGuideBoard), "CoroutineOpen", typeof(keyGuideBase.Type)), null, H("GuideCoroutine"));
                harmony.Patch(Method(typeof(keyGuideBoard), "ReLoadGuid"), null, H("Guide"));
                harmony.Patch(Method(typeof(MessageSystem), "Reset", typeof(bool)), H("Close"));
                harmony.Patch(Method(typeof(advCtrl), "end"), H("Close"));
                // These three coroutine bodies read keys inside their own iterator types, so the
                // transpiler has to patch each iterator's MoveNext rather than the method that
                // creates it.
                string[] bodies = { "SelectCoroutine", "MainCoroutine", "CompMainCoroutine" };
                foreach (string body in bodies)
                {
                    Type machine = null;
                    Type[] nested = typeof(FingerMiniGame).GetNestedTypes(Flags);
                    for (int candidate = 0; candidate < nested.Length; candidate++)
                    {
                        // The iterator type for a method is the nested type whose name begins with
                        // '<' plus the method name plus '>'; ordinal matching keeps this
                        // independent of culture.
                        if (nested[candidate].Name.StartsWith("<" + body + ">", StringComparison.Ordinal))
                        {
                            machine = nested[candidate];
                            break;
                        }
                    }
                    if (machine == null)
                    {
                        throw new MissingMemberException("Native fingerprint iterator unavailable: " + body);
                    }
                    harmony.Patch(Method(machine, "MoveNext"), null, null, H("InputCommit"));
                }
            }

            /// <summary>
            /// Has the same argument layout as the instance call it replaces, with the pad as the
            /// first argument, so the stack built for the original call can feed it unchanged. The
            /// handler is told input is ready only when this thread is inside a scope it owns, and
            /// before the key is actually read.
            /// </summary>
            private static bool ReadNativeKey(padCtrl pad, KeyType type, int ext, bool debug, KeyType controller)
            {
                FingerprintHandler handler = Current;
                if (handler != null && handler.Owns(_scopeOwner, _scopeGeneration))
                {
                    Safe("fingerprint-input", delegate(FingerprintHandler p) { p.InputReady(); });
                }
                return pad.GetKeyDown(type, ext, debug, controller);
            }

            /// <summary>
            /// Rewrites every call to padCtrl.GetKeyDown into a static call to ReadNativeKey,
            /// leaving every other instruction untouched. A body with no such call throws, so
            /// Install fails instead of silently losing input notifications.
            /// </summary>
            private static IEnumerable<CodeInstruction> InputCommit(IEnumerable<CodeInstruction> source)
            {
                List<CodeInstruction> output = new List<CodeInstruction>();
                int replaced = 0;
                MethodInfo redirect = Method(typeof(FingerprintHooks), "ReadNativeKey", typeof(padCtrl), typeof(KeyType), typeof(int), typeof(bool), typeof(KeyType));
                foreach (CodeInstruction instruction in source)
                {
                    if (instruction.Calls(NativeKey))
                    {
                        // A plain call is required because the target is static; the pad reference
                        // already on the stack becomes its first argument.
                        instruction.opcode = OpCodes.Call;
                        instruction.operand = redirect;
                        replaced++;
                    }
                    output.Add(instruction);
                }
                if (replaced == 0)
                {
                    throw new InvalidOperationException("Native fingerprint input commit site changed.");
                }
                return output;
            }

            /// <summary>
            /// Forwards to UiRuntime.Safe under the given source label and runs the action only
            /// when the runtime has a fingerprint handler.
            /// </summary>
            private static void Safe(string source, Action<FingerprintHandler> action)
            {
                UiRuntime.Safe(source, delegate(UiRuntime runtime)
                {
                    if (runtime.Fingerprints != null)
                    {
                        action(runtime.Fingerprints);
                    }
                });
            }

            /// <summary>
            /// Outside any wrapped coroutine, events always pass through. Inside one, they are
            /// dropped unless the current handler still owns that coroutine's owner and generation,
            /// so a coroutine left over from an earlier game cannot reach a newer handler.
            /// </summary>
            private static void Event(string source, Action<FingerprintHandler> action)
            {
                FingerprintHandler p = Current;
                if (_scopeOwner != null && (p == null || !p.Owns(_scopeOwner, _scopeGeneration)))
                {
                    return;
                }
                Safe(source, action);
            }

            /// <summary>
            /// Publishes the owner and generation for the duration of one step and restores the
            /// previous values even if the step throws. Nested wrapped coroutines therefore return
            /// to the outer scope when they finish a step.
            /// </summary>
            private static bool Advance(FingerMiniGame owner, int generation, IEnumerator inner)
            {
                FingerMiniGame previousOwner = _scopeOwner;
                int previousGeneration = _scopeGeneration;
                _scopeOwner = owner;
                _scopeGeneration = generation;
                try
                {
                    return inner.MoveNext();
                }
                finally
                {
                    _scopeOwner = previousOwner;
                    _scopeGeneration = previousGeneration;
                }
            }

            private static FingerprintHandler Current
            {
                get { return UiRuntime.Current == null ? null : UiRuntime.Current.Fingerprints; }
            }

            /// <summary>
            /// Start, Close and Guide use Safe rather than Event, so they reach the handler
            /// whatever scope is active.
            /// </summary>
            private static void Start(FingerMiniGame __instance, ushort __0)
            {
                Safe("fingerprint-start", delegate(FingerprintHandler p) { p.Start(__instance, __0); });
            }

            private static void Close()
            {
                Safe("fingerprint-close", delegate(FingerprintHandler p) { p.Close(); });
            }

            private static void Loaded()
            {
                Event("fingerprint-loaded", delegate(FingerprintHandler p) { p.Loaded(); });
            }

            private static void Person()
            {
                Event("fingerprint-person", delegate(FingerprintHandler p) { p.PersonCommitted(); });
            }

            /// <summary>
            /// The held-cursor event is sent before the plain cursor event, and each one is
            /// filtered by scope on its own.
            /// </summary>
            private static void Cursor(MiniGameCursor __instance)
            {
                Event("fingerprint-held-cursor", delegate(FingerprintHandler p) { p.HeldCursorCommitted(__instance); });
                Event("fingerprint-cursor", delegate(FingerprintHandler p) { p.CursorCommitted(__instance); });
            }

            private static void Guide(keyGuideBase __instance)
            {
                Safe("fingerprint-guide", delegate(FingerprintHandler p) { p.GuideReady(__instance); });
            }

            /// <summary>
            /// The stamp from BeginDust is carried to the postfix through Harmony's __state. It
            /// stays null when the event is dropped or there is no handler, so EndDust can receive
            /// null.
            /// </summary>
            private static void Dusting(int __0, int __1, out FingerprintStamp __state)
            {
                FingerprintStamp stamp = null;
                Event("fingerprint-powder-before", delegate(FingerprintHandler p) { stamp = p.BeginDust(__0, __1); });
                __state = stamp;
            }

            private static void Dusted(FingerprintStamp __state)
            {
                Event("fingerprint-powder-after", delegate(FingerprintHandler p) { p.EndDust(__state); });
            }

            /// <summary>
            /// Mode 0 wraps the whole minigame run; when it ends under the owning handler, that
            /// handler is closed.
            /// </summary>
            private static void Lifetime(FingerMiniGame __instance, ref IEnumerator __result)
            {
                __result = Wrap(__instance, __result, FingerprintPhase.None, 0, false);
            }

            private static void Select(FingerMiniGame __instance, ref IEnumerator __result)
            {
                __result = Wrap(__instance, __result, FingerprintPhase.Select, 1, false);
            }

            private static void Dust(FingerMiniGame __instance, ref IEnumerator __result)
            {
                __result = Wrap(__instance, __result, FingerprintPhase.Dust, 1, false);
            }

            private static void Compare(FingerMiniGame __instance, ref IEnumerator __result)
            {
                __result = Wrap(__instance, __result, FingerprintPhase.Compare, 1, false);
            }

            /// <summary>
            /// Mode 2 enters the Scan phase and, when it ends, re-enters Compare instead of exiting
            /// Scan.
            /// </summary>
            private static void Scan(FingerMiniGame __instance, ref IEnumerator __result)
            {
                __result = Wrap(__instance, __result, FingerprintPhase.Scan, 2, false);
            }

            private static void Tutorial(FingerMiniGame __instance, ref IEnumerator __result)
            {
                __result = Wrap(__instance, __result, FingerprintPhase.None, 3, false);
            }

            /// <summary>
            /// The bool argument of Blow is passed through as the demonstration flag to the blow
            /// notifications.
            /// </summary>
            private static void Blow(FingerMiniGame __instance, bool __0, ref IEnumerator __result)
            {
                __result = Wrap(__instance, __result, FingerprintPhase.None, 4, __0);
            }

            private static void Result(FingerMiniGame __instance, ref IEnumerator __result)
            {
                __result = Wrap(__instance, __result, FingerprintPhase.None, 5, false);
            }

            /// <summary>
            /// Reads the generation now, when the coroutine is created, and uses -1 when there is
            /// no handler. Observe's own body runs only on its first MoveNext, so a handler that
            /// changes generation in between will not own the wrapper.
            /// </summary>
            private static IEnumerator Wrap(FingerMiniGame owner, IEnumerator inner, FingerprintPhase phase, int mode, bool demonstration)
            {
                FingerprintHandler p = Current;
                int generation = p == null ? -1 : p.Generation;
                return Observe(owner, generation, inner, phase, mode, demonstration);
            }

            private static void GuideCoroutine(keyGuideBase __instance, ref IEnumerator __result)
            {
                __result = ObserveGuide(__instance, __result);
            }

            /// <summary>
            /// Passes each value of the key guide coroutine through and calls Guide once, after the
            /// inner coroutine reports it has finished.
            /// </summary>
            private static IEnumerator ObserveGuide(keyGuideBase owner, IEnumerator inner)
            {
                while (inner.MoveNext())
                {
                    yield return inner.Current;
                }
                Guide(owner);
            }

            /// <summary>
            /// Entry notifications go out on the first step, and only when the handler owns this
            /// owner and generation. Blow and result notifications are sent after the first inner
            /// step that yields. Exit notifications are checked again against ownership, so a
            /// handler that moved on meanwhile gets none.
            /// </summary>
            private static IEnumerator Observe(FingerMiniGame owner, int generation, IEnumerator inner, FingerprintPhase phase, int mode, bool demonstration)
            {
                FingerprintHandler handler = Current;
                bool owned = handler != null && handler.Owns(owner, generation);
                bool complete = false;
                bool first = true;
                if (owned)
                {
                    // Modes 0 and 5 send nothing on entry; mode 0 only closes at the end and mode
                    // 5 only reports its first yield.
                    if (mode == 1 || mode == 2)
                    {
                        Safe("fingerprint-phase", delegate(FingerprintHandler p) { p.Enter(phase); });
                    }
                    else if (mode == 3)
                    {
                        Safe("fingerprint-tutorial", delegate(FingerprintHandler p) { p.BeginTutorial(); });
                    }
                    else if (mode == 4)
                    {
                        Safe("fingerprint-blow-start", delegate(FingerprintHandler p) { p.BeginBlow(); });
                    }
                }
                try
                {
                    // Each inner step runs through Advance, so input and events raised during that
                    // step see this coroutine's scope.
                    while (Advance(owner, generation, inner))
                    {
                        // Ownership is checked again here because the handler may have been
                        // replaced or moved to a new generation during the step just run.
                        if (first && owned && handler.Owns(owner, generation))
                        {
                            if (mode == 4)
                            {
                                Safe("fingerprint-blow-evaluated", delegate(FingerprintHandler p) { p.BlowEvaluated(demonstration); });
                            }
                            else if (mode == 5)
                            {
                                Safe("fingerprint-result", delegate(FingerprintHandler p) { p.ResultShown(); });
                            }
                        }
                        first = false;
                        yield return inner.Current;
                    }
                    // Reached only when the inner coroutine runs to the end. If this wrapper is
                    // disposed early or the inner step throws, complete stays false and EndBlow is
                    // told so.
                    complete = true;
                }
                finally
                {
                    // Disposing the inner enumerator lets its own finally blocks run when this
                    // wrapper ends before the inner one does.
                    if (inner is IDisposable)
                    {
                        ((IDisposable)inner).Dispose();
                    }
                    if (owned && handler.Owns(owner, generation))
                    {
                        if (mode == 0)
                        {
                            Safe("fingerprint-end", delegate(FingerprintHandler p) { p.Close(); });
                        }
                        else if (mode == 1)
                        {
                            Safe("fingerprint-phase-end", delegate(FingerprintHandler p) { p.Exit(phase); });
                        }
                        else if (mode == 2)
                        {
                            Safe("fingerprint-scan-end", delegate(FingerprintHandler p) { p.Enter(FingerprintPhase.Compare); });
                        }
                        else if (mode == 3)
                        {
                            Safe("fingerprint-tutorial-end", delegate(FingerprintHandler p) { p.EndTutorial(); });
                        }
                        else if (mode == 4)
                        {
                            Safe("fingerprint-blow-end", delegate(FingerprintHandler p) { p.EndBlow(demonstration, complete); });
                        }
                    }
                }
            }
        }

        internal sealed class FingerprintCoverage
        {
            /// <summary>
            /// Required alpha per pixel, row-major with _maskWidth columns; zero marks a pixel that
            /// needs no powder.
            /// </summary>
            private readonly byte[] _mask;
            /// <summary>
            /// Committed alpha per pixel in raw coordinates, Width columns by Height rows, all zero
            /// at construction.
            /// </summary>
            private readonly byte[] _alpha;
            private readonly int _maskWidth;
            private readonly int _maskHeight;
            private readonly int _screenWidth;
            private readonly int _screenHeight;
            internal readonly int Width;
            internal readonly int Height;
            internal readonly bool FlipX;
            internal readonly bool FlipY;
            /// <summary>
            /// True after a Nearest search found nothing for the bounds stored in _emptyBounds; any
            /// change to a committed alpha clears it.
            /// </summary>
            private bool _noTarget;
            /// <summary>
            /// Holds minX, minY, maxX, maxY, guideX and guideY of the last empty search, in that
            /// order.
            /// </summary>
            private readonly float[] _emptyBounds = new float[6];
            /// <summary>
            /// Bucket sizes in raw pixels, a quarter of the brush size and at least 1; set by
            /// ConfigureBrush.
            /// </summary>
            private int _stepX;
            private int _stepY;
            private int _bucketColumns;
            private int _bucketRows;
            private int _brushWidth;
            private int _brushHeight;
            /// <summary>
            /// Count of unfinished pixels in each bucket, row-major with _bucketColumns columns;
            /// null until ConfigureBrush runs.
            /// </summary>
            private int[] _remainingBuckets;
            private bool _stampStarted;

            internal FingerprintCoverage(byte[] mask, int maskWidth, int maskHeight, int width, int height, int screenWidth, int screenHeight, bool flipX, bool flipY)
            {
                // The mask must hold exactly maskWidth by maskHeight bytes; the coverage and
                // screen sizes may differ from it.
                if (mask == null || maskWidth <= 0 || maskHeight <= 0 || mask.Length != maskWidth * maskHeight || width <= 0 || height <= 0 || screenWidth <= 0 || screenHeight <= 0)
                {
                    throw new ArgumentException("Invalid native fingerprint coverage dimensions.");
                }
                _mask = mask;
                _maskWidth = maskWidth;
                _maskHeight = maskHeight;
                Width = width;
                Height = height;
                _screenWidth = screenWidth;
                _screenHeight = screenHeight;
                FlipX = flipX;
                FlipY = flipY;
                _alpha = new byte[width * height];
            }

            /// <summary>
            /// Mirrors a coordinate when the axis is flipped: with Width 100 and FlipX, cursor 0
            /// maps to raw 99 and cursor 99 to raw 0.
            /// </summary>
            internal int RawX(int cursorX) { return FlipX ? Width - 1 - cursorX : cursorX; }
            internal int RawY(int cursorY) { return FlipY ? Height - 1 - cursorY : cursorY; }
            /// <summary>
            /// A mirror is its own inverse, so converting raw to cursor uses the same formula as
            /// cursor to raw.
            /// </summary>
            internal int CursorX(int rawX) { return RawX(rawX); }
            internal int CursorY(int rawY) { return RawY(rawY); }

            /// <summary>
            /// Returns 0 outside the mask, the screen or the coverage, so pixels beyond the
            /// smallest of the three never count as needing powder.
            /// </summary>
            private int Required(int x, int y)
            {
                if (x < 0 || y < 0 || x >= _maskWidth || y >= _maskHeight || x >= _screenWidth || y >= _screenHeight || x >= Width || y >= Height)
                {
                    return 0;
                }
                return _mask[y * _maskWidth + x];
            }

            /// <summary>
            /// A pixel is incomplete only when it needs some alpha and its committed alpha is below
            /// that need.
            /// </summary>
            internal bool Incomplete(int x, int y)
            {
                int required = Required(x, y);
                return required != 0 && _alpha[y * Width + x] < required;
            }

            /// <summary>
            /// Stores the new alpha, which may be lower than before, and returns true only when an
            /// unfinished pixel's alpha goes up. When a pixel starts or stops counting as
            /// incomplete, its bucket count moves by one. Example: need 200, old 150, new 220 makes
            /// the bucket drop by one; new 180 leaves it unchanged.
            /// </summary>
            internal bool Commit(int x, int y, byte alpha)
            {
                int required = Required(x, y);
                int index = y * Width + x;
                bool improves = required != 0 && _alpha[index] < required && alpha > _alpha[index];
                // Any change may create a new target, so the cached empty search result is
                // cleared.
                if (_alpha[index] != alpha)
                {
                    _noTarget = false;
                }
                bool wasRemaining = required != 0 && _alpha[index] < required;
                bool remains = required != 0 && alpha < required;
                if (_remainingBuckets != null && wasRemaining != remains)
                {
                    _remainingBuckets[y / _stepY * _bucketColumns + x / _stepX] += remains ? 1 : -1;
                }
                _alpha[index] = alpha;
                return improves;
            }

            /// <summary>
            /// Rectangle is in raw coordinates; a zero or negative width or height finds nothing.
            /// </summary>
            internal bool HasIncomplete(int x, int y, int width, int height)
            {
                for (int row = y; row < y + height; row++)
                {
                    for (int column = x; column < x + width; column++)
                    {
                        if (Incomplete(column, row))
                        {
                            return true;
                        }
                    }
                }
                return false;
            }

            /// <summary>
            /// Bounds and guide are in cursor coordinates, and targets come back in cursor
            /// coordinates. Points with x above guideX and y above guideY are excluded. Returns
            /// false with targets -1 when nothing qualifies.
            /// </summary>
            internal bool Nearest(float cursorX, float cursorY, float minX, float minY, float maxX, float maxY, float guideX, float guideY, out int targetX, out int targetY)
            {
                targetX = targetY = -1;
                double best = double.MaxValue;
                // The same arguments that already produced no target are answered without scanning
                // again, until Commit changes a pixel.
                if (_noTarget && _emptyBounds[0] == minX && _emptyBounds[1] == minY && _emptyBounds[2] == maxX && _emptyBounds[3] == maxY && _emptyBounds[4] == guideX && _emptyBounds[5] == guideY)
                {
                    return false;
                }
                int currentX = (int)cursorX;
                int currentY = (int)cursorY;
                // When the cursor sits exactly on a whole pixel inside the bounds and that pixel
                // is still unfinished, it is chosen at once without scanning.
                if (cursorX == currentX && cursorY == currentY && currentX >= minX && currentX <= maxX && currentY >= minY && currentY <= maxY)
                {
                    bool afterGuide = currentX > guideX && currentY > guideY;
                    if (!afterGuide && Incomplete(RawX(currentX), RawY(currentY)))
                    {
                        targetX = currentX;
                        targetY = currentY;
                        return true;
                    }
                }
                int widthLimit = Math.Min(_maskWidth, _screenWidth);
                int heightLimit = Math.Min(_maskHeight, _screenHeight);
                int height = Math.Min(heightLimit, Height);
                int width = Math.Min(widthLimit, Width);
                // Scans every raw pixel up to the smallest of the mask, screen and coverage sizes
                // and keeps the smallest squared distance. Ties go to the first pixel met in raw
                // row order.
                for (int rawY = 0; rawY < height; rawY++)
                {
                    for (int rawX = 0; rawX < width; rawX++)
                    {
                        if (!Incomplete(rawX, rawY))
                        {
                            continue;
                        }
                        int x = CursorX(rawX);
                        int y = CursorY(rawY);
                        if (x < minX || x > maxX || y < minY || y > maxY)
                        {
                            continue;
                        }
                        if (x > guideX && y > guideY)
                        {
                            continue;
                        }
                        double dx = x - cursorX;
                        double dy = y - cursorY;
                        double score = dx * dx + dy * dy;
                        if (score < best)
                        {
                            best = score;
                            targetX = x;
                            targetY = y;
                        }
                    }
                }
                if (targetX < 0)
                {
                    _noTarget = true;
                    _emptyBounds[0] = minX;
                    _emptyBounds[1] = minY;
                    _emptyBounds[2] = maxX;
                    _emptyBounds[3] = maxY;
                    _emptyBounds[4] = guideX;
                    _emptyBounds[5] = guideY;
                }
                return targetX >= 0;
            }

            /// <summary>
            /// Buckets are a quarter of the brush on each side. Example: a brush of 10 by 6 on a
            /// coverage 101 pixels wide gives steps of 2 and 1 and 51 bucket columns. All counts
            /// are rebuilt from the committed alpha, and the next NextStamp call starts with a
            /// nearest-pixel search.
            /// </summary>
            internal void ConfigureBrush(int width, int height)
            {
                if (width <= 0 || height <= 0)
                {
                    throw new ArgumentException("Invalid native powder brush dimensions.");
                }
                _brushWidth = width;
                _brushHeight = height;
                _stepX = Math.Max(1, width / 4);
                _stepY = Math.Max(1, height / 4);
                _bucketColumns = (Width + _stepX - 1) / _stepX;
                _bucketRows = (Height + _stepY - 1) / _stepY;
                _remainingBuckets = new int[_bucketColumns * _bucketRows];
                _stampStarted = false;
                int widthLimit = Math.Min(_maskWidth, _screenWidth);
                int heightLimit = Math.Min(_maskHeight, _screenHeight);
                int scanHeight = Math.Min(heightLimit, Height);
                int scanWidth = Math.Min(widthLimit, Width);
                for (int rawY = 0; rawY < scanHeight; rawY++)
                {
                    for (int rawX = 0; rawX < scanWidth; rawX++)
                    {
                        if (Incomplete(rawX, rawY))
                        {
                            _remainingBuckets[rawY / _stepY * _bucketColumns + rawX / _stepX]++;
                        }
                    }
                }
            }

            /// <summary>
            /// Builds the brush rectangle centred on the cursor and clipped to the coverage, then
            /// mirrors it into raw coordinates. Example: brush 8, cursor 10, Width 100 with FlipX
            /// gives cursor columns 6 to 13 and raw columns 86 to 93. Only buckets with a nonzero
            /// count are examined.
            /// </summary>
            private bool StampHasIncomplete(int cursorX, int cursorY)
            {
                int startX = Math.Max(0, cursorX - _brushWidth / 2);
                int startY = Math.Max(0, cursorY - _brushHeight / 2);
                int endX = Math.Min(Width, cursorX + _brushWidth / 2);
                int endY = Math.Min(Height, cursorY + _brushHeight / 2);
                if (endX <= startX || endY <= startY)
                {
                    return false;
                }
                int rawX = FlipX ? Width - endX : startX;
                int rawY = FlipY ? Height - endY : startY;
                int rawEndX = rawX + endX - startX;
                int rawEndY = rawY + endY - startY;
                int firstRow = rawY / _stepY;
                int lastRow = (rawEndY - 1) / _stepY;
                int firstColumn = rawX / _stepX;
                int lastColumn = (rawEndX - 1) / _stepX;
                for (int row = firstRow; row <= lastRow; row++)
                {
                    for (int column = firstColumn; column <= lastColumn; column++)
                    {
                        if (_remainingBuckets[row * _bucketColumns + column] == 0)
                        {
                            continue;
                        }
                        int bucketX = column * _stepX;
                        int bucketY = row * _stepY;
                        int bucketRight = Math.Min(Width, bucketX + _stepX);
                        int bucketBottom = Math.Min(Height, bucketY + _stepY);
                        // A bucket lying wholly inside the stamp with a nonzero count must hold an
                        // unfinished pixel under the brush.
                        if (bucketX >= rawX && bucketY >= rawY && bucketRight <= rawEndX && bucketBottom <= rawEndY)
                        {
                            return true;
                        }
                        // A partly covered bucket is checked pixel by pixel, but only over its
                        // overlap with the stamp.
                        if (HasIncomplete(Math.Max(rawX, bucketX), Math.Max(rawY, bucketY), Math.Min(rawEndX, bucketRight) - Math.Max(rawX, bucketX), Math.Min(rawEndY, bucketBottom) - Math.Max(rawY, bucketY)))
                        {
                            return true;
                        }
                    }
                }
                return false;
            }

            /// <summary>
            /// Direction must be 1 or -1 and ConfigureBrush must have run. The first call after
            /// configuration tries the nearest unfinished pixel. Later calls walk a grid of stamp
            /// positions one step apart from the cursor's cell, and fall back to Nearest when no
            /// stamp covers unfinished pixels.
            /// </summary>
            internal bool NextStamp(float cursorX, float cursorY, float minX, float minY, float maxX, float maxY, float guideX, float guideY, int direction, out int targetX, out int targetY)
            {
                if (_remainingBuckets == null || (direction != -1 && direction != 1))
                {
                    throw new InvalidOperationException("Powder sweep not configured.");
                }
                targetX = targetY = -1;
                if (!_stampStarted)
                {
                    _stampStarted = true;
                    if (Nearest(cursorX, cursorY, minX, minY, maxX, maxY, guideX, guideY, out targetX, out targetY))
                    {
                        return true;
                    }
                }
                // Example: minX 0, maxX 10 and step 2 give 6 columns at x 0, 2, 4, 6, 8 and 10;
                // the last position is clamped to maxX.
                int columns = (int)Math.Ceiling((maxX - minX) / _stepX) + 1;
                int rows = (int)Math.Ceiling((maxY - minY) / _stepY) + 1;
                if (columns <= 0 || rows <= 0)
                {
                    return false;
                }
                int startColumn = Math.Max(0, Math.Min(columns - 1, (int)Math.Round((cursorX - minX) / _stepX)));
                int startRow = Math.Max(0, Math.Min(rows - 1, (int)Math.Round((cursorY - minY) / _stepY)));
                int index = startRow * columns + startColumn;
                int total = columns * rows;
                for (int offset = 1; offset <= total; offset++)
                {
                    // Wraps in both directions; the extra add of total keeps the index
                    // non-negative when walking backwards.
                    int next = ((index + direction * offset) % total + total) % total;
                    int x = (int)Math.Min(maxX, minX + next % columns * _stepX);
                    int y = (int)Math.Min(maxY, minY + next / columns * _stepY);
                    // Skips positions outside the coverage, in the excluded corner past the guide,
                    // or within one step of the cursor on both axes, so each move goes at least
                    // one step.
                    if (x < 0 || y < 0 || x >= Width || y >= Height || x > guideX && y > guideY || Math.Abs(x - cursorX) < _stepX && Math.Abs(y - cursorY) < _stepY)
                    {
                        continue;
                    }
                    if (StampHasIncomplete(x, y))
                    {
                        targetX = x;
                        targetY = y;
                        return true;
                    }
                }
                return Nearest(cursorX, cursorY, minX, minY, maxX, maxY, guideX, guideY, out targetX, out targetY);
            }

            /// <summary>
            /// Scales the score to a percentage of the threshold, capped at 99 until complete is
            /// true, so 100 is shown only on completion. Example: 45 of 50 gives 90, and 60 of 50
            /// gives 99.
            /// </summary>
            internal static int Percentage(int score, int threshold, bool complete)
            {
                if (threshold <= 0 || score < 0)
                {
                    throw new ArgumentOutOfRangeException("threshold");
                }
                return complete ? 100 : (int)Math.Min(99L, (long)score * 100L / threshold);
            }
        }
    }
}
