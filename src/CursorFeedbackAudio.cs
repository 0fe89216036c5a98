/*
 * Plays cursor feedback sounds: a looping movement sound while a direction, a single bracket key
 * or the left mouse button is held, and short cues when the cursor's region changes. Each instance
 * adds up to two AudioSources to its owner's GameObject, built from clips fetched through
 * soundCtrl's non-public GetClipSE. Commit adds an instance to a shared static list, and
 * InputFrame then starts or stops each listed loop every frame. StopAll, which the patched
 * window-open prefixes call, stops them all and empties the list. Commit calls Reset itself when
 * the owner changes, which destroys the old sources before the instance is reused.
 */
using System.Reflection;

namespace Soltaza.Accessibility.Ui;

internal sealed class CursorFeedbackAudio {
    /// <summary>
    /// Looked up once with the exact signature GetClipSE(int), so a clip can be played on this
    /// class's own AudioSource instead of through PlaySE.
    /// </summary>
    private static readonly MethodInfo Clip = typeof(soundCtrl).GetMethod("GetClipSE", BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(int) }, null);
    /// <summary>
    /// Instances whose movement loop InputFrame drives. An instance joins only through Commit with
    /// a non-null owner, and leaves through StopAll, Reset or an unfocused frame.
    /// </summary>
    private static readonly List<CursorFeedbackAudio> Armed = new List<CursorFeedbackAudio>();
    private AudioSource _movement, _range;
    private Component _owner;
    private bool _sampled, _blocked;
    private string _region;

    internal static void Install(global::HarmonyLib.Harmony harmony) {
        var opened = new global::HarmonyLib.HarmonyMethod(typeof(CursorFeedbackAudio), nameof(ModalOpened));
        // DeclaredOnly limits patching to methods declared on each type itself, and every overload
        // with one of these names gets the prefix. Opening any of these windows therefore silences
        // all cursors and removes them from the list.
        foreach (var type in new[] { typeof(optionCtrl), typeof(SaveLoadUICtrl), typeof(messageBoxCtrl), typeof(recordListCtrl) })
            foreach (var method in type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                if (method.Name == "Open" || method.Name == "OpenWindow" || method.Name == "OpenWindowSelect" || method.Name == "playRecord")
                    harmony.Patch(method, prefix: opened);
        harmony.Patch(global::HarmonyLib.AccessTools.Method(typeof(AccessibilityHelpHandler), "Open"), prefix: opened);
    }

    private static void ModalOpened() => StopAll();

    private static bool MovementHeld() {
        var pad = padCtrl.instance;
        if (pad != null && (pad.GetKey(KeyType.UP, padCtrl.Check.hold, true, 0) || pad.GetKey(KeyType.DOWN, padCtrl.Check.hold, true, 0)
            || pad.GetKey(KeyType.LEFT, padCtrl.Check.hold, true, 0) || pad.GetKey(KeyType.RIGHT, padCtrl.Check.hold, true, 0)
            || pad.axis_pos_L.x != 0 || pad.axis_pos_L.y != 0)) return true;
        // Comparing the two keys with != is true only when exactly one bracket is down. Holding
        // both, or either one with Ctrl, Alt or Shift, does not count as movement.
        bool oneBracketHeld = Input.GetKey(KeyCode.LeftBracket) != Input.GetKey(KeyCode.RightBracket);
        bool modifier = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl) || Input.GetKey(KeyCode.LeftAlt)
            || Input.GetKey(KeyCode.RightAlt) || Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
        return (oneBracketHeld && !modifier) || Input.GetMouseButton(0);
    }

    internal static void InputFrame() {
        if (Armed.Count == 0) return;
        var movementHeld = Application.isFocused && MovementHeld();
        foreach (var cursor in Armed)
            if (movementHeld) cursor.Move(); else cursor.StopMovement();
        // Losing focus stops every loop in the pass above and then empties the list, so sound
        // resumes only after the next Commit.
        if (!Application.isFocused) Armed.Clear();
    }

    internal static void StopAll() {
        foreach (var cursor in Armed) cursor.StopMovement();
        Armed.Clear();
    }

    internal void Commit(Component owner, Vector3 position, string region, int blockedDirections = 0) {
        // A new owner means the old AudioSources sit on another GameObject, so Reset destroys them
        // and forgets the region. The first Commit after that records the region without playing a
        // cue.
        if (_owner != owner) Reset();
        _owner = owner;
        BlockMovement(blockedDirections);
        if (owner != null && !Armed.Contains(this)) Armed.Add(this);
        if (Application.isFocused && MovementHeld()) Move(); else StopMovement();
        // Region cues play only on a change after the first sample. Going from "A" to "B" plays id
        // 51 then 363, null to "A" plays only 363, and "A" to null plays only 51.
        if (_sampled && _region != region) {
            if (_region != null) Range(51);
            if (region != null) Range(363);
        }
        _sampled = true;
        _region = region;
    }

    internal void BlockMovement(int blockedDirections) {
        _blocked = blockedDirections != 0;
        if (_blocked) StopMovement();
    }

    private void Move() {
        if (_blocked) { StopMovement(); return; }
        if (soundCtrl.instance == null || _owner == null) return;
        // The looping source is created once per owner and then reused. A missing clip throws
        // instead of leaving a silent source.
        if (_movement == null) {
            var clip = (AudioClip)Clip.Invoke(soundCtrl.instance, new object[] { 156 });
            if (clip == null) throw new InvalidOperationException("Cursor browsing cue SE156 unavailable.");
            _movement = _owner.gameObject.AddComponent<AudioSource>();
            _movement.playOnAwake = false; _movement.loop = true; _movement.spatialBlend = 0;
            _movement.clip = clip;
        }
        // Recomputed on every call, so a change to the SE volume option applies while the loop
        // plays. The value is half the option rate times the clip's own volume.
        _movement.volume = .5f * soundCtrl.instance.option_set_se_rate * SoundDefine.GetVolume(_movement.clip);
        if (!_movement.isPlaying) _movement.Play();
    }

    private void Range(int id) {
        if (soundCtrl.instance == null || _owner == null) return;
        var clip = (AudioClip)Clip.Invoke(soundCtrl.instance, new object[] { id });
        if (clip == null) throw new InvalidOperationException("Cursor range cue unavailable: " + id);
        if (_range == null) {
            _range = _owner.gameObject.AddComponent<AudioSource>();
            _range.playOnAwake = false; _range.loop = false; _range.spatialBlend = 0;
        }
        // The source volume stays at 1 because the scaled volume goes to PlayOneShot, which lets
        // the leave and enter cues overlap on one source.
        _range.volume = 1;
        _range.PlayOneShot(clip, .5f * soundCtrl.instance.option_set_se_rate * SoundDefine.GetVolume(clip));
    }

    private void StopMovement() {
        if (_movement != null && _movement.isPlaying) _movement.Stop();
    }

    /// <summary>
    /// Unlike the cursor sounds, these play through soundCtrl's own PlaySE and need no instance.
    /// Nothing plays when soundCtrl has no instance.
    /// </summary>
    internal static void Cue(int id) {
        if (soundCtrl.instance != null) soundCtrl.instance.PlaySE(id, false);
    }

    internal static void Edge() { Cue(53); }

    internal void Reset() {
        Armed.Remove(this);
        _owner = null; _sampled = _blocked = false; _region = null; StopMovement();
        if (_movement != null) { UnityEngine.Object.Destroy(_movement); _movement = null; }
        if (_range != null) { _range.Stop(); UnityEngine.Object.Destroy(_range); _range = null; }
    }
}
