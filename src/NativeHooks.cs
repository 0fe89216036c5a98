/*
 * Installs Harmony prefixes, postfixes and transpilers on the game's title menu, message box,
 * start prompt, key icons and loading screen, and forwards each hooked event to the matching
 * UiRuntime component. Patch resolves handler names by reflection on this class and throws when a
 * target or handler is missing, so an Install method stops at the first failure and leaves only
 * the earlier patches in place. Every handler does its work inside UiRuntime.Safe under its own
 * label and skips a component that is null. Two transpilers first check the shape of the native IL
 * and throw if it differs, then inject calls: one after the single store of the cursor index, the
 * other after the entry animation's body show and its final alpha set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
namespace Soltaza.Accessibility.Ui {
internal static class NativeHooks {
 /// <summary>
 /// Handlers are looked up with these flags by H and by both transpilers, so every handler must
 /// stay static, though it may be public or non-public.
 /// </summary>
 private const BindingFlags Flags = BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;
 /// <summary>
 /// A null handler name gives a null HarmonyMethod, which Harmony skips, so one call can install
 /// any mix of prefix, postfix and transpiler. The install trace is written only for Harmony
 /// instances whose Id carries the title prefix.
 /// </summary>
 internal static void Patch(Harmony harmony, MethodBase original,string prefix,string postfix,string transpiler) {
  if(original==null) throw new MissingMethodException("Verified native hook target is missing.");
  harmony.Patch(original,prefix:H(prefix),postfix:H(postfix),transpiler:H(transpiler));
  if(harmony.Id.StartsWith("soltaza.accessibility.title.",StringComparison.Ordinal)) UiRuntime.Safe("title-patch-installed",delegate(UiRuntime r) { r.Trace("title_patch_installed","target="+original.DeclaringType.FullName+"."+original.Name+" token="+original.MetadataToken+" prefix="+prefix+" postfix="+postfix+" transpiler="+transpiler); });
 }
 /// <summary>
 /// Resolves a handler on this class by name. A misspelt name throws MissingMethodException
 /// carrying that name instead of silently installing nothing.
 /// </summary>
 static HarmonyMethod H(string name) {
  if(name==null) return null;
  MethodInfo m=typeof(NativeHooks).GetMethod(name,Flags); if(m==null) throw new MissingMethodException(name); return new HarmonyMethod(m);
 }
 internal static void InstallTitle(Harmony harmony) {
  // The cursor animation runs inside the iterator that CoroutineCursor returns, so the transpiler
  // has to target that iterator's MoveNext rather than CoroutineCursor itself.
  MethodInfo titleCoroutineNext=AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(titleSelectPlate),"CoroutineCursor",Type.EmptyTypes));
  Patch(harmony,AccessTools.Method(typeof(mainTitleCtrl),"Init",Type.EmptyTypes),null,"MenuBound",null);
  Patch(harmony,AccessTools.Method(typeof(mainTitleCtrl),"End",Type.EmptyTypes),"MenuEnded",null,null);
  Patch(harmony,AccessTools.Method(typeof(titleSelectPlate),"mainTitleInit"),"ListRebuilding",null,null);
  Patch(harmony,AccessTools.Method(typeof(titleSelectPlate),"playCursor",new Type[]{typeof(int)}),"CursorRequested",null,null);
  // Postfix, so the handler receives the enumerator that CoroutineCursor returned.
  Patch(harmony,AccessTools.Method(typeof(titleSelectPlate),"CoroutineCursor",Type.EmptyTypes),null,"IteratorCreated",null);
  // stopCursor, playEnable and End all share the CursorHidden prefix, which runs before the native
  // code hides the cursor.
  Patch(harmony,AccessTools.Method(typeof(titleSelectPlate),"stopCursor",Type.EmptyTypes),"CursorHidden",null,null);
  Patch(harmony,AccessTools.Method(typeof(titleSelectPlate),"playEnable",Type.EmptyTypes),"CursorHidden",null,null);
  Patch(harmony,AccessTools.Method(typeof(titleSelectPlate),"End",Type.EmptyTypes),"CursorHidden",null,null);
  // updateCursorPosition gets no prefix or postfix. Focus is reported from inside it, right after
  // the index store, by FocusTranspiler.
  Patch(harmony,AccessTools.Method(typeof(titleSelectPlate),"updateCursorPosition",new Type[]{typeof(int)}),null,null,"FocusTranspiler");
  Patch(harmony,titleCoroutineNext,null,null,"ShownTranspiler");
  Patch(harmony,AccessTools.Method(typeof(messageBoxCtrl),"OpenWindow",Type.EmptyTypes),null,"MessageBoxOpened",null);
  Patch(harmony,AccessTools.Method(typeof(messageBoxCtrl),"OpenWindowSelect",Type.EmptyTypes),null,"MessageBoxOpened",null);
  Patch(harmony,AccessTools.Method(typeof(messageBoxCtrl),"CloseWindow",Type.EmptyTypes),null,"MessageBoxClosed",null);
  Patch(harmony,AccessTools.Method(typeof(messageBoxCtrl),"CloseWindowSelect",Type.EmptyTypes),null,"MessageBoxClosed",null);
  // init is reported as a close, so the box counts as closed once it is reset.
  Patch(harmony,AccessTools.Method(typeof(messageBoxCtrl),"init",Type.EmptyTypes),null,"MessageBoxClosed",null);
  // The setter postfix only acts when the box is made inactive; see MessageBoxActive.
  Patch(harmony,AccessTools.PropertySetter(typeof(messageBoxCtrl),"active"),null,"MessageBoxActive",null);
 }
 internal static void InstallStart(Harmony harmony) {
  Patch(harmony,AccessTools.Method(typeof(startCtrl),"keyIconSet",new Type[]{typeof(string)}),null,"StartSource",null);
  Patch(harmony,AccessTools.PropertySetter(typeof(startCtrl),"push_active"),null,"StartActive",null);
  // sceneCtrl.End is patched for every scene type, and StartEnded filters to startCtrl instances.
  Patch(harmony,AccessTools.Method(typeof(sceneCtrl),"End",Type.EmptyTypes),"StartEnded",null,null);
  Patch(harmony,AccessTools.Method(typeof(textKeyIconCtrl),"iconSet",new Type[]{typeof(KeyCode),typeof(int)}),null,"KeyboardIcon",null);
  Patch(harmony,AccessTools.PropertySetter(typeof(textKeyIconCtrl.KeyIcon),"icon_active_"),null,"PadIcon",null);
 }
 internal static void InstallLoading(Harmony harmony) {
  Patch(harmony,AccessTools.Method(typeof(loadingCtrl),"play",new Type[]{typeof(loadingCtrl.Type)}),"LoadingRequested",null,null);
  Patch(harmony,AccessTools.PropertySetter(typeof(loadingCtrl),"active"),null,"LoadingVisible",null);
 }
 static void MessageBoxOpened(messageBoxCtrl __instance) { UiRuntime.Safe("message-box-open",delegate(UiRuntime r) { if(r.Title!=null) r.Title.MessageBoxOpened(__instance); }); }
 static void MessageBoxClosed(messageBoxCtrl __instance) { UiRuntime.Safe("message-box-close",delegate(UiRuntime r) { if(r.Title!=null) r.Title.MessageBoxClosed(__instance); }); }
 /// <summary>
 /// __0 is the value just assigned to active. True is ignored because openings are already reported
 /// by the OpenWindow postfixes; false is routed through the same close path.
 /// </summary>
 static void MessageBoxActive(messageBoxCtrl __instance,bool __0) { if(!__0) MessageBoxClosed(__instance); }
 static void MenuBound(mainTitleCtrl __instance) { UiRuntime.Safe("menu-init",delegate(UiRuntime r) { if(r.Title!=null) r.Title.Bind(__instance); }); }
 static void MenuEnded(mainTitleCtrl __instance) { UiRuntime.Safe("menu-end",delegate(UiRuntime r) { if(r.Title!=null) r.Title.Close(__instance); }); }
 static void ListRebuilding(titleSelectPlate __instance) { UiRuntime.Safe("list-rebuild",delegate(UiRuntime r) { if(r.Title!=null) r.Title.Rebuild(__instance); }); }
 /// <summary>
 /// Clears the batch state for this plate as well as hiding its title focus.
 /// </summary>
 static void CursorHidden(titleSelectPlate __instance) {
  UiRuntime.Safe("cursor-hide",delegate(UiRuntime r) { if(r.Title!=null) r.Title.Hide(__instance); if(r.Batch!=null) r.Batch.Clear(__instance); });
 }
 /// <summary>
 /// Called from IL injected by FocusTranspiler, not by Harmony, with the plate as owner and the
 /// method's first argument as the new index. The call comes after the store, so Focus sees the
 /// updated field.
 /// </summary>
 static void CursorCommitted(titleSelectPlate owner,int index) {
  UiRuntime.Safe("cursor-commit",delegate(UiRuntime r) { if(r.Title!=null) r.Title.Focus(owner,index); if(r.Batch!=null) r.Batch.PlateChanged(owner); });
 }
 static void CursorRequested(titleSelectPlate __instance) { UiRuntime.Safe("cursor-request",delegate(UiRuntime r) { if(r.Title!=null) r.Title.Requested(__instance); }); }
 static void IteratorCreated(titleSelectPlate __instance,IEnumerator __result) { UiRuntime.Safe("iterator-created",delegate(UiRuntime r) { if(r.Title!=null) r.Title.IteratorCreated(__instance,__result); }); }
 /// <summary>
 /// Called from IL injected by ShownTranspiler right after body_active is set.
 /// </summary>
 static void CursorEntered(titleSelectPlate owner) { UiRuntime.Safe("cursor-entered",delegate(UiRuntime r) { if(r.Title!=null) r.Title.Entered(owner); }); }
 /// <summary>
 /// Called from IL injected by ShownTranspiler right after setAlpha(1.0f), when the entry animation
 /// has finished.
 /// </summary>
 static void CursorShown(titleSelectPlate owner) { UiRuntime.Safe("cursor-shown",delegate(UiRuntime r) { if(r.Title!=null) r.Title.Shown(owner); if(r.Batch!=null) r.Batch.PlateShown(owner); }); }
 static void StartSource(startCtrl __instance, string __0) { UiRuntime.Safe("start-source",delegate(UiRuntime r){ if(r.StartPrompt!=null) r.StartPrompt.SourceCommitted(__instance,__0); }); }
 static void StartActive(startCtrl __instance, bool __0) { UiRuntime.Safe("start-active",delegate(UiRuntime r){ if(r.StartPrompt!=null) r.StartPrompt.Hidden(__instance,__0); }); }
 /// <summary>
 /// Hidden receives false, as if push_active had been cleared.
 /// </summary>
 static void StartEnded(sceneCtrl __instance) { UiRuntime.Safe("start-end",delegate(UiRuntime r){ if(r.StartPrompt!=null && __instance is startCtrl) r.StartPrompt.Hidden((startCtrl)__instance,false); }); }
 /// <summary>
 /// __1 is the int argument of iconSet; only a call with 0 is forwarded.
 /// </summary>
 static void KeyboardIcon(textKeyIconCtrl __instance, int __1) { if(__1!=0) return; UiRuntime.Safe("key-icon",delegate(UiRuntime r){ if(r.StartPrompt!=null) r.StartPrompt.KeyboardIconCommitted(__instance); }); }
 /// <summary>
 /// Only assignments of true to icon_active_ are forwarded.
 /// </summary>
 static void PadIcon(textKeyIconCtrl.KeyIcon __instance, bool __0) { if(!__0) return; UiRuntime.Safe("pad-icon",delegate(UiRuntime r){ if(r.StartPrompt!=null) r.StartPrompt.PadIconCommitted(__instance); }); }
 static void LoadingRequested(loadingCtrl __instance, loadingCtrl.Type __0) { UiRuntime.Safe("loading-request",delegate(UiRuntime r){ if(r.Loading!=null) r.Loading.Requested(__instance,__0); }); }
 /// <summary>
 /// The trace line is written even when no loading component exists.
 /// </summary>
 static void LoadingVisible(loadingCtrl __instance, bool __0) { UiRuntime.Safe("loading-visible",delegate(UiRuntime r){ if(r.Loading!=null) r.Loading.Visible(__instance,__0); r.Trace("loading-visible","active="+__0); }); }
 /// <summary>
 /// The three page hooks share one Pages.Call path and differ only in the tag: "call", "return", or
 /// "flag=" with the bool, for example "flag=True".
 /// </summary>
 internal static void PageBefore(object __instance, MethodBase __originalMethod) { UiRuntime.Safe("page-call",delegate(UiRuntime r){ if(r.Pages!=null) r.Pages.Call(__instance,__originalMethod,"call"); }); }
 internal static void PageAfter(object __instance, MethodBase __originalMethod) { UiRuntime.Safe("page-return",delegate(UiRuntime r){ if(r.Pages!=null) r.Pages.Call(__instance,__originalMethod,"return"); }); }
 internal static void PageFlag(object __instance, bool __0, MethodBase __originalMethod) { UiRuntime.Safe("page-flag",delegate(UiRuntime r){ if(r.Pages!=null) r.Pages.Call(__instance,__originalMethod,"flag="+__0); }); }
 internal static void SceneRequest(titleCtrlRoot __instance,titleCtrlRoot.SceneType __0) { UiRuntime.Safe("scene-request",delegate(UiRuntime r){ if(r.Pages!=null) r.Pages.SceneRequest(__instance,__0); }); }
 static IEnumerable<CodeInstruction> FocusTranspiler(IEnumerable<CodeInstruction> original) {
  // Exactly one stfld of current_cursor_idx_ must exist, because the focus call is injected after
  // every matching store. With zero or two stores it throws, and the patch is not installed.
  List<CodeInstruction> list=new List<CodeInstruction>(original); FieldInfo field=UiResources.Field(typeof(titleSelectPlate),"current_cursor_idx_"); int count=0; foreach(CodeInstruction c in list) if(c.opcode==OpCodes.Stfld && Equals(c.operand,field)) count++; if(count!=1) throw new InvalidOperationException("Expected exactly one native focus commit.");
  // Before the store it looks for ldfld current_cursor_idx_, ldarg.1, beq or beq.s whose label
  // sits on an instruction after the store. That means an unchanged index jumps past the commit,
  // so CursorCommitted fires only on a real change. The loop stops at i+2<commit so the branch
  // itself lies before the store.
  int commit=list.FindIndex(c=>c.opcode==OpCodes.Stfld && Equals(c.operand,field)); bool guarded=false; for(int i=0;i+2<commit;i++) if(list[i].opcode==OpCodes.Ldfld && Equals(list[i].operand,field) && list[i+1].opcode==OpCodes.Ldarg_1 && (list[i+2].opcode==OpCodes.Beq || list[i+2].opcode==OpCodes.Beq_S) && list[i+2].operand is Label) { Label skip=(Label)list[i+2].operand; for(int j=commit+1;j<list.Count;j++) if(list[j].labels.Contains(skip)) guarded=true; } if(!guarded) throw new InvalidOperationException("Native unchanged-index branch no longer skips the commit."); UiRuntime.Safe("title-focus-il",delegate(UiRuntime r) { r.Trace("title_focus_il_verified","conditionalStoreCount="+count+" guarded="+guarded); });
  // Each instruction is passed through unchanged. After the store it pushes this (the plate) and
  // argument 1 (the index) and calls CursorCommitted, which leaves the stack balanced.
  MethodInfo committed=typeof(NativeHooks).GetMethod("CursorCommitted",Flags); foreach(CodeInstruction c in list) { yield return c; if(c.opcode==OpCodes.Stfld && Equals(c.operand,field)) { yield return new CodeInstruction(OpCodes.Ldarg_0); yield return new CodeInstruction(OpCodes.Ldarg_1); yield return new CodeInstruction(OpCodes.Call,committed); } }
 }
 static IEnumerable<CodeInstruction> ShownTranspiler(IEnumerable<CodeInstruction> original,MethodBase __originalMethod) {
  List<CodeInstruction> list=new List<CodeInstruction>(original); MethodInfo alpha=AccessTools.Method(typeof(titleSelectPlate),"setAlpha",new Type[]{typeof(float)});
  // Inside the iterator, ldarg.0 is the iterator object, and its "$this" field holds the
  // titleSelectPlate that started the coroutine. The injected calls load the plate through it.
  FieldInfo owner=UiResources.Field(__originalMethod.DeclaringType,"$this"); int count=0;
  // setAlpha is matched whether it is emitted as call or callvirt.
  foreach(CodeInstruction c in list) if((c.opcode==OpCodes.Call || c.opcode==OpCodes.Callvirt) && Equals(c.operand,alpha)) count++;
  if(count!=1) throw new InvalidOperationException("Expected exactly one native entry-animation completion.");
  int commit=list.FindIndex(c=>(c.opcode==OpCodes.Call || c.opcode==OpCodes.Callvirt) && Equals(c.operand,alpha));
  // The instruction just before the single setAlpha call must be ldc.r4 1.0. For example,
  // setAlpha(0.5f) would throw here, so Shown is tied only to reaching full opacity. commit<=0
  // also rejects a call with no preceding instruction.
  if(commit<=0 || list[commit-1].opcode!=OpCodes.Ldc_R4 || !(list[commit-1].operand is float) || (float)list[commit-1].operand != 1.0f) throw new InvalidOperationException("Entry completion alpha is not the verified native 1.0 commit.");
  // body_active must be set exactly once, or Entered could fire several times or not at all.
  MethodInfo start=AccessTools.PropertySetter(typeof(titleSelectPlate),"body_active");int starts=list.FindAll(c=>(c.opcode==OpCodes.Call || c.opcode==OpCodes.Callvirt) && Equals(c.operand,start)).Count;if(starts!=1) throw new InvalidOperationException("Expected exactly one native entry visibility event.");UiRuntime.Safe("title-shown-il",delegate(UiRuntime r){ r.Trace("title_shown_il_verified","method="+__originalMethod.DeclaringType.FullName+"."+__originalMethod.Name+" alphaCommits="+count+" bodyShows="+starts); });
  MethodInfo entered=typeof(NativeHooks).GetMethod("CursorEntered",Flags),shown=typeof(NativeHooks).GetMethod("CursorShown",Flags);
  // Calls are injected after the original instructions, so Entered follows the body becoming
  // active and Shown follows the final alpha. Each loads the plate from "$this" first.
  foreach(CodeInstruction c in list) { yield return c; if((c.opcode==OpCodes.Call || c.opcode==OpCodes.Callvirt) && Equals(c.operand,start)) { yield return new CodeInstruction(OpCodes.Ldarg_0); yield return new CodeInstruction(OpCodes.Ldfld,owner); yield return new CodeInstruction(OpCodes.Call,entered); } if((c.opcode==OpCodes.Call || c.opcode==OpCodes.Callvirt) && Equals(c.operand,alpha)) { yield return new CodeInstruction(OpCodes.Ldarg_0); yield return new CodeInstruction(OpCodes.Ldfld,owner); yield return new CodeInstruction(OpCodes.Call,shown); } }
 }
}
}
