/*
 * Installs Harmony patches that watch the game's message window, choice plates, record list and
 * detail views, and message boxes, and forwards each observed event to the story reader. Each
 * Install method resolves its targets by exact signature through Method and attaches private
 * static hooks from this class by name. Every hook passes a tag and a callback to UiRuntime.Safe
 * and acts only when the runtime's Story or StoryUi is non-null. StorySpeakerState separately
 * tracks which speaker identity is on screen and whether it has already been announced.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Soltaza.Accessibility.Ui {
  internal static class StoryHooks {
    /// <summary>
    /// Resolves a hook on this class by name; a null name yields a null HarmonyMethod, so Patch can
    /// leave out the prefix or the postfix slot.
    /// </summary>
    static HarmonyMethod H(string name) => name == null ? null : new HarmonyMethod(typeof(StoryHooks).GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic));
    /// <summary>
    /// Matches the exact parameter list across every visibility and static or instance binding, and
    /// throws MissingMethodException when no concrete method is found, so installation stops
    /// instead of patching the wrong overload.
    /// </summary>
    static MethodInfo Method(Type type, string name, params Type[] parameters) {
      var m = type.GetMethod(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static, null, parameters, null);
      if (m == null || m.IsAbstract) throw new MissingMethodException(type.FullName, name);
      return m;
    }
    /// <summary>
    /// before becomes the prefix and after the postfix; with no types given, the empty array
    /// selects the parameterless overload.
    /// </summary>
    static void Patch(Harmony h, Type type, string name, string before, string after, params Type[] parameters) {
      h.Patch(Method(type, name, parameters), H(before), H(after));
    }
    internal static void InstallMessages(Harmony h) {
      Patch(h, typeof(MessageSystem), "Message_move", "MoveStarting", "MoveFinished", typeof(MessageWork));
      Patch(h, typeof(MessageSystem), "SetCharacter", null, "CharacterCommitted", typeof(MessageWork), typeof(char));
      Patch(h, typeof(MessageSystem), "ClearText", null, "TextCleared", typeof(MessageWork));
      // The same WorkReset hook runs after the init routine and after each listed code procedure,
      // so the reader's state for that MessageWork is reset whenever these run.
      Patch(h, typeof(MessageSystem), "Message_init_sub", null, "WorkReset", typeof(MessageWork), typeof(bool));
      foreach (var codeProc in new[] { "CodeProc_0d", "CodeProc_2a", "CodeProc_35", "CodeProc_36", "CodeProc_6a", "CodeProc_7a" })
        Patch(h, typeof(MessageSystem), codeProc, null, "WorkReset", typeof(MessageWork));
      // MessagesClear runs after Reset but before end, End and OnDisable, so the reader clears
      // before teardown code runs.
      Patch(h, typeof(MessageSystem), "Reset", null, "MessagesClear", typeof(bool));
      Patch(h, typeof(MessageSystem), "end", "MessagesClear", null);
      Patch(h, typeof(messageBoardCtrl), "End", "MessagesClear", null);
      Patch(h, typeof(messageBoardCtrl), "OnDisable", "MessagesClear", null);
    }
    internal static void InstallChoices(Harmony h) {
      Patch(h, typeof(selectPlateCtrl), "SetCursorNo", null, "ChoiceCommit", typeof(int));
      Patch(h, typeof(selectPlateCtrl), "TouchItem", null, "ChoiceCommit", typeof(TouchParameter));
      Patch(h, typeof(selectPlateCtrl), "entryCursor", "ChoiceClear", null, typeof(int), typeof(selectPlateCtrl.FromEntryRequest));
      Patch(h, typeof(selectPlateCtrl), "end", "ChoiceClear", null);
      Patch(h, typeof(selectPlateCtrl), "stopCursor", "ChoiceClear", null);
      Patch(h, typeof(selectPlateCtrl), "Terminate", "ChoiceClear", null);
      // CoroutineCursor is an iterator, so the patch goes on its generated MoveNext, where the
      // cursor logic actually runs.
      var coroutine = AccessTools.EnumeratorMoveNext(Method(typeof(selectPlateCtrl), "CoroutineCursor"));
      if (coroutine == null) throw new MissingMethodException(typeof(selectPlateCtrl).FullName, "CoroutineCursor.MoveNext");
      h.Patch(coroutine, transpiler: H(nameof(ChoiceTranspiler)));
    }
    internal static void InstallRecords(Harmony h) {
      Patch(h, typeof(recordListCtrl), "playRecord", "RecordStarting", null, typeof(bool));
      Patch(h, typeof(recordListCtrl), "cursorRecord", null, "RecordCommit", typeof(int), typeof(int));
      Patch(h, typeof(recordListCtrl), "ActiveRecodeListTouch", null, "RecordReady");
      Patch(h, typeof(recordListCtrl), "set_body_active", null, "RecordActive", typeof(bool));
      Patch(h, typeof(recordListCtrl), "recordPageChange", "RecordStarting", null);
      // Gets a postfix that replaces the returned enumerator, so the hook fires when the
      // page-change coroutine finishes rather than when it is created.
      var change = Method(typeof(recordListCtrl), "CoroutinePageChabge");
      h.Patch(change, postfix: H(nameof(RecordPageRequested)));
      Patch(h, typeof(recordDetailCtrl), "CoroutineViewDetail", "RecordDetailStarting", "RecordDetailRequested", typeof(int));
    }
    internal static void InstallDialogs(Harmony h) {
      // Two SetText overloads: each prefix receives the incoming text arguments, and each postfix
      // runs after the native method returns.
      Patch(h, typeof(messageBoxCtrl), "SetText", "DialogText", "DialogTextCommit", typeof(string), typeof(int));
      Patch(h, typeof(messageBoxCtrl), "SetText", "DialogTexts", "DialogTextsCommit", typeof(string[]));
      Patch(h, typeof(messageBoxCtrl), "OpenWindow", null, "DialogOpened");
      Patch(h, typeof(messageBoxCtrl), "OpenWindowSelect", null, "DialogSelectOpened");
      Patch(h, typeof(messageBoxCtrl), "CloseWindow", null, "DialogClosed");
      Patch(h, typeof(messageBoxCtrl), "CloseWindowSelect", null, "DialogClosed");
      Patch(h, typeof(messageBoxCtrl), "init", null, "DialogClosed");
      Patch(h, typeof(messageBoxCtrl), "set_active", null, "DialogActive", typeof(bool));
      Patch(h, typeof(titleSelectPlate), "updateCursorPosition", null, "DialogPlateCommit", typeof(int));
      Patch(h, typeof(titleSelectPlate), "setAlpha", null, "DialogPlateAlpha", typeof(float));
    }
    static void MoveStarting() => UiRuntime.Safe("story-move-start", r => { if (r.Story != null) r.Story.BeginMove(); });
    static void MoveFinished() => UiRuntime.Safe("story-move-end", r => { if (r.Story != null) r.Story.EndMove(); });
    static void CharacterCommitted(MessageWork __0) => UiRuntime.Safe("story-glyph", r => { if (r.Story != null) r.Story.CharacterCommitted(__0); });
    /// <summary>
    /// Reset comes before RenderedClear, so the per-work state is dropped before the rendered text
    /// is cleared.
    /// </summary>
    static void TextCleared(MessageWork __0) => UiRuntime.Safe("story-rendered-clear", r => { if (r.Story != null) { r.Story.Reset(__0); r.Story.RenderedClear(); } });
    static void WorkReset(MessageWork __0) => UiRuntime.Safe("story-work-reset", r => { if (r.Story != null) r.Story.Reset(__0); });
    static void MessagesClear() => UiRuntime.Safe("story-close", r => { if (r.Story != null) r.Story.Clear(); });
    static void ChoiceCommit(selectPlateCtrl __instance) => ChoiceNotify(__instance);
    static void ChoiceNotify(selectPlateCtrl owner) => UiRuntime.Safe("story-choice", r => { if (r.StoryUi != null) r.StoryUi.Choice(owner); });
    static void ChoiceClear(selectPlateCtrl __instance) => UiRuntime.Safe("story-choice-close", r => { if (r.StoryUi != null) r.StoryUi.Clear(__instance); });
    static void RecordCommit(recordListCtrl __instance) => UiRuntime.Safe("story-record", r => { if (r.StoryUi != null) r.StoryUi.Record(__instance); });
    static void RecordStarting(recordListCtrl __instance) => UiRuntime.Safe("story-record-start", r => { if (r.StoryUi != null) r.StoryUi.RecordStarting(__instance); });
    static void RecordReady(recordListCtrl __instance) => UiRuntime.Safe("story-record-ready", r => { if (r.StoryUi != null) r.StoryUi.RecordReady(__instance); });
    /// <summary>
    /// Clears the list UI through the static recordListCtrl.instance, not through the detail
    /// controller that was patched.
    /// </summary>
    static void RecordDetailStarting(recordDetailCtrl __instance) => UiRuntime.Safe("story-record-detail", r => { if (r.StoryUi != null && recordListCtrl.instance != null) r.StoryUi.Clear(recordListCtrl.instance); });
    /// <summary>
    /// Harmony's __result lets the postfix swap the coroutine for a wrapper that yields every
    /// native step and then reports the list as ready.
    /// </summary>
    static void RecordPageRequested(recordListCtrl __instance, ref IEnumerator __result) => __result = AfterRecordCoroutine(__result, __instance);
    static void RecordDetailRequested(recordDetailCtrl __instance, int __0, ref IEnumerator __result) => __result = AfterDetailCoroutine(__result);
    /// <summary>
    /// The using disposes the native enumerator even if the wrapper is disposed early; RecordReady
    /// runs only when enumeration completes.
    /// </summary>
    static IEnumerator AfterRecordCoroutine(IEnumerator native, recordListCtrl owner) { using (native as IDisposable) while (native.MoveNext()) yield return native.Current; RecordReady(owner); }
    static IEnumerator AfterDetailCoroutine(IEnumerator native) { using (native as IDisposable) while (native.MoveNext()) yield return native.Current; if (recordListCtrl.instance != null) RecordReady(recordListCtrl.instance); }
    /// <summary>
    /// Only a deactivation (false) clears the record UI; activation is left to RecordReady.
    /// </summary>
    static void RecordActive(recordListCtrl __instance, bool __0) { if (!__0) UiRuntime.Safe("story-record-close", r => { if (r.StoryUi != null) r.StoryUi.Clear(__instance); }); }
    static void DialogText(messageBoxCtrl __instance, string __0, int __1) => UiRuntime.Safe("story-dialog-template", r => { if (r.StoryUi != null) r.StoryUi.BoxText(__instance, __0, __1); });
    static void DialogTexts(messageBoxCtrl __instance, string[] __0) => UiRuntime.Safe("story-dialog-templates", r => { if (r.StoryUi != null) r.StoryUi.BoxTexts(__instance, __0); });
    static void DialogTextCommit(messageBoxCtrl __instance) => UiRuntime.Safe("story-dialog-text", r => { if (r.StoryUi != null) r.StoryUi.Box(__instance); });
    static void DialogTextsCommit(messageBoxCtrl __instance) => DialogTextCommit(__instance);
    static void DialogOpened(messageBoxCtrl __instance) => UiRuntime.Safe("story-dialog-open", r => { if (r.StoryUi != null) r.StoryUi.BoxOpened(__instance, false); });
    static void DialogSelectOpened(messageBoxCtrl __instance) => UiRuntime.Safe("story-dialog-select-open", r => { if (r.StoryUi != null) r.StoryUi.BoxOpened(__instance, true); });
    static void DialogClosed(messageBoxCtrl __instance) => UiRuntime.Safe("story-dialog-close", r => { if (r.StoryUi != null) r.StoryUi.BoxClosed(__instance); });
    /// <summary>
    /// Treats setting the box inactive the same as closing it; setting it active does nothing here.
    /// </summary>
    static void DialogActive(messageBoxCtrl __instance, bool __0) { if (!__0) DialogClosed(__instance); }
    static void DialogPlateCommit(titleSelectPlate __instance) => UiRuntime.Safe("story-dialog-cursor", r => { if (r.StoryUi != null) r.StoryUi.BoxPlate(__instance, false); });
    /// <summary>
    /// Reports the plate as shown only when alpha is exactly 1f; intermediate fade values are
    /// ignored.
    /// </summary>
    static void DialogPlateAlpha(titleSelectPlate __instance, float __0) { if (__0 == 1f) UiRuntime.Safe("story-dialog-shown", r => { if (r.StoryUi != null) r.StoryUi.BoxPlate(__instance, true); }); }

    /// <summary>
    /// Injects a ChoiceNotify call into the cursor coroutine after the fourth store to cursor_no_
    /// and after the one setAlpha call.
    /// </summary>
    static IEnumerable<CodeInstruction> ChoiceTranspiler(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod) {
      var list = new List<CodeInstruction>(instructions);
      var cursor = UiResources.Field(typeof(selectPlateCtrl), "cursor_no_");
      var owner = UiResources.Field(__originalMethod.DeclaringType, "$this");
      var shown = Method(typeof(selectPlateCtrl), "setAlpha", typeof(float));
      // Counts matches up front: unless there are exactly 4 cursor stores and 1 setAlpha call, it
      // throws, so a changed method shape fails the patch instead of misplacing the call.
      int stores = list.FindAll(c => c.opcode == OpCodes.Stfld && object.Equals(c.operand, cursor)).Count;
      int alphaCalls = list.FindAll(c => (c.opcode == OpCodes.Call || c.opcode == OpCodes.Callvirt) && object.Equals(c.operand, shown)).Count;
      if (stores != 4 || alphaCalls != 1) throw new InvalidOperationException("Story native choice pattern changed: " + stores + "/" + alphaCalls);
      int seen = 0;
      foreach (var c in list) {
        // The original instruction is emitted first, so the injected call sees the value just
        // stored or the alpha just applied.
        yield return c;
        // ++seen only runs when the first two conditions hold, so seen counts cursor stores alone
        // and lastStore is true on the fourth.
        bool lastStore = c.opcode == OpCodes.Stfld && object.Equals(c.operand, cursor) && ++seen == 4;
        bool alphaCall = (c.opcode == OpCodes.Call || c.opcode == OpCodes.Callvirt) && object.Equals(c.operand, shown);
        if (!lastStore && !alphaCall) continue;
        // arg 0 is the coroutine's state object; its $this field holds the owning selectPlateCtrl,
        // which ChoiceNotify consumes, leaving the stack as it was.
        yield return new CodeInstruction(OpCodes.Ldarg_0);
        yield return new CodeInstruction(OpCodes.Ldfld, owner);
        yield return new CodeInstruction(OpCodes.Call, typeof(StoryHooks).GetMethod(nameof(ChoiceNotify), BindingFlags.Static | BindingFlags.NonPublic));
      }
    }
  }

  /// <summary>
  /// Lets a speaker be announced once for each span during which that identity stays displayed; a
  /// callback that asks again gets false until the identity changes.
  /// </summary>
  internal sealed class StorySpeakerState {
    string _displayed, _spoken;
    /// <summary>
    /// A different identity drops the spoken mark. Example: spoken "A", then Observe("B") clears
    /// it, so a later return to "A" is announced again; null or empty always clears it.
    /// </summary>
    internal void Observe(string identity) { if (!string.Equals(_displayed, identity, StringComparison.Ordinal)) _spoken = null; _displayed = identity; if (string.IsNullOrEmpty(identity)) _spoken = null; }
    /// <summary>
    /// Only reports; the caller must call Committed after speaking, or the same identity keeps
    /// returning true.
    /// </summary>
    internal bool ShouldSpeak(string identity) { Observe(identity); return !string.IsNullOrEmpty(identity) && !string.Equals(_spoken, identity, StringComparison.Ordinal); }
    internal void Committed(string identity) { _spoken = identity; }
    internal void Clear() { _displayed = null; _spoken = null; }
  }
}
