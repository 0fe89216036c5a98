/*
 * Patches game methods with Harmony so picture-pointing events reach the runtime's
 * PicturePointingHandler: input becoming ready in PointMiniGame, cursor commits, key-guide opening
 * and closing, background and map icon changes, and closes from MessageSystem.Reset or
 * advCtrl.end. Every forward goes through UiRuntime.Safe and is skipped while no handler exists.
 * Coroutine targets are wrapped so their event fires after the game's own enumerator finishes. A
 * missing target method, or a ready commit that does not match exactly once, throws and stops
 * patching.
 */
using HarmonyLib;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace Soltaza.Accessibility.Ui {
internal static class PicturePointingHooks {
    const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
    /// <summary>
    /// Resolves the exact overload by parameter types across instance, static, public and
    /// non-public members. Throwing here stops Install at the first missing target instead of
    /// patching a null method.
    /// </summary>
    static MethodInfo M(System.Type type, string name, params System.Type[] args) {
        var method = type.GetMethod(name, Flags, null, args, null);
        if (method == null) throw new System.MissingMethodException(type.FullName, name);
        return method;
    }
    static HarmonyMethod H(string name) { return new HarmonyMethod(typeof(PicturePointingHooks).GetMethod(name, Flags)); }
    static void Safe(string source, System.Action<PicturePointingHandler> action) {
        UiRuntime.Safe(source, r => { if (r.PicturePointing != null) action(r.PicturePointing); });
    }
    internal static void Install(Harmony harmony) {
        // MainCoroutine is an iterator, so its body runs inside the enumerator's MoveNext, which
        // is what the transpiler must target.
        harmony.Patch(AccessTools.EnumeratorMoveNext(M(typeof(PointMiniGame), "MainCoroutine")), transpiler: H("ReadyTranspiler"));
        harmony.Patch(M(typeof(MiniGameCursor), "Process"), prefix: H("CursorStarting"), postfix: H("CursorCommitted"));
        harmony.Patch(M(typeof(keyGuideBoard), "open", typeof(keyGuideBase.Type)), prefix: H("GuideOpening"));
        harmony.Patch(M(typeof(keyGuideBoard), "CoroutineOpen", typeof(keyGuideBase.Type)), postfix: H("GuideCoroutine"));
        harmony.Patch(M(typeof(PointMiniGame), "ResetCursorKeyType"), prefix: H("Closed"));
        harmony.Patch(M(typeof(bgCtrl), "SetSprite", typeof(int), typeof(bool)), postfix: H("VisualChanged"));
        harmony.Patch(M(typeof(bgCtrl), "SetSeal", typeof(int), typeof(bool)), postfix: H("VisualChanged"));
        harmony.Patch(M(typeof(bgCtrl), "CoroutineSlider"), postfix: H("SliderCoroutine"));
        harmony.Patch(M(typeof(GSMapIcon), "SetPositionByIndex", typeof(int), typeof(int), typeof(int), typeof(int)), postfix: H("VisualChanged"));
        harmony.Patch(M(typeof(GSMapIcon), "SetVisibleByIndex", typeof(int), typeof(bool)), postfix: H("VisualChanged"));
        harmony.Patch(M(typeof(GSMapIcon), "LoadSpriteByIndex", typeof(int), typeof(int)), postfix: H("VisualChanged"));
        harmony.Patch(M(typeof(GSMapIcon), "UnloadSprite", typeof(int)), postfix: H("VisualChanged"));
        harmony.Patch(M(typeof(MessageSystem), "Reset", typeof(bool)), prefix: H("Closed"));
        harmony.Patch(M(typeof(advCtrl), "end"), prefix: H("Closed"));
    }
    static void Ready() { Safe("picture-pointing-ready", p => p.Ready()); }
    /// <summary>
    /// Prefix and postfix share __state, so CursorCommitted receives the cursor position captured
    /// before Process runs, not the position afterwards.
    /// </summary>
    static void CursorStarting(MiniGameCursor __instance, out Vector3 __state) { __state = __instance.cursor_position; }
    static void CursorCommitted(Vector3 __state) { Safe("picture-pointing-cursor", p => p.CursorCommitted(__state)); }
    static void VisualChanged() { Safe("picture-pointing-visual", p => p.VisualChanged()); }
    static void Closed() { Safe("picture-pointing-close", p => p.Close()); }
    static void GuideOpening(keyGuideBoard __instance, keyGuideBase.Type __0) {
        // Only the board held by keyGuideCtrl.instance opening with type NULL counts as a close.
        // Other boards and types are ignored here.
        if (__instance == keyGuideCtrl.instance && __0 == keyGuideBase.Type.NULL) Closed();
    }
    static void GuideCoroutine(keyGuideBoard __instance, keyGuideBase.Type __0, ref IEnumerator __result) { __result = GuideFinished(__result, __instance, __0); }
    static IEnumerator GuideFinished(IEnumerator native, keyGuideBoard owner, keyGuideBase.Type type) {
        // The finally disposes the game's enumerator even if the wrapper is stopped early.
        // GuideReady runs only after the native coroutine completes, not when it is abandoned or
        // throws.
        try { while (native.MoveNext()) yield return native.Current; }
        finally { (native as System.IDisposable)?.Dispose(); }
        Safe("picture-pointing-guide-ready", p => p.GuideReady(owner, type));
    }
    static void SliderCoroutine(ref IEnumerator __result) { __result = SliderFinished(__result); }
    static IEnumerator SliderFinished(IEnumerator native) {
        try { while (native.MoveNext()) yield return native.Current; }
        finally { (native as System.IDisposable)?.Dispose(); }
        // Uses the same wrapping as GuideFinished, so visuals are re-read once the slider
        // coroutine has run out.
        VisualChanged();
    }
    static IEnumerable<CodeInstruction> ReadyTranspiler(IEnumerable<CodeInstruction> input) {
        var code = new List<CodeInstruction>(input);
        var busy = typeof(SubWindow).GetProperty("busy_", Flags).GetSetMethod(true);
        int commits = 0;
        for (int i = 0; i < code.Count; i++) {
            yield return code[i];
            // Matches a call to the busy_ setter preceded by a constant 0, which sets busy_ to
            // false. Ready is inserted right after that call, so the handler runs once the window
            // is no longer busy.
            if (i > 0 && code[i].Calls(busy) && code[i - 1].LoadsConstant(0L)) {
                commits++;
                yield return new CodeInstruction(OpCodes.Call, M(typeof(PicturePointingHooks), "Ready"));
            }
        }
        // This check runs only after every instruction has been yielded. Zero or several matching
        // commits throw, so Ready is not left in an unchecked place.
        if (commits != 1) throw new System.InvalidOperationException("Picture pointing input-ready commit changed: " + commits);
    }
}
}
