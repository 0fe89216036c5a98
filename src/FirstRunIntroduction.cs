/*
 * Shows a one-time introduction dialog on the title screen by wrapping the title controller's
 * state coroutine. Created swaps in Run only while the saved preferences say the first run is not
 * complete. Run lets the first native state step run, shows a native release-note dialog filled
 * with the mod's title and body text, waits for confirmation, then resumes the native steps. While
 * the dialog exists, the Dispatch prefix blocks story input. The End prefix disposes the
 * introduction, which cancels the wait and destroys the dialog.
 */
namespace Soltaza.Accessibility.Ui;

internal sealed class FirstRunIntroduction : IDisposable {
    private readonly UiRuntime _runtime;
    private DialogReleaseNoteCtrl _dialog;
    private GameObject _background;
    private bool _confirmed, _cancelled, _running;

    internal FirstRunIntroduction(UiRuntime runtime) {
        _runtime = runtime;
    }

    internal static void Install(global::HarmonyLib.Harmony harmony) {
        harmony.Patch(global::HarmonyLib.AccessTools.Method(typeof(mainTitleCtrl), "stateCoroutine"),
            postfix: new global::HarmonyLib.HarmonyMethod(typeof(FirstRunIntroduction), nameof(Created)));
        harmony.Patch(global::HarmonyLib.AccessTools.Method(typeof(mainTitleCtrl), "End"),
            prefix: new global::HarmonyLib.HarmonyMethod(typeof(FirstRunIntroduction), nameof(Ended)));
        harmony.Patch(global::HarmonyLib.AccessTools.Method(typeof(StoryInputHandler), "Dispatch"),
            prefix: new global::HarmonyLib.HarmonyMethod(typeof(FirstRunIntroduction), nameof(AllowModInput)));
    }

    private static void Created(mainTitleCtrl __instance, ref System.Collections.IEnumerator __result) {
        var runtime = UiRuntime.Current;
        if (runtime != null && runtime.Introduction != null && !runtime.Speech.Preferences.FirstRunCompleted) __result = runtime.Introduction.Run(__instance, __result);
    }

    /// <summary>
    /// As a Harmony prefix returning bool, a false result skips Dispatch, and that happens only
    /// while a dialog object is alive.
    /// </summary>
    private static bool AllowModInput() {
        var runtime = UiRuntime.Current;
        return runtime == null || runtime.Introduction == null || runtime.Introduction._dialog == null;
    }

    private static void Ended() {
        UiRuntime.Safe("introduction-close", r => {
            if (r.Introduction != null) r.Introduction.Dispose();
        });
    }

    /// <summary>
    /// Run waits for B, START and the left mouse button to be released before showing the dialog,
    /// and again before resuming the native steps. This way a press still held from before is not
    /// taken as input for the next screen.
    /// </summary>
    private bool Held() {
        return (padCtrl.instance != null && (padCtrl.instance.GetKey(KeyType.B, padCtrl.Check.hold, true) || padCtrl.instance.GetKey(KeyType.START, padCtrl.Check.hold, true)))
            || Input.GetMouseButton(0);
    }

    private bool Show(mainTitleCtrl owner) {
        try {
            // The canvas and prefabs come from private fields of the title controller. If any is
            // missing, or any step throws, the failure is reported and partial objects are
            // destroyed. Returning false then lets Run continue the native steps without a dialog.
            var canvas = (Transform)NativeFields.Get(owner, "canvas_transform_");
            var dialogPrefab = (GameObject)NativeFields.Get(owner, "dialog_release_note_prefab_");
            var backgroundPrefab = (GameObject)NativeFields.Get(owner, "dialog_background_prefab_");
            if (canvas == null || dialogPrefab == null || backgroundPrefab == null) throw new InvalidOperationException("Native introduction dialog prefab unavailable.");
            _background = UnityEngine.Object.Instantiate(backgroundPrefab, canvas);
            _dialog = UnityEngine.Object.Instantiate(dialogPrefab, canvas).GetComponent<DialogReleaseNoteCtrl>();
            ((UnityEngine.UI.Text)NativeFields.Get(_dialog, "m_TitleText")).text = _runtime.Messages.Get("introduction.title");
            ((UnityEngine.UI.Text)NativeFields.Get(_dialog, "m_MessageText")).text = _runtime.Messages.Get("introduction.body");
            // The dialog's decide event calls Confirmed, and Cleanup unregisters it before the
            // dialog is destroyed.
            _dialog.RegisterDecideEvent(new UnityEngine.Events.UnityAction(Confirmed));
            _runtime.Batch.StartupDialog(_dialog);
            return true;
        } catch (Exception error) {
            _runtime.ReadFailure("first-run-introduction", error, "read_failed");
            Cleanup();
            return false;
        }
    }

    private void Confirmed() {
        // Once confirmed, repeated decide events are ignored, and a decide after Dispose does
        // nothing.
        if (_cancelled || _confirmed) return;
        _confirmed = true;
        var preferences = _runtime.Speech.Preferences;
        preferences.FirstRunCompleted = true;
        try {
            preferences.Save();
        } catch (Exception error) {
            // On a failed save, the flag is rolled back in memory so the introduction appears
            // again on the next start. _confirmed stays set, so this dialog still closes.
            preferences.FirstRunCompleted = false;
            _runtime.ReadFailure("first-run-save", error, "introduction.save-failed");
        }
    }

    private System.Collections.IEnumerator Run(mainTitleCtrl owner, System.Collections.IEnumerator original) {
        // A second wrapped coroutine started while one is running passes the native steps through
        // unchanged instead of showing a second dialog.
        if (_running) { while (original.MoveNext()) yield return original.Current; yield break; }
        _running = true;
        _confirmed = _cancelled = false;
        try {
            // Preserve native creation order: the first state frame runs
            // before the first-run confirmation dialog.
            if (!original.MoveNext()) yield break;
            yield return original.Current;
            while (!_cancelled && Held()) yield return null;
            // The wait ends on confirmation, on Dispose, or when the owner or dialog object is
            // gone. If Show fails, the dialog steps are skipped entirely.
            if (!_cancelled && owner != null && Show(owner)) {
                while (!_confirmed && !_cancelled && owner != null && _dialog != null) yield return null;
                while (!_cancelled && Held()) yield return null;
                Cleanup();
            }
            // After Dispose, for example from the End prefix, the remaining native steps are
            // dropped.
            if (!_cancelled) while (original.MoveNext()) yield return original.Current;
        } finally {
            // The finally block runs when the coroutine ends or is disposed, so the dialog is
            // destroyed and the original enumerator disposed. A stopped coroutine never gets here,
            // so Dispose also clears _running.
            Cleanup();
            _running = false;
            (original as IDisposable)?.Dispose();
        }
    }

    /// <summary>
    /// Cleanup can run several times: each object is destroyed at most once and its field cleared.
    /// </summary>
    private void Cleanup() {
        if (_dialog != null) {
            _dialog.UnregisterDecideEvent(new UnityEngine.Events.UnityAction(Confirmed));
            _runtime.Batch.Clear(_dialog);
            UnityEngine.Object.Destroy(_dialog.gameObject);
            _dialog = null;
        }
        if (_background != null) { UnityEngine.Object.Destroy(_background); _background = null; }
    }

    /// <summary>
    /// Setting _cancelled makes an active Run stop waiting at its next step, and makes any later
    /// decide event a no-op.
    /// </summary>
    public void Dispose() { _cancelled = true; _running = false; Cleanup(); }
}
