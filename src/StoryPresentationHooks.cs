/*
 * Hooks game UI controllers with Harmony and forwards what they show to the presentation, story
 * and luminol handlers held by UiRuntime. The install methods find each target by its exact
 * parameter types and throw when it is absent, so a changed game build stops installation instead
 * of leaving hooks quietly missing. Postfixes on coroutine methods wrap the returned enumerator,
 * so a handler fires only after the native coroutine finishes. Transpilers insert calls into
 * iterator MoveNext bodies and check how many insertions they made. Every handler call runs inside
 * UiRuntime.Safe, and presentation calls also catch and report their own exceptions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace Soltaza.Accessibility.Ui
{
    internal static class StoryPresentationHooks
    {
        /// <summary>
        /// Looks up a private static callback of this class by name and wraps it for Patch; a null
        /// name gives null, which Patch treats as an empty slot.
        /// </summary>
        private static HarmonyMethod H(string name)
        {
            return name == null ? null :
                new HarmonyMethod(typeof(StoryPresentationHooks).GetMethod(
                    name,
                    BindingFlags.Static | BindingFlags.NonPublic));
        }

        /// <summary>
        /// DeclaredOnly plus an exact signature keeps inherited members and other overloads from
        /// matching, and abstract methods are rejected because they have no body to patch.
        /// </summary>
        private static MethodInfo Target(Type type, string name, params Type[] signature)
        {
            MethodInfo method = type.GetMethod(name,
                BindingFlags.DeclaredOnly | BindingFlags.Instance |
                BindingFlags.Static | BindingFlags.Public |
                BindingFlags.NonPublic, null,
                signature, null);
            if (method == null || method.IsAbstract)
                throw new MissingMethodException(type.FullName, name);
            return method;
        }

        /// <summary>
        /// Installs the named callback as a postfix only, so it runs after the original method
        /// returns.
        /// </summary>
        private static void After(Harmony h, Type type, string method,
            string callback, params Type[] signature)
        {
            h.Patch(Target(type, method, signature), null, H(callback));
        }

        internal static void InstallEvidence(Harmony h)
        {
            // The callback receives only the second int argument, as __1; the first is ignored.
            After(h, typeof(picePlateCtrl), "entryPice", "EvidenceEntry",
                typeof(int), typeof(int));
            After(h, typeof(picePlateCtrl), "set_body_active", "EvidenceActive",
                typeof(bool));
            After(h, typeof(picePlateCtrl), "CoroutinePice", "Coroutine",
                typeof(float));
        }

        internal static void InstallGuides(Harmony h)
        {
            // Several targets share the Guide callback, which takes no target arguments and reads
            // everything again from the instance.
            After(h, typeof(guideCtrl), "settingSprite", "Guide",
                typeof(guideCtrl.GuideType));
            After(h, typeof(guideCtrl), "setEnables", "Guide", typeof(bool));
            After(h, typeof(guideCtrl), "CoroutineOpen", "Coroutine",
                typeof(guideCtrl.GuideType));
            After(h, typeof(guideCtrl), "CoroutineRotationChange", "Coroutine",
                typeof(guideCtrl.GuideType));
            // The Coroutine wrapper tells this close coroutine apart from the open ones by the
            // method name "CoroutineClose".
            After(h, typeof(guideCtrl), "CoroutineClose", "Coroutine",
                Type.EmptyTypes);
            After(h, typeof(guideCtrl), "Close", "GuideClosed", Type.EmptyTypes);
            After(h, typeof(keyGuideBoard), "setting", "Guide",
                typeof(keyGuideBase.Type), typeof(bool));
            After(h, typeof(keyGuideBoard), "ReLoadGuid", "Guide", Type.EmptyTypes);
            After(h, typeof(recordGuideCtrl), "uniqueGuideSet", "Guide",
                typeof(int));
            After(h, typeof(recordGuideCtrl), "recordGuideSet", "Guide",
                typeof(int));
            After(h, typeof(recordGuideCtrl), "ReLoadGuid", "Guide", Type.EmptyTypes);
            After(h, typeof(keyGuideBoard), "CoroutineOpen", "Coroutine",
                typeof(keyGuideBase.Type));
            After(h, typeof(keyGuideBoard), "CoroutineClose", "Coroutine",
                Type.EmptyTypes);
        }

        internal static void InstallHealth(Harmony h)
        {
            After(h, typeof(lifeGaugeCtrl), "UpdateRest", "HealthUpdated",
                Type.EmptyTypes);
            After(h, typeof(lifeGaugeCtrl), "GaugeMoveMoment", "HealthMoment",
                typeof(bool));
            After(h, typeof(lifeGaugeCtrl), "CoroutineGaugeMove", "Coroutine",
                typeof(bool));
            // ReduceRest's returned enumerator is wrapped so damage begins and ends around its
            // run.
            After(h, typeof(lifeGaugeCtrl), "ReduceRest", "DamageCoroutine",
                Type.EmptyTypes);
            // Both setters go to HealthActive, which reacts only when they are set to false.
            After(h, typeof(lifeGaugeCtrl), "set_body_active", "HealthActive",
                typeof(bool));
            After(h, typeof(lifeGaugeCtrl), "set_gauge_active", "HealthActive",
                typeof(bool));
        }

        internal static void InstallImages(Harmony h)
        {
            After(h, typeof(judgmentCtrl), "SetSprite", "JudgmentStart",
                typeof(int));
            After(h, typeof(judgmentCtrl), "end", "JudgmentEnd", Type.EmptyTypes);
            // These are iterator methods, so EnumeratorMoveNext finds the MoveNext that holds
            // their body, and the transpiler rewrites that rather than the method that only builds
            // the iterator.
            foreach (string name in new[] { "CoroutineJapanese", "CoroutineUSA", "CoroutinePtBr" })
            {
                MethodInfo move = AccessTools.EnumeratorMoveNext(
                    Target(typeof(judgmentCtrl), name, new[] { typeof(int) }));
                h.Patch(move, null, null, H("JudgmentTranspiler"));
            }
            h.Patch(AccessTools.EnumeratorMoveNext(Target(typeof(objMoveCtrl),
                "ObjEtc00B", new[] { typeof(int) })),
                null, null, H("BalloonTranspiler"));
        }

        internal static void InstallState(Harmony h)
        {
            After(h, typeof(messageBoardCtrl), "LoadMsgSet", "StoryRestored",
                Type.EmptyTypes);
            After(h, typeof(messageBoardCtrl), "name_plate", "SpeakerChanged",
                typeof(bool), typeof(int), typeof(int));
            After(h, typeof(messageBoardCtrl), "board", "BoardChanged",
                typeof(bool), typeof(bool));
            // Both textIconSet overloads share one callback; it uses the Text and the int, and the
            // middle key argument is unused.
            After(h, typeof(textKeyIconCtrl), "textIconSet",
                "RenderedKey", typeof(Text), typeof(KeyType), typeof(int));
            After(h, typeof(textKeyIconCtrl), "textIconSet",
                "RenderedKey", typeof(Text), typeof(KeyCode), typeof(int));
        }

        /// <summary>
        /// Skips the action when no presentation handler exists, and reports a handler exception
        /// through ReadFailure under the same source tag instead of letting it escape into the
        /// patched game method.
        /// </summary>
        private static void Safe(string source, Action<StoryPresentationHandler> action)
        {
            UiRuntime.Safe(source, r =>
            {
                if (r.Presentation == null) return;
                try { action(r.Presentation); }
                catch (Exception exception) { r.ReadFailure(source, exception, "read_failed"); }
            });
        }

        private static void EvidenceEntry(picePlateCtrl __instance, int __1)
        { Safe("evidence-entry", p => p.EvidenceEntry(__instance, __1)); }

        /// <summary>
        /// Showing the body reports the evidence as ready but not final (false); once CoroutinePice
        /// completes, Completed reports it again with true.
        /// </summary>
        private static void EvidenceActive(picePlateCtrl __instance, bool __0)
        {
            Safe("evidence-active", p =>
            {
                if (__0) p.EvidenceReady(__instance, false);
                else p.EvidenceHidden(__instance);
            });
        }

        private static void Guide(keyGuideBase __instance)
        {
            Safe("story-guide", p => p.Guide(__instance));
            // Runs in its own UiRuntime.Safe scope, so luminol is told even when there is no
            // presentation handler.
            UiRuntime.Safe("luminol-guide", r =>
            { if (r.Luminol != null) r.Luminol.GuideReady(__instance); });
        }

        private static void GuideClosed(keyGuideBase __instance)
        { Safe("story-guide-close", p => p.GuideClosed(__instance)); }

        private static void HealthUpdated()
        { Safe("health-update", p => p.HealthUpdated()); }

        private static void HealthMoment(bool __0)
        {
            // A true argument announces a health event and false hides it, the same rule Completed
            // applies after the gauge-move coroutine.
            Safe("health-moment", p => {
                if (__0) p.HealthEvent(); else p.HealthHidden();
            });
        }

        /// <summary>
        /// Only hiding is handled here; showing is reported through HealthMoment or the gauge
        /// coroutine.
        /// </summary>
        private static void HealthActive(bool __0)
        { if (!__0) Safe("health-hidden", p => p.HealthHidden()); }

        private static void JudgmentStart(judgmentCtrl __instance, int __0)
        { Safe("judgment-start", p => p.JudgmentStarting(__instance, __0)); }

        private static void JudgmentEnd(judgmentCtrl __instance)
        { Safe("judgment-end", p => p.JudgmentEnded(__instance)); }

        /// <summary>
        /// Called from injected IL rather than by Harmony, so the owner comes from the iterator's
        /// $this field.
        /// </summary>
        private static void JudgmentImpact(judgmentCtrl owner)
        { Safe("judgment-impact", p => p.JudgmentImpact(owner)); }

        private static void BalloonShown(objMoveCtrl owner)
        { Safe("balloon-visible", p => p.BalloonVisible(owner)); }

        private static void StoryRestored(messageBoardCtrl __instance)
        {
            UiRuntime.Safe("story-load-restored", r =>
            { if (r.Story != null) r.Story.Restored(__instance); });
        }

        private static void SpeakerChanged()
        {
            UiRuntime.Safe("speaker-plate", r =>
            { if (r.Story != null) r.Story.ObserveSpeaker(); });
        }

        private static void BoardChanged(bool __0)
        {
            // Only hiding the board clears the speaker; showing it is left to name_plate via
            // SpeakerChanged.
            if (!__0) UiRuntime.Safe("story-board-hidden", r =>
            { if (r.Story != null) r.Story.HideSpeaker(); });
        }

        /// <summary>
        /// __2 is the third textIconSet argument, the int.
        /// </summary>
        private static void RenderedKey(textKeyIconCtrl __instance, Text __0, int __2)
        {
            UiRuntime.Safe("story-rendered-key", r =>
            { if (r.Story != null) r.Story.RenderedKey(__instance, __0, __2); });
        }

        /// <summary>
        /// Swaps the native enumerator for a wrapper, and __args is kept with it so the gauge
        /// coroutine's bool is still available when it finishes.
        /// </summary>
        private static void Coroutine(object __instance, MethodBase __originalMethod,
            object[] __args, ref IEnumerator __result)
        {
            __result = Completed(__result, __instance, __originalMethod.Name, __args);
        }

        /// <summary>
        /// Passes each step through unchanged; the notifications after the loop run only when the
        /// native enumerator runs to its end, so they are skipped if the wrapper is abandoned or
        /// MoveNext throws.
        /// </summary>
        private static IEnumerator Completed(IEnumerator native, object owner, string name, object[] args)
        {
            try { while (native.MoveNext()) yield return native.Current; }
            finally { if (native is IDisposable) ((IDisposable)native).Dispose(); }
            // Dispatch is by the owner's runtime type, checked in this order: evidence plate, key
            // guide, life gauge.
            if (owner is picePlateCtrl)
                Safe("evidence-ready", p => p.EvidenceReady((picePlateCtrl)owner, true));
            else if (owner is keyGuideBase)
            {
                Safe("story-guide-ready", p => {
                    // A CoroutineClose from either guideCtrl or keyGuideBoard counts as a close;
                    // open and rotation coroutines announce the guide again.
                    if (name == "CoroutineClose") p.GuideClosed((keyGuideBase)owner);
                    else p.Guide((keyGuideBase)owner);
                });
                if (name != "CoroutineClose")
                    UiRuntime.Safe("luminol-guide-ready", r => {
                        if (r.Luminol != null) r.Luminol.GuideReady((keyGuideBase)owner);
                    });
            }
            else if (owner is lifeGaugeCtrl)
            {
                // args[0] is the bool given to CoroutineGaugeMove; for example
                // CoroutineGaugeMove(true) ending calls HealthEvent, and empty args are treated as
                // hidden.
                Safe("health-ready", p => { if (args.Length > 0 && (bool)args[0]) p.HealthEvent(); else p.HealthHidden(); });
            }
        }

        private static void DamageCoroutine(ref IEnumerator __result)
        { __result = Damage(__result); }

        /// <summary>
        /// BeginDamage runs on the first MoveNext, not when ReduceRest returns, because an iterator
        /// body starts lazily.
        /// </summary>
        private static IEnumerator Damage(IEnumerator native)
        {
            Safe("health-damage-start", p => p.BeginDamage());
            try { while (native.MoveNext()) yield return native.Current; }
            finally
            {
                if (native is IDisposable) ((IDisposable)native).Dispose();
                // Being in finally, EndDamage runs on completion, on an exception or on Dispose,
                // but not when the enumerator is simply dropped.
                Safe("health-damage-end", p => p.EndDamage());
            }
        }

        /// <summary>
        /// Yields every original instruction and, right after a call to
        /// AssetBundleSprite.set_active whose preceding instruction loads 1 (set_active(true)),
        /// adds a call to BalloonShown with the owning objMoveCtrl.
        /// </summary>
        private static IEnumerable<CodeInstruction> BalloonTranspiler(
            IEnumerable<CodeInstruction> input, MethodBase __originalMethod)
        {
            List<CodeInstruction> code = new List<CodeInstruction>(input);
            // In MoveNext, ldarg.0 is the iterator object, and its $this field holds the
            // controller instance that the inserted calls pass on.
            FieldInfo owner = UiResources.Field(
                __originalMethod.DeclaringType, "$this");
            int count = 0;
            for (int i = 0; i < code.Count; i++)
            {
                CodeInstruction instruction = code[i];
                yield return instruction;
                MethodInfo method = instruction.operand as MethodInfo;
                if ((instruction.opcode == OpCodes.Call ||
                    instruction.opcode == OpCodes.Callvirt) &&
                    method != null &&
                    method.DeclaringType == typeof(AssetBundleSprite) &&
                    method.Name == "set_active" && i > 0 &&
                    code[i - 1].LoadsConstant(1L))
                {
                    count++;
                    // The call comes after the setter, which returns void, so the evaluation stack
                    // is empty again and the three added instructions leave it balanced.
                    yield return new CodeInstruction(OpCodes.Ldarg_0);
                    yield return new CodeInstruction(OpCodes.Ldfld, owner);
                    yield return new CodeInstruction(OpCodes.Call,
                        typeof(StoryPresentationHooks).GetMethod("BalloonShown",
                        BindingFlags.Static | BindingFlags.NonPublic));
                }
            }
            // Exactly one match is required; the check runs only after the whole sequence has been
            // enumerated, so a changed body fails the patch instead of hooking the wrong place.
            if (count != 1) throw new InvalidOperationException(
                "Balloon visibility commit changed: " + count);
        }

        /// <summary>
        /// After each soundCtrl.PlaySE call, adds a call to JudgmentImpact with the owning
        /// judgmentCtrl; every PlaySE call must fit the pattern checked below.
        /// </summary>
        private static IEnumerable<CodeInstruction> JudgmentTranspiler(
            IEnumerable<CodeInstruction> input, MethodBase __originalMethod)
        {
            List<CodeInstruction> code = new List<CodeInstruction>(input);
            FieldInfo owner = UiResources.Field(
                __originalMethod.DeclaringType, "$this");
            int count = 0;
            for (int i = 0; i < code.Count; i++)
            {
                CodeInstruction instruction = code[i];
                yield return instruction;
                MethodInfo method = instruction.operand as MethodInfo;
                if ((instruction.opcode == OpCodes.Call ||
                    instruction.opcode == OpCodes.Callvirt) &&
                    method != null && method.DeclaringType == typeof(soundCtrl) &&
                    method.Name == "PlaySE")
                {
                    // The last two arguments must load the constants 86 and then 1; the index
                    // checks come first so code[i - 1] and code[i - 2] stay in range, and i = 1
                    // throws.
                    if (i < 1 || !code[i - 1].LoadsConstant(1L) || i < 2 ||
                        !code[i - 2].LoadsConstant(86L))
                        throw new InvalidOperationException(
                            "Unexpected judgment audio call pattern.");
                    count++;
                    yield return new CodeInstruction(OpCodes.Ldarg_0);
                    yield return new CodeInstruction(OpCodes.Ldfld, owner);
                    yield return new CodeInstruction(OpCodes.Call,
                        typeof(StoryPresentationHooks).GetMethod("JudgmentImpact",
                        BindingFlags.Static | BindingFlags.NonPublic));
                }
            }
            // Matched on the name of the type that declares the patched MoveNext: a name
            // containing Japanese expects 2 impacts, PtBr 1, and any other name, here the USA
            // coroutine, 3.
            int expected = __originalMethod.DeclaringType.Name.Contains("Japanese") ? 2 :
                __originalMethod.DeclaringType.Name.Contains("PtBr") ? 1 : 3;
            if (count != expected) throw new InvalidOperationException(
                "Judgment impact events changed: " + count + "/" + expected);
        }
    }
}
