/*
 * Attaches Harmony patches to the game's movie player, collision player, finger cursor, movie
 * confrontation window, key guide board and message controllers, and forwards each event to the
 * current VideoTapeHandler. Many hooks pair a prefix that saves a value in __state with a postfix
 * that reports only when that value changed. Every report goes through Safe, which does nothing
 * while no VideoTape exists. Install runs once per Harmony instance and throws if any target
 * signature is missing.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine.UI;

namespace Soltaza.Accessibility.Ui;

internal static class VideoTapeHooks
{
    private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public |
        BindingFlags.NonPublic;

    /// <summary>
    /// Matches the exact overload by parameter types across every visibility and binding, and
    /// throws instead of returning null so Install fails at the first target that does not match.
    /// </summary>
    private static MethodInfo Method(System.Type type, string name, params System.Type[] args)
    {
        var method = type.GetMethod(name, Flags, null, args, null);
        if (method == null) throw new System.MissingMethodException(type.FullName, name);
        return method;
    }

    /// <summary>
    /// Resolves hooks by name alone, so each hook name here must stay unique; an overload would
    /// make GetMethod ambiguous.
    /// </summary>
    private static HarmonyMethod H(string name)
        => new HarmonyMethod(typeof(VideoTapeHooks).GetMethod(name, Flags));

    internal static void Install(Harmony harmony)
    {
        // The bare second argument fills Patch's prefix slot, so Start runs before Play.
        harmony.Patch(Method(typeof(MovieController), "Play", typeof(UnityEngine.AssetBundle)),
            H(nameof(Start)));
        // The prefix saves the old frame so Image can skip assignments that leave Frame unchanged.
        harmony.Patch(Method(typeof(MovieController), "set_Frame", typeof(int)),
            prefix: H(nameof(BeforeImage)), postfix: H(nameof(Image)));
        harmony.Patch(Method(typeof(MovieController), "SetAutoPlayStatus", typeof(int)),
            postfix: H(nameof(Mode)));
        harmony.Patch(Method(typeof(MovieController), "SetAutoPlaySpeed", typeof(int)),
            postfix: H(nameof(Mode)));
        // Stop and Clear share one prefix, so the handler is notified before either original body
        // runs.
        harmony.Patch(Method(typeof(MovieController), "Stop"), prefix: H(nameof(Stop)));
        harmony.Patch(Method(typeof(MovieController), "Clear"), prefix: H(nameof(Stop)));
        harmony.Patch(Method(typeof(MovieCollisionPlayer), "CollisionUpdate"),
            prefix: H(nameof(BeforeCollision)), postfix: H(nameof(Collision)));
        harmony.Patch(Method(typeof(FingerCursor), "UpdateCursor"),
            postfix: H(nameof(Cursor)));
        harmony.Patch(Method(typeof(ConfrontWithMovie), "sw_movie_thrust_main", typeof(SubWindow)),
            transpiler: H(nameof(InputCommit)));
        // All three button handlers share one prefix and postfix pair, so a phase commit is
        // reported whichever button was handled.
        foreach (var method in new[] {
            "sw_movie_thrust_b_button", "sw_movie_thrust_y_button", "sw_movie_thrust_a_button" })
        {
            harmony.Patch(Method(typeof(ConfrontWithMovie), method, typeof(SubWindow)),
                prefix: H(nameof(BeforePhase)), postfix: H(nameof(Phase)));
        }
        harmony.Patch(Method(typeof(keyGuideBoard), "CoroutineOpen", typeof(keyGuideBase.Type)),
            postfix: H(nameof(GuideCoroutine)));
        harmony.Patch(Method(typeof(keyGuideBoard), "ReLoadGuid"), postfix: H(nameof(Guide)));
        // Both the message reset and the end of the adventure controller close the handler.
        harmony.Patch(Method(typeof(MessageSystem), "Reset", typeof(bool)),
            prefix: H(nameof(Close)));
        harmony.Patch(Method(typeof(advCtrl), "end"), prefix: H(nameof(Close)));
    }

    /// <summary>
    /// Routes the action through UiRuntime.Safe under the given source label, and skips it when the
    /// runtime has no VideoTape.
    /// </summary>
    private static void Safe(string source, System.Action<VideoTapeHandler> action)
    {
        UiRuntime.Safe(source, runtime =>
        {
            if (runtime.VideoTape != null) action(runtime.VideoTape);
        });
    }

    /// <summary>
    /// Stores routine.r.no_1 from before the button handler, or -1 when no routine is active, so
    /// that Phase receives the earlier value.
    /// </summary>
    private static void BeforePhase(SubWindow pwork, out int __state)
    {
        var routine = pwork.GetCurrentRoutine();
        __state = routine == null ? -1 : routine.r.no_1;
    }

    private static void Phase(SubWindow pwork, int __state)
        => Safe("video-phase", plugin => plugin.PhaseCommitted(pwork, __state));
    private static void Start(MovieController __instance)
        => Safe("video-start", plugin => plugin.Begin(__instance));

    private static void BeforeImage(MovieController __instance, out int __state)
        => __state = __instance.Frame;

    /// <summary>
    /// For example, setting Frame from 12 to 12 reports nothing, and setting it from 12 to 13 calls
    /// ImageCommitted once.
    /// </summary>
    private static void Image(MovieController __instance, int __state)
    {
        if (__instance.Frame != __state) Safe("video-image", plugin => plugin.ImageCommitted(__instance));
    }
    private static void BeforeCollision(MovieCollisionPlayer __instance, out int __state)
        => __state = __instance.previousFrame;

    /// <summary>
    /// Reports regions only when CollisionUpdate moved previousFrame.
    /// </summary>
    private static void Collision(MovieCollisionPlayer __instance, int __state)
    {
        if (__instance.previousFrame != __state) Safe("video-regions", plugin => plugin.CollisionCommitted(__instance));
    }

    private static void Mode(MovieController __instance)
        => Safe("video-mode", plugin => plugin.ModeCommitted(__instance));
    private static void Stop(MovieController __instance)
        => Safe("video-stop", plugin => plugin.Stop(__instance));
    private static void Cursor(FingerCursor __instance)
        => Safe("video-cursor", plugin => plugin.CursorCommitted(__instance));
    private static void Close() => Safe("video-close", plugin => plugin.Close());

    private static void Guide(keyGuideBoard __instance)
        => Safe("video-guide", plugin => plugin.GuideReady(__instance));

    /// <summary>
    /// Wraps the coroutine only if a tape exists when CoroutineOpen returns, and captures its
    /// Generation at that moment.
    /// </summary>
    private static void GuideCoroutine(
        keyGuideBoard __instance, ref System.Collections.IEnumerator __result)
    {
        var tape = UiRuntime.Current == null ? null : UiRuntime.Current.VideoTape;
        if (tape != null) __result = CompleteGuide(__instance, __result, tape.Generation);
    }

    /// <summary>
    /// Yields every step of the inner coroutine and disposes it even if the caller stops early.
    /// GuideReady runs only after the inner coroutine completes normally, and only if the handler
    /// still owns the captured generation.
    /// </summary>
    private static System.Collections.IEnumerator CompleteGuide(
        keyGuideBoard guide, System.Collections.IEnumerator inner, int generation)
    {
        try
        {
            while (inner.MoveNext()) yield return inner.Current;
        }
        finally
        {
            if (inner is System.IDisposable disposable) disposable.Dispose();
        }
        Safe("video-guide-ready", plugin =>
        {
            if (plugin.Owns(generation)) plugin.GuideReady(guide);
        });
    }

    /// <summary>
    /// Takes the receiver as its first parameter so the stack matches the instance call it
    /// replaces, and returns the native result unchanged after reporting it.
    /// </summary>
    private static bool ReadNativeKey(
        padCtrl pad, KeyType type, int ext, bool debug, KeyType controller)
    {
        var value = pad.GetKeyDown(type, ext, debug, controller);
        Safe("video-input-ready", plugin => plugin.InputReady(
            ConfrontWithMovie.instance, type, value));
        return value;
    }

    private static System.Collections.Generic.IEnumerable<CodeInstruction> InputCommit(
        System.Collections.Generic.IEnumerable<CodeInstruction> source)
    {
        var native = Method(typeof(padCtrl), "GetKeyDown",
            typeof(KeyType), typeof(int), typeof(bool), typeof(KeyType));
        var replacement = Method(typeof(VideoTapeHooks), nameof(ReadNativeKey),
            typeof(padCtrl), typeof(KeyType), typeof(int), typeof(bool), typeof(KeyType));
        var replaced = 0;
        var result = new System.Collections.Generic.List<CodeInstruction>();
        foreach (var instruction in source)
        {
            if (instruction.Calls(native))
            {
                // A static method needs Call, not Callvirt. The arguments already on the stack
                // stay valid.
                instruction.opcode = System.Reflection.Emit.OpCodes.Call;
                instruction.operand = replacement;
                replaced++;
            }
            result.Add(instruction);
        }
        // Exactly three GetKeyDown call sites are expected. Any other count throws, so a changed
        // method is never patched in part.
        if (replaced != 3) throw new System.InvalidOperationException("Native video input consumers changed.");
        return result;
    }
}
