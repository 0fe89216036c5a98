/*
 * Installs Harmony patches on game UI controllers so that, after their selection, open, close and
 * value-change methods run, the MenuBatch held by UiRuntime is told to build, refresh or clear its
 * view of that component. Each Install method covers one area: choices, options, save, gallery,
 * key guides or scene lifetime. After patches every declared method with a given name and picks a
 * plain or a coroutine postfix by return type. Most postfixes end in Committed, which dispatches
 * on method name and owner type. Every callback runs inside UiRuntime.Safe and does nothing while
 * the runtime has no Batch, and two transpilers inject calls into cursor coroutines where
 * selection changes happen inside a loop.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;
namespace Soltaza.Accessibility.Ui
{
    internal static class BatchHooks
    {
        /// <summary>
        /// DeclaredOnly leaves out inherited methods, so the loops over subclasses below patch each
        /// override on the type that declares it rather than patching a base method twice.
        /// </summary>
        private const BindingFlags Methods = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly;
        /// <summary>
        /// Resolves one of this class's private static handlers by name, so each string passed here
        /// must match a method declared below.
        /// </summary>
        private static HarmonyMethod Hook(string name)
        {
            return new HarmonyMethod(typeof(BatchHooks).GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic));
        }
        /// <summary>
        /// Patches every declared method of t named name that passes filter; for example, two
        /// SelectItem overloads give two patches unless IntFirst narrows them to one. Zero matches
        /// throws MissingMethodException, so a renamed game method stops installation instead of
        /// silently leaving that screen unhooked.
        /// </summary>
        private static void After(Harmony h, Type t, string name, Predicate<MethodInfo> filter = null)
        {
            int found = 0;
            foreach (MethodInfo m in t.GetMethods(Methods))
            {
                if (m.Name != name || (filter != null && !filter(m))) continue;
                // A postfix on an IEnumerator method runs when the iterator is created, not when
                // it finishes, so coroutines get CoroutineCommitted, which wraps the result and
                // commits at the end.
                h.Patch(m, postfix: Hook(m.ReturnType == typeof(IEnumerator) ? "CoroutineCommitted" : "Committed"));
                found++;
            }
            if (found == 0) throw new MissingMethodException(t.FullName, name);
        }
        /// <summary>
        /// True only when there is at least one parameter and the first is int; a parameterless
        /// overload fails the Length check before p[0] is read.
        /// </summary>
        private static bool IntFirst(MethodInfo m)
        {
            ParameterInfo[] p = m.GetParameters();
            return p.Length > 0 && p[0].ParameterType == typeof(int);
        }
        internal static void InstallChoices(Harmony h)
        {
            After(h, typeof(seriesTitleSelectCtrl), "changeTitle"); After(h, typeof(seriesTitleSelectCtrl), "CoroutineSlideMove");
            After(h, typeof(scenarioSelectCtrl), "titlePosSet"); After(h, typeof(scenarioSelectCtrl), "CoroutineSlideMove");
            After(h, typeof(ChapterJumpInMenuCtrl), "ForceEnd"); After(h, typeof(ChapterJumpInMenuCtrl), "EpisodeDispRefresh");
            After(h, typeof(GeneralSelectPlateCtrl), "SetCursorNo"); After(h, typeof(GeneralSelectPlateCtrl), "TouchItem");
            After(h, typeof(GeneralSelectPlateCtrl), "stopCursor"); After(h, typeof(GeneralSelectPlateCtrl), "end");
            // The cursor moves inside the CoroutineCursor loop without calling any method that
            // could take a postfix, so its MoveNext body is rewritten by GeneralCursorTranspiler
            // instead.
            h.Patch(AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(GeneralSelectPlateCtrl), "CoroutineCursor")), transpiler: Hook("GeneralCursorTranspiler"));
        }
        internal static void InstallOptions(Harmony h)
        {
            After(h, typeof(optionCtrl), "SelectItemSet"); After(h, typeof(optionCtrl), "SetText"); After(h, typeof(optionCtrl), "SetTextCat");
            After(h, typeof(optionCtrl), "LoadKeyIcon_KeyPad"); After(h, typeof(optionCtrl), "LoadKeyIcon_KeyBoard"); After(h, typeof(KeyConfigButtonSprite), "SetInputFase"); After(h, typeof(optionCtrl), "Close");
            After(h, typeof(creditCtrl), "End"); After(h, typeof(DialogReleaseNoteCtrl), "Awake");
            After(h, typeof(DialogTermsOfServiceCtrl), "playCursor"); After(h, typeof(DialogTermsOfServiceCtrl), "TouchSelect"); After(h, typeof(DialogTermsOfServiceCtrl), "stopCursor");
            h.Patch(AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(DialogTermsOfServiceCtrl), "CoroutineCursor")), transpiler: Hook("TermsCursorTranspiler"));
            After(h, typeof(optionCategoryItem), "setSelect");
            // The assembly scan includes optionItem itself, and every subclass is handled on its
            // own because of DeclaredOnly. Unlike After, finding no matches here throws nothing.
            foreach (Type t in typeof(optionItem).Assembly.GetTypes())
            {
                if (!typeof(optionItem).IsAssignableFrom(t)) continue;
                foreach (MethodInfo m in t.GetMethods(Methods))
                {
                    // Abstract methods have no body to patch. Coroutine variants are left out
                    // because a plain Committed postfix would fire before their work runs.
                    if (!m.IsAbstract && m.ReturnType != typeof(IEnumerator) && (m.Name == "ChangeValue" || m.Name == "OnTouch" || m.Name == "EnterValue" || m.Name == "ChangeKeyConfig" || m.Name == "ValueSet" || m.Name == "SelectTextSet" || m.Name == "PlayDecide" || m.Name == "SetSprite" || m.Name == "SelectEntry"))
                        h.Patch(m, postfix: Hook("Committed"));
                }
            }
        }
        internal static void InstallSave(Harmony h)
        {
            After(h, typeof(SaveLoadUICtrl), "Open"); After(h, typeof(SaveLoadUICtrl), "Close"); After(h, typeof(SaveLoadUICtrl), "UpdateCursorPosition"); After(h, typeof(SaveLoadUICtrl), "SlotSet");
            After(h, typeof(SaveSlot), "SlotDataSet"); After(h, typeof(SaveConfirmationWindow), "End"); After(h, typeof(SaveConfirmationWindow), "CloseWindow"); After(h, typeof(SaveConfirmationWindow), "LoadingPlay");
            After(h, typeof(messageBoxCtrl), "OpenWindow"); After(h, typeof(messageBoxCtrl), "OpenWindowSelect"); After(h, typeof(messageBoxCtrl), "CloseWindow"); After(h, typeof(messageBoxCtrl), "CloseWindowSelect");
            After(h, typeof(ConfirmDialog), "Show"); After(h, typeof(ConfirmDialog), "UpdateCursor"); After(h, typeof(ConfirmDialog), "Hide");
        }
        internal static void InstallGallery(Harmony h)
        {
            After(h, typeof(GalleryCtrl), "SelectItem", IntFirst); After(h, typeof(GalleryOrchestraCtrl), "set_IsInit");
            After(h, typeof(GalleryOrchestraCtrl), "SelectSong", IntFirst); After(h, typeof(GalleryOrchestraCtrl), "UpdatePage");
            // Only the overload whose first parameter type is named PlayMode is patched.
            After(h, typeof(GalleryOrchestraCtrl), "UpdatePlayMode", m => m.GetParameters()[0].ParameterType.Name == "PlayMode"); After(h, typeof(GalleryOrchestraCtrl), "SetInformationSongText"); After(h, typeof(GalleryOrchestraCtrl), "ToggleSettingBgmModeIfNeeded");
            After(h, typeof(GalleryArtLibraryKindSelectorCtrl), "SelectItem");
            After(h, typeof(GalleryArtLibraryImageSelectorCtrl), "SelectItem"); After(h, typeof(GalleryArtLibraryImageSelectorCtrl), "LoadPage");
            After(h, typeof(GalleryArtLibraryViewerCtrl), "NotifyNowTag"); After(h, typeof(GalleryArtLibraryExpansionViewerCtrl), "SetImage");
            After(h, typeof(GalleryArtLibraryContentsCtrl), "set_IsShow"); After(h, typeof(GalleryArtLibraryTitleSelector), "setTagText"); After(h, typeof(GalleryArtLibraryTitleSelector), "Show"); After(h, typeof(GalleryArtLibraryTitleSelector), "PlayEffectAsync"); After(h, typeof(GalleryArtLibraryTitleSelector), "Hide"); After(h, typeof(GalleryArtLibraryTitleSelector), "Stop");
            // The exact NotifyCallback(ObservableKind,int) overload is chosen by its parameter
            // types. The body check rejects a method that has no IL for Harmony to patch.
            MethodInfo notify = typeof(EasySelector).GetMethod("NotifyCallback", Methods, null, new[] { typeof(EasySelector.ObservableKind), typeof(int) }, null);
            if (notify == null || notify.IsAbstract || notify.GetMethodBody() == null) throw new MissingMethodException(typeof(EasySelector).FullName, "NotifyCallback(ObservableKind,int)");
            h.Patch(notify, postfix: Hook("SelectorNotified"));
            After(h, typeof(GalleryActionStudioCtrl), "SelectItem"); After(h, typeof(GalleryActionStudioCtrl), "UpdateCharacterTable"); After(h, typeof(GalleryActionStudioCtrl), "UpdateActionTable"); After(h, typeof(GalleryActionStudioCtrl), "UpdateBackgroundTable"); After(h, typeof(GalleryActionStudioCtrl), "PlayChangeGuideAsync");
            After(h, typeof(GalleryActionStudioListWindowCtrl), "Show"); After(h, typeof(GalleryActionStudioListWindowCtrl), "OnSelectItem"); After(h, typeof(GalleryActionStudioListWindowCtrl), "Close");
            // SelectReference is a non-public nested type, so both it and its property setter are
            // reached by reflection, and GetSetMethod(true) also accepts a non-public setter.
            Type reference = typeof(GalleryActionStudioCtrl).GetNestedType("SelectReference", BindingFlags.NonPublic);
            h.Patch(reference.GetProperty("CurrentSelectIndex").GetSetMethod(true), postfix: Hook("StudioReferenceCommitted"));
            After(h, typeof(VoiceEasySelectorListItem), "UpdateItemAsync");
            // Text list items get their own coroutine wrapper so that the batch receives the typed
            // item through TextSelector instead of the generic Committed dispatch.
            h.Patch(typeof(TextEasySelectorListItem).GetMethod("UpdateItemAsync", Methods), postfix: Hook("TextSelectorCoroutine"));
        }
        internal static void InstallGuides(Harmony h)
        {
            // ActiveTouch is patched on the base type, while guideIconSet and ReLoadGuid are
            // patched on every guide subtype that declares them with a void return.
            After(h, typeof(keyGuideBase), "ActiveTouch");
            foreach (Type t in typeof(keyGuideBase).Assembly.GetTypes())
            {
                if (typeof(keyGuideBase).IsAssignableFrom(t))
                    foreach (MethodInfo m in t.GetMethods(Methods))
                        if ((m.Name == "guideIconSet" || m.Name == "ReLoadGuid") && !m.IsAbstract && m.ReturnType == typeof(void)) h.Patch(m, postfix: Hook("Committed"));
            }
        }
        internal static void InstallLifetime(Harmony h)
        {
            // Every sceneCtrl subtype that declares a parameterless End, PreTransition or
            // OnForceClose is patched, and Committed treats all three names as closing the owner.
            foreach (Type t in typeof(sceneCtrl).Assembly.GetTypes())
            {
                if (!typeof(sceneCtrl).IsAssignableFrom(t)) continue;
                foreach (MethodInfo m in t.GetMethods(Methods))
                    if ((m.Name == "End" || m.Name == "PreTransition" || m.Name == "OnForceClose") && !m.IsAbstract && m.GetParameters().Length == 0)
                        h.Patch(m, postfix: Hook("Committed"));
            }
        }
        /// <summary>
        /// Harmony fills __0 with the first argument. Only IndexChanged, DecideIndex and All
        /// notifications from a GalleryActionStudioSelectorTitleSelector go on, as a "selection"
        /// refresh of the enclosing GalleryActionStudioSelectorCtrl. The parent lookup happens
        /// before Safe, and a missing parent sends nothing.
        /// </summary>
        private static void SelectorNotified(EasySelector __instance, EasySelector.ObservableKind __0)
        {
            if (__0 != EasySelector.ObservableKind.IndexChanged && __0 != EasySelector.ObservableKind.DecideIndex && __0 != EasySelector.ObservableKind.All)
                return;
            if (__instance as GalleryActionStudioSelectorTitleSelector == null)
                return;
            GalleryActionStudioSelectorCtrl owner = __instance.GetComponentInParent<GalleryActionStudioSelectorCtrl>();
            UiRuntime.Safe("studio-title-selector", r =>
            {
                if (r.Batch != null && owner != null) r.Batch.Gallery(owner, "selection");
            });
        }
        /// <summary>
        /// __instance is typed object because the non-public SelectReference type cannot be named
        /// in this signature, and the batch receives it as is.
        /// </summary>
        private static void StudioReferenceCommitted(object __instance)
        {
            UiRuntime.Safe("studio-reference", r =>
            {
                if (r.Batch != null) r.Batch.StudioReference(__instance);
            });
        }
        /// <summary>
        /// Replacing __result through ref hands the caller the wrapper iterator instead of the
        /// native one.
        /// </summary>
        private static void CoroutineCommitted(Component __instance, MethodBase __originalMethod, object[] __args, ref IEnumerator __result)
        {
            __result = AfterNative(__result, __instance, __originalMethod, __args);
        }
        /// <summary>
        /// Yields every native step unchanged, so the coroutine's timing is kept. The finally block
        /// disposes the native iterator even when the caller stops early. Committed runs only after
        /// the native iterator finishes on its own, so a stopped or throwing coroutine sends no
        /// commit.
        /// </summary>
        private static IEnumerator AfterNative(IEnumerator native, Component owner, MethodBase method, object[] args)
        {
            try { while (native.MoveNext()) yield return native.Current; }
            finally { IDisposable d = native as IDisposable; if (d != null) d.Dispose(); }
            Committed(owner, method, args);
        }
        private static void TextSelectorCoroutine(TextEasySelectorListItem __instance, ref IEnumerator __result)
        {
            __result = AfterText(__result, __instance);
        }
        /// <summary>
        /// Works the same way as AfterNative, but reports the finished item to TextSelector.
        /// </summary>
        private static IEnumerator AfterText(IEnumerator native, TextEasySelectorListItem owner)
        {
            try { while (native.MoveNext()) yield return native.Current; }
            finally { IDisposable d = native as IDisposable; if (d != null) d.Dispose(); }
            UiRuntime.Safe("text-selector", r =>
            {
                if (r.Batch != null) r.Batch.TextSelector(owner);
            });
        }
        /// <summary>
        /// Dispatch order matters because the first matching branch wins. Closing names are checked
        /// before any type, so optionCtrl.Close clears and closes instead of refreshing the
        /// description. An owner that is not a Component, such as a null static instance, returns
        /// early.
        /// </summary>
        private static void Committed(object __instance, MethodBase __originalMethod, object[] __args)
        {
            UiRuntime.Safe("batch-commit/" + __originalMethod.Name, r =>
            {
                MenuBatch b = r.Batch;
                Component owner = __instance as Component;
                if (b == null || owner == null) return;
                string n = __originalMethod.Name;
                // Every closing name both clears the owner's tree and reports it closed, whatever
                // the owner's type.
                if (n == "PreTransition" || n == "OnForceClose" || n == "Stop" || n == "ForceEnd" || n == "End" || n == "Close" || n == "Hide" ||
                    n == "CloseWindow" || n == "CloseWindowSelect" || n == "stopCursor" || n == "end")
                { b.ClearTree(owner); b.Closed(owner); }
                else if (owner is DialogReleaseNoteCtrl || owner is DialogTermsOfServiceCtrl) b.StartupDialog(owner);
                else if (owner is keyGuideBase) { if (n == "ActiveTouch") b.GuideReady((keyGuideBase)owner); else b.Guide((keyGuideBase)owner); }
                else if (owner is KeyConfigButtonSprite) b.KeyCapture((KeyConfigButtonSprite)owner, (bool)__args[0]);
                else if (owner is GalleryArtLibraryTitleSelector) b.ArtTag((GalleryArtLibraryTitleSelector)owner);
                else if (owner is VoiceEasySelectorListItem) b.Voice((VoiceEasySelectorListItem)owner);
                else if (owner is SaveConfirmationWindow) b.SaveIo((SaveConfirmationWindow)owner);
                else if (owner is SaveSlot) { if (SaveLoadUICtrl.instance != null) b.Save(SaveLoadUICtrl.instance, false); }
                else if (owner is seriesTitleSelectCtrl) b.Series((seriesTitleSelectCtrl)owner);
                else if (owner is scenarioSelectCtrl) b.Scenario((scenarioSelectCtrl)owner);
                else if (owner is ChapterJumpInMenuCtrl) b.Chapter((ChapterJumpInMenuCtrl)owner);
                else if (owner is GeneralSelectPlateCtrl) b.General((GeneralSelectPlateCtrl)owner, false);
                else if (owner is optionCategoryItem)
                { if (__args.Length > 0 && (bool)__args[0]) b.Category((optionCategoryItem)owner); else b.Clear(owner); }
                else if (owner is optionCtrl) { if (n == "SelectItemSet") b.Options((optionCtrl)owner); else b.OptionDescriptionCommitted((optionCtrl)owner); }
                else if (owner is optionItem) b.OptionValueChanged((optionItem)owner);
                else if (owner is SaveLoadUICtrl) b.Save((SaveLoadUICtrl)owner, n == "Open");
                else if (owner is messageBoxCtrl) { if (n == "OpenWindow") b.Message((messageBoxCtrl)owner); }
                else if (owner is ConfirmDialog) b.Confirm((ConfirmDialog)owner, n == "Show");
                else if (owner is GalleryActionStudioListWindowCtrl)
                {
                    // Only Show passes its second argument as the item array. StudioList then
                    // refreshes after every hooked window method, Show included.
                    if (n == "Show") b.StudioListOpened((GalleryActionStudioListWindowCtrl)owner, (GalleryActionStudioListItemContent[])__args[1]);
                    b.StudioList((GalleryActionStudioListWindowCtrl)owner);
                }
                else if (n == "set_IsShow" || n == "set_IsInit") { if (!(bool)__args[0]) b.Clear(owner); else b.Gallery(owner, n); }
                else b.Gallery(owner, n);
            });
        }
        /// <summary>
        /// Called from IL that TermsCursorTranspiler inserts, with the controller read from the
        /// iterator's owner field.
        /// </summary>
        private static void TermsCommit(DialogTermsOfServiceCtrl owner)
        {
            UiRuntime.Safe("terms-native-commit", r =>
            {
                if (r.Batch != null) r.Batch.StartupDialog(owner);
            });
        }
        /// <summary>
        /// Called after each cursor store in the General cursor coroutine. The false flag separates
        /// these moves from the shown event below.
        /// </summary>
        private static void GeneralCommit(GeneralSelectPlateCtrl owner)
        {
            UiRuntime.Safe("general-native-commit", r =>
            {
                if (r.Batch != null) r.Batch.General(owner, false);
            });
        }
        /// <summary>
        /// Called after the coroutine's single setAlpha call and passes true, so the batch can tell
        /// that the plate has become visible.
        /// </summary>
        private static void GeneralShown(GeneralSelectPlateCtrl owner)
        {
            UiRuntime.Safe("general-native-shown", r =>
            {
                if (r.Batch != null) r.Batch.General(owner, true);
            });
        }
        /// <summary>
        /// Before changing anything, checks the exact shape of the coroutine: four stores to
        /// cursor_no_ and one setAlpha call. Any other count throws, so installation fails instead
        /// of injecting at the wrong places. With that shape, five three-instruction sequences are
        /// added, fifteen new instructions in all.
        /// </summary>
        private static IEnumerable<CodeInstruction> GeneralCursorTranspiler(IEnumerable<CodeInstruction> input, MethodBase __originalMethod)
        {
            List<CodeInstruction> code = new List<CodeInstruction>(input);
            // The iterator keeps its owning controller in this field, and the injected code loads
            // it from the iterator that ldarg.0 pushes.
            FieldInfo owner = UiResources.Field(__originalMethod.DeclaringType, "$this");
            FieldInfo cursor = UiResources.Field(typeof(GeneralSelectPlateCtrl), "cursor_no_");
            MethodInfo alpha = AccessTools.Method(typeof(GeneralSelectPlateCtrl), "setAlpha");
            int cursorStores = code.FindAll(c => c.opcode == OpCodes.Stfld && Equals(c.operand, cursor)).Count;
            int alphaCalls = code.FindAll(c => (c.opcode == OpCodes.Call || c.opcode == OpCodes.Callvirt) && Equals(c.operand, alpha)).Count;
            if (cursorStores != 4 || alphaCalls != 1) throw new InvalidOperationException("General native selection commit pattern changed: " + cursorStores + "/" + alphaCalls);
            foreach (CodeInstruction c in code)
            {
                yield return c;
                MethodInfo call = null;
                if (c.opcode == OpCodes.Stfld && Equals(c.operand, cursor)) call = AccessTools.Method(typeof(BatchHooks), "GeneralCommit");
                if (c.opcode == OpCodes.Call || c.opcode == OpCodes.Callvirt)
                    if (Equals(c.operand, alpha)) call = AccessTools.Method(typeof(BatchHooks), "GeneralShown");
                if (call == null) continue;
                // Each inserted sequence pushes the iterator, reads the controller from it and
                // calls the handler, which consumes that one value.
                yield return new CodeInstruction(OpCodes.Ldarg_0);
                yield return new CodeInstruction(OpCodes.Ldfld, owner);
                yield return new CodeInstruction(OpCodes.Call, call);
            }
        }
        /// <summary>
        /// Requires exactly four stores to cursor_no_ and adds TermsCommit only after the first two
        /// in instruction order. As index reaches 1 and 2 the call is inserted; at 3 and 4 the
        /// store passes through unchanged.
        /// </summary>
        private static IEnumerable<CodeInstruction> TermsCursorTranspiler(IEnumerable<CodeInstruction> input, MethodBase __originalMethod)
        {
            List<CodeInstruction> code = new List<CodeInstruction>(input);
            FieldInfo owner = UiResources.Field(__originalMethod.DeclaringType, "$this");
            FieldInfo cursor = UiResources.Field(typeof(DialogTermsOfServiceCtrl), "cursor_no_");
            int total = code.FindAll(c => c.opcode == OpCodes.Stfld && Equals(c.operand, cursor)).Count;
            if (total != 4) throw new InvalidOperationException("Terms native cursor pattern changed: " + total);
            int index = 0;
            foreach (CodeInstruction c in code)
            {
                yield return c;
                if (c.opcode != OpCodes.Stfld || !Equals(c.operand, cursor)) continue;
                if (++index > 2) continue;
                yield return new CodeInstruction(OpCodes.Ldarg_0);
                yield return new CodeInstruction(OpCodes.Ldfld, owner);
                yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(BatchHooks), "TermsCommit"));
            }
        }
    }
}
