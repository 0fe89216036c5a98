/*
 * Makes a rotate-the-vase minigame readable through the runtime's presentation layer and audio
 * cues. Harmony patches in VaseShowHooks forward the minigame's init, rotation input, touch
 * release, camera activation, key-guide opening and shutdown events to the VaseShowHandler held by
 * UiRuntime. The handler is only ready once the native coroutine turns the vase camera on. From
 * then on it queues reads through Presentation.ReadUi. Each read snapshots the vase rotation
 * against the answer rotations and tolerance, compares per-axis states with the previous snapshot,
 * and emits messages and cues for changes. Every Close bumps a generation counter, so reads queued
 * by an earlier session do nothing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace Soltaza.Accessibility.Ui;

internal sealed class VaseShowHandler : IDisposable
{
    /// <summary>
    /// Reflected handles on the minigame's non-public fields. They are read from the current _owner
    /// each time they are needed, so every check sees live values.
    /// </summary>
    private static readonly FieldInfo Body = UiResources.Field(typeof(VaseShowMiniGame), "body_");
    private static readonly FieldInfo Camera = UiResources.Field(typeof(VaseShowMiniGame), "vase_camera_");
    private static readonly FieldInfo Model = UiResources.Field(typeof(VaseShowMiniGame), "vase_");
    private static readonly FieldInfo Manager = UiResources.Field(typeof(VaseShowMiniGame), "evidence_manager_");
    private static readonly FieldInfo First = UiResources.Field(typeof(VaseShowMiniGame), "answer_rotate_1_");
    private static readonly FieldInfo Second = UiResources.Field(typeof(VaseShowMiniGame), "answer_rotate_2_");
    private static readonly FieldInfo Tolerance = UiResources.Field(typeof(VaseShowMiniGame), "safe_range_");

    private readonly UiRuntime _runtime;
    private VaseShowMiniGame _owner;
    private VaseShowState _last;
    private GameObject _audioObject;
    private AudioSource _rotationAudio;
    /// <summary>
    /// Incremented by every Close. Request captures it so that a callback queued before a Close is
    /// discarded.
    /// </summary>
    private int _generation;
    private bool _ready;
    /// <summary>
    /// While set, the next successful Read prepends the scene message and plays cue 363. A Read
    /// that fails CanRead leaves it set, so the intro is retried.
    /// </summary>
    private bool _intro;
    private bool _repeat;
    private bool _query;
    /// <summary>
    /// Set by a nonzero rotation between BeginInput and EndInput. EndInput uses it to decide
    /// whether the rotation loop keeps playing.
    /// </summary>
    private bool _moved;
    private bool _disposed;

    internal VaseShowHandler(UiRuntime runtime)
    {
        _runtime = runtime;
    }

    internal string Page => CanRead() ? "vase-show" : null;
    internal bool IsOpen => !_disposed && _owner != null && _ready;

    internal bool OwnsCamera(GameObject camera)
    {
        // False whenever no session is active, so camera events from other minigame instances are
        // ignored.
        return _owner != null && camera == (Camera.GetValue(_owner) as GameObject);
    }

    internal void Begin(VaseShowMiniGame owner)
    {
        // Closing first clears audio, messages and flags from any earlier session and advances the
        // generation. _ready stays false until the vase camera is activated.
        Close();
        if (_disposed || owner == null) return;
        _owner = owner;
        VaseShowHooks.PrepareSounds();
        _runtime.Trace("vase_show_start", "owner=" + owner.GetInstanceID());
    }

    internal bool CanRead()
    {
        // Readable only when this owner is the live singleton, the app has focus, no menu, fade,
        // assistance or story box is in the way, and the key guide shows the vase guide without
        // being mid-open or mid-close.
        if (!IsOpen || _owner != VaseShowMiniGame.instance || !Application.isFocused || !NativeFields.Visible(_owner)) return false;
        var body = Body.GetValue(_owner) as GameObject;
        var camera = Camera.GetValue(_owner) as GameObject;
        var guide = keyGuideCtrl.instance;
        return body != null && body.activeInHierarchy && camera != null && camera.activeInHierarchy && advCtrl.instance != null && advCtrl.instance.active &&
            (_runtime.Assistance == null || !_runtime.Assistance.BlocksInput) && (optionCtrl.instance == null || !optionCtrl.instance.is_open) &&
            (SaveLoadUICtrl.instance == null || !SaveLoadUICtrl.instance.is_open) && (recordListCtrl.instance == null || !recordListCtrl.instance.is_open) &&
            (_runtime.StoryUi == null || !_runtime.StoryUi.BoxBlocks()) && (autoPlayCtrl.instance == null || !autoPlayCtrl.instance.isStoryMode()) &&
            fadeCtrl.instance != null && fadeCtrl.instance.status == fadeCtrl.Status.NONE && guide != null && guide.active &&
            guide.current_guide == keyGuideBase.Type.VASE_SHOW && !guide.CheckOpen() && !guide.CheckClose();
    }

    internal void CameraCommitted(GameObject camera, bool active)
    {
        // Turning the camera off ends the session. The first activation marks the session ready
        // and queues the intro read. Later activations while ready are ignored.
        if (!OwnsCamera(camera)) return;
        if (!active)
        {
            Close();
            return;
        }
        if (_ready) return;
        _ready = true;
        _intro = true;
        Request();
    }

    internal void GuideReady(keyGuideBase guide)
    {
        if (_owner == null || guide != keyGuideCtrl.instance || keyGuideCtrl.instance.current_guide != keyGuideBase.Type.VASE_SHOW) return;
        // The key guide must have finished opening before CanRead passes. Re-requesting here lets
        // a pending intro that failed earlier be delivered.
        Request();
    }

    internal void BeginInput(VaseShowMiniGame owner)
    {
        if (owner == _owner) _moved = false;
    }

    internal void EndInput(VaseShowMiniGame owner)
    {
        // Each native input call is bracketed by BeginInput and EndInput. The loop keeps sounding
        // across held-key calls only while each call actually rotates and the minigame stays
        // readable.
        if (owner == _owner && (!_moved || !CanRead())) StopRotation();
    }

    internal void RotationCommitted(evidenceObjectManager manager, float horizontal, float vertical, float roll)
    {
        // Calls with all three deltas at zero are not counted as movement.
        if (_owner == null || manager != (Manager.GetValue(_owner) as evidenceObjectManager) || (horizontal == 0 && vertical == 0 && roll == 0)) return;
        _moved = true;
        if (!CanRead())
        {
            StopRotation();
            return;
        }
        PlayRotation();
        Request();
    }

    internal void TouchReleased(VaseShowMiniGame owner)
    {
        if (owner == _owner) StopRotation();
    }

    private void Request()
    {
        // Owner and generation are captured now and checked when the queued callback runs. A
        // session that closed or restarted in between is skipped.
        var owner = _owner;
        var generation = _generation;
        if (owner == null || _runtime.Presentation == null) return;
        _runtime.Presentation.ReadUi(owner, () =>
        {
            if (_disposed || _owner != owner || generation != _generation) return;
            try { Read(); }
            catch (Exception exception)
            {
                // Any exception from Read, including a missing vase model in Snapshot, stops the
                // rotation loop and is reported instead of propagating.
                StopRotation();
                _runtime.ReadFailure("vase-show-read", exception, "read_failed");
            }
        });
    }

    private VaseShowState Snapshot()
    {
        var model = Model.GetValue(_owner) as GameObject;
        if (model == null) throw new InvalidOperationException("Native vase model unavailable.");
        // Unboxes the answer and tolerance fields as Vector3. The per-axis states in Axes are
        // derived inside VaseShowState.
        return new VaseShowState(model.transform.localEulerAngles, (Vector3)First.GetValue(_owner), (Vector3)Second.GetValue(_owner), (Vector3)Tolerance.GetValue(_owner));
    }

    private string Axis(int index)
    {
        return _runtime.Messages.Get("vase-show.axis-" + index);
    }

    private string Status(int index, int state)
    {
        // State 2 maps to aligned, 1 to near, and anything else to crooked. The axis name is
        // substituted into the message.
        var key = state == 2 ? "vase-show.aligned" : state == 1 ? "vase-show.near" : "vase-show.crooked";
        return string.Format(_runtime.Messages.Get(key), Axis(index));
    }

    private string StatusText(VaseShowState state)
    {
        // Builds the full status: three axis lines, then the ready message only when every axis is
        // aligned, with null passed in that slot otherwise.
        return NativeFields.Join(new[] { Status(0, state.Axes[0]), Status(1, state.Axes[1]), Status(2, state.Axes[2]), state.AllAligned ? _runtime.Messages.Get("vase-show.ready") : null });
    }

    private void Read()
    {
        if (!CanRead())
        {
            StopRotation();
            _repeat = _query = false;
            return;
        }
        var state = Snapshot();
        var lines = new List<string>();
        // Captured before _intro is cleared, so the trace at the end still fires for the first
        // read.
        var intro = _intro;
        if (intro)
        {
            lines.Add(_runtime.Messages.Get("vase-show.scene"));
            soundCtrl.instance.PlaySE(363, true);
            _intro = false;
        }
        else if (_repeat) lines.Add(_runtime.Messages.Get("vase-show.scene"));
        var changed = false;
        if (_last != null)
        {
            var decrease = false;
            for (var axis = 0; axis < 3; axis++)
            {
                // Compares each axis with the previous snapshot. The very first read has no _last,
                // so it reports no per-axis changes.
                int old = _last.Axes[axis], current = state.Axes[axis];
                if (old == current) continue;
                changed = true;
                // Any drop is announced as crooked, even from 2 to 1. Dropping from near or
                // aligned to a lower state plays cue 51, once per read. A rise from 0 to 1
                // announces near, and a rise to 2 announces aligned. A query suppresses these
                // lines because the full status follows.
                if (old > 0 && current < old)
                {
                    decrease = true;
                    if (!_query) lines.Add(Status(axis, 0));
                }
                else if (current > 0 && !_query) lines.Add(Status(axis, current));
                // An axis reaching state 2 plays its own cue: axis 0 plays 428, axis 1 plays 116,
                // axis 2 plays 362.
                if (current == 2) soundCtrl.instance.PlaySE(axis == 1 ? 116 : axis == 0 ? 428 : 362, true);
            }
            if (decrease) soundCtrl.instance.PlaySE(51, true);
        }
        // The ready cue and message fire only on the transition into all-aligned. On the first
        // read they fire if the vase is already aligned.
        if (state.AllAligned && (_last == null || !_last.AllAligned))
        {
            VaseShowHooks.PlayReadySound();
            if (!_query) lines.Add(_runtime.Messages.Get("vase-show.ready"));
        }
        if (_query)
        {
            // A query adds the raw rotation angles and the full status. A repeat adds only the
            // status.
            lines.Add(string.Format(_runtime.Messages.Get("vase-show.angles"), Number(state.Rotation.x), Number(state.Rotation.y), Number(state.Rotation.z)));
            lines.Add(StatusText(state));
        }
        else if (_repeat) lines.Add(StatusText(state));
        _last = state;
        _repeat = _query = false;
        // Nothing is presented when the read produced no lines, such as a rotation that changed no
        // axis state.
        if (lines.Count > 0) _runtime.Presentation.Ui(_owner, NativeFields.Join(lines.ToArray()));
        if (intro || changed) _runtime.Trace("vase_show_state", "axes=" + state.Axes[0] + ":" + state.Axes[1] + ":" + state.Axes[2] + " ready=" + state.AllAligned);
    }

    private static string Number(float value)
    {
        // Rounds to one decimal with invariant formatting: 12.34 gives "12.3", 90.0 gives "90",
        // and 359.96 rounds to 360.0, which gives "360".
        return Math.Round(value, 1).ToString("0.#", CultureInfo.InvariantCulture);
    }

    internal void Query()
    {
        if (!CanRead()) return;
        // These one-shot flags are consumed and cleared by the next Read, whether or not that read
        // succeeds.
        _query = true;
        Request();
    }

    internal void Repeat()
    {
        if (!CanRead()) return;
        _repeat = true;
        Request();
    }

    private void PlayRotation()
    {
        var sound = soundCtrl.instance;
        if (sound == null) return;
        // The looping AudioSource is created lazily and parented to the minigame object. It has no
        // spatial blend and uses cue 132.
        if (_rotationAudio == null)
        {
            _audioObject = new GameObject("SoltazaVaseRotationCue");
            _audioObject.transform.SetParent(_owner.transform, false);
            _rotationAudio = _audioObject.AddComponent<AudioSource>();
            _rotationAudio.playOnAwake = false;
            _rotationAudio.loop = true;
            _rotationAudio.spatialBlend = 0;
            _rotationAudio.clip = VaseShowHooks.Clip(132);
        }
        // Recomputed on every call, so sound-option changes apply while rotating. For example, an
        // SE rate of 0.5 and a clip volume of 1 gives 0.2 × 0.5 × 1 = 0.1.
        _rotationAudio.volume = 0.2f * sound.option_set_se_rate * SoundDefine.GetVolume(_rotationAudio.clip);
        if (!_rotationAudio.isPlaying) _rotationAudio.Play();
    }

    internal void StopRotation()
    {
        if (_rotationAudio != null && _rotationAudio.isPlaying) _rotationAudio.Stop();
    }

    internal void Close()
    {
        // Computed before the reset. Only a session that became ready and delivered its intro
        // plays closing cue 51.
        var ending = _ready && !_intro;
        // ReferenceEquals tests the C# reference rather than Unity's overloaded ==. The UI is
        // therefore still cleared when the native owner object has already been destroyed.
        if (!ReferenceEquals(_owner, null) && _runtime.Presentation != null) _runtime.Presentation.ClearUi(_owner);
        StopRotation();
        if (_audioObject != null) UnityEngine.Object.Destroy(_audioObject);
        _generation++;
        _owner = null;
        _last = null;
        _audioObject = null;
        _rotationAudio = null;
        _ready = _intro = _repeat = _query = _moved = false;
        if (ending && !_disposed && Application.isFocused && soundCtrl.instance != null) soundCtrl.instance.PlaySE(51, true);
    }

    public void Dispose()
    {
        // Set before Close so that no closing cue plays, and so that later Begin calls return
        // early.
        _disposed = true;
        Close();
    }
}

internal static class VaseShowHooks
{
    private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
    /// <summary>
    /// Resolved during type initialization. A missing native GetClipSE makes the first use of
    /// VaseShowHooks throw.
    /// </summary>
    private static readonly MethodInfo GetClip = Method(typeof(soundCtrl), "GetClipSE", typeof(int));

    private static MethodInfo Method(Type type, string name, params Type[] args)
    {
        var method = type.GetMethod(name, Flags, null, args, null);
        if (method == null) throw new MissingMethodException(type.FullName, name);
        return method;
    }

    private static HarmonyMethod H(string name)
    {
        // Looks methods up by name only, so each hook name in this class must have exactly one
        // overload.
        return new HarmonyMethod(typeof(VaseShowHooks).GetMethod(name, Flags));
    }

    internal static AudioClip Clip(int id)
    {
        return (AudioClip)GetClip.Invoke(soundCtrl.instance, new object[] { id });
    }

    internal static void PrepareSounds()
    {
        if (soundCtrl.instance == null) throw new InvalidOperationException("Native vase audio unavailable.");
        // Checks that every cue the handler uses can be loaded, and throws on the first one that
        // cannot.
        foreach (var id in new[] { 132, 362, 116, 428, 51, 363 })
            if (Clip(id) == null) throw new InvalidOperationException("Native vase cue unavailable: " + id);
        if (Clip(ReadySoundId) == null) throw new InvalidOperationException("Native ready cue unavailable.");
    }

    internal const int ReadySoundId = 64;

    internal static void PlayReadySound()
    {
        if (soundCtrl.instance != null) soundCtrl.instance.PlaySE(ReadySoundId, true);
    }

    internal static void Install(Harmony harmony)
    {
        // Init gets a Close prefix and a Started postfix. Any old session is cleared before native
        // setup runs, and the new one begins after it.
        harmony.Patch(Method(typeof(VaseShowMiniGame), "Init"), H(nameof(Close)), H(nameof(Started)));
        // Keyboard rotation and the touch-drag handler are both bracketed by the input hooks. The
        // AddRotate postfix between them reports each rotation delta.
        harmony.Patch(Method(typeof(VaseShowMiniGame), "InputRotateKey"), H(nameof(BeforeInput)), H(nameof(AfterInput)));
        harmony.Patch(Method(typeof(evidenceObjectManager), "AddRotate", typeof(float), typeof(float), typeof(float)), null, H(nameof(Rotated)));
        harmony.Patch(Method(typeof(VaseShowMiniGame), "<InitTouch>m__1", typeof(Vector3)), H(nameof(BeforeInput)), H(nameof(AfterInput)));
        harmony.Patch(Method(typeof(VaseShowMiniGame), "<InitTouch>m__2", typeof(Vector3)), null, H(nameof(TouchReleased)));
        // The VaseShowMain coroutine's compiled state machine is transpiled so its vase camera
        // SetActive calls report to the handler.
        var state = typeof(VaseShowMiniGame).GetNestedType("<VaseShowMain>c__Iterator0", BindingFlags.NonPublic);
        if (state == null) throw new MissingMemberException("Native vase coroutine changed.");
        harmony.Patch(Method(state, "MoveNext"), transpiler: H(nameof(CameraLifecycle)));
        // Wraps the enumerator returned for the vase guide, so the handler is notified once the
        // guide's opening coroutine completes.
        harmony.Patch(Method(typeof(keyGuideBoard), "CoroutineOpen", typeof(keyGuideBase.Type)), null, H(nameof(GuideCoroutine)));
        harmony.Patch(Method(typeof(keyGuideBoard), "ReLoadGuid"), null, H(nameof(GuideReady)));
        // Minigame end, message-system reset and adventure end all close the session before the
        // native code runs.
        harmony.Patch(Method(typeof(VaseShowMiniGame), "end"), H(nameof(Close)));
        harmony.Patch(Method(typeof(MessageSystem), "Reset", typeof(bool)), H(nameof(Close)));
        harmony.Patch(Method(typeof(advCtrl), "end"), H(nameof(Close)));
    }

    private static void Safe(string source, Action<VaseShowHandler> action)
    {
        // Hook calls are dropped while the runtime has no vase handler.
        UiRuntime.Safe(source, runtime => { if (runtime.VaseShow != null) action(runtime.VaseShow); });
    }

    private static void Started(VaseShowMiniGame __instance) { Safe("vase-show-start", p => p.Begin(__instance)); }
    private static void BeforeInput(VaseShowMiniGame __instance) { Safe("vase-show-input", p => p.BeginInput(__instance)); }
    private static void AfterInput(VaseShowMiniGame __instance) { Safe("vase-show-input-end", p => p.EndInput(__instance)); }
    private static void Rotated(evidenceObjectManager __instance, float __0, float __1, float __2) { Safe("vase-show-rotation", p => p.RotationCommitted(__instance, __0, __1, __2)); }
    private static void TouchReleased(VaseShowMiniGame __instance) { Safe("vase-show-touch-up", p => p.TouchReleased(__instance)); }
    /// <summary>
    /// The native SetActive runs first, so CanRead sees the camera's new active state when the
    /// handler reacts.
    /// </summary>
    private static void CameraSetActive(GameObject camera, bool active) { camera.SetActive(active); Safe("vase-show-camera", p => p.CameraCommitted(camera, active)); }
    private static void GuideReady(keyGuideBase __instance) { Safe("vase-show-guide", p => p.GuideReady(__instance)); }

    /// <summary>
    /// Finds SetActive calls whose target was loaded from vase_camera_ two instructions earlier.
    /// Each is redirected to CameraSetActive, whose static (GameObject, bool) signature consumes
    /// the same stack values as the instance call.
    /// </summary>
    private static IEnumerable<CodeInstruction> CameraLifecycle(IEnumerable<CodeInstruction> instructions)
    {
        var list = new List<CodeInstruction>(instructions);
        var field = UiResources.Field(typeof(VaseShowMiniGame), "vase_camera_");
        var setActive = Method(typeof(GameObject), "SetActive", typeof(bool));
        var replacement = Method(typeof(VaseShowHooks), "CameraSetActive", typeof(GameObject), typeof(bool));
        var count = 0;
        for (var i = 2; i < list.Count; i++)
        {
            if (!list[i].Calls(setActive) || list[i - 2].opcode != OpCodes.Ldfld || !field.Equals(list[i - 2].operand)) continue;
            // The argument must be a literal true or false. Any other shape means the native
            // transition differs, so patching is refused.
            if (list[i - 1].opcode != OpCodes.Ldc_I4_0 && list[i - 1].opcode != OpCodes.Ldc_I4_1)
                throw new InvalidOperationException("Native vase camera transition changed.");
            list[i].opcode = OpCodes.Call;
            list[i].operand = replacement;
            count++;
        }
        // Exactly two camera commits are expected, one on and one off. Any other count throws
        // rather than leaving part of the lifecycle unobserved.
        if (count != 2) throw new InvalidOperationException("Expected two native vase camera commits, got " + count);
        return list;
    }

    private static void GuideCoroutine(keyGuideBase __instance, keyGuideBase.Type __0, ref IEnumerator __result)
    {
        // Only the vase guide is wrapped. A null result is left as it is.
        if (__0 == keyGuideBase.Type.VASE_SHOW && __result != null) __result = AfterGuide(__result, __instance);
    }

    private static IEnumerator AfterGuide(IEnumerator native, keyGuideBase owner)
    {
        // Yields every native step unchanged and always disposes the native enumerator. GuideReady
        // runs only when the native coroutine finishes normally, not when the wrapper is stopped
        // early.
        try { while (native.MoveNext()) yield return native.Current; }
        finally { if (native is IDisposable disposable) disposable.Dispose(); }
        GuideReady(owner);
    }

    private static void Close()
    {
        // Shared by the Init, end, Reset and advCtrl.end prefixes, which take no parameters.
        Safe("vase-show-close", p => p.Close());
    }
}
