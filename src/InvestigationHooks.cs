/*
 * Connects the game's investigation screens to the accessibility layer through Harmony patches.
 * InstallMenus and InstallInspection attach prefixes, postfixes and IL transpilers to game methods
 * and to coroutine MoveNext bodies. Each small hook forwards its event to r.Investigation through
 * UiRuntime.Safe when that object exists. The inspection hit test is also copied into HitAt by a
 * reverse patch, so any point can be queried; RememberQuery passes the found region back to
 * QueryAt through the static _queryData. Each transpiler counts its matches and throws when the
 * count is not the expected one, so a changed game method makes the Patch call fail instead of
 * rewriting the wrong instruction.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace Soltaza.Accessibility.Ui
{
    internal static class InvestigationHooks
    {
        /// <summary>
        /// Serves both game lookups and lookups of the hooks in this class, so private, public,
        /// static and instance members are all found.
        /// </summary>
        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// Resolves an overload by its exact parameter types; with no types given it picks the
        /// parameterless overload. A missing method throws MissingMethodException, so a renamed
        /// game method stops installation there instead of handing Harmony a null target.
        /// </summary>
        private static MethodInfo M(Type type, string name, params Type[] args)
        {
            MethodInfo method = type.GetMethod(name, Flags, null, args, null);
            if (method == null) throw new MissingMethodException(type.FullName, name);
            return method;
        }

        /// <summary>
        /// Looks up a hook in this class by name alone, so each hook named here must have only one
        /// overload.
        /// </summary>
        private static MethodInfo MByName(string name)
        {
            return typeof(InvestigationHooks).GetMethod(name, Flags);
        }

        /// <summary>
        /// Harmony fills hook parameters by name: __instance, __result, __state, and __0 or __1 for
        /// arguments by position.
        /// </summary>
        private static void After(Harmony h, Type type, string method, string hook, params Type[] args)
        {
            h.Patch(M(type, method, args), postfix: new HarmonyMethod(MByName(hook)));
        }

        private static void Before(Harmony h, Type type, string method, string hook, params Type[] args)
        {
            h.Patch(M(type, method, args), prefix: new HarmonyMethod(MByName(hook)));
        }

        /// <summary>
        /// The last two patches rewrite the MoveNext of the CoroutinePlay iterators, because the
        /// coroutine body runs there; InputReadyTranspiler adds the input-ready call.
        /// </summary>
        internal static void InstallMenus(Harmony h)
        {
            After(h, typeof(tanteiMenu), "UpdateCursorPos", "MenuChanged");
            Before(h, typeof(tanteiMenu), "stop", "MenuClosed");
            Before(h, typeof(tanteiMenu), "close", "MenuClosed");
            After(h, typeof(moveCtrl), "move_set_thumbnail_image", "MoveChanged");
            Before(h, typeof(moveCtrl), "stop", "MoveClosed");
            // Only setRead's first int reaches ReadMark; the two bools select the overload but are
            // not passed on.
            After(h, typeof(selectPlateCtrl), "setRead", "ReadMark", typeof(int), typeof(bool), typeof(bool));
            After(h, typeof(selectPlateCtrl), "entryCursor", "TopicsReady", typeof(int), typeof(selectPlateCtrl.FromEntryRequest));
            // Both a MessageSystem reset and advCtrl.end are reported as the same world reset.
            Before(h, typeof(MessageSystem), "Reset", "WorldReset", typeof(bool));
            Before(h, typeof(advCtrl), "end", "WorldReset");
            var enterMenu = M(typeof(tanteiMenu), "CoroutinePlay", typeof(int));
            h.Patch(AccessTools.EnumeratorMoveNext(enterMenu), transpiler: new HarmonyMethod(MByName(nameof(InputReadyTranspiler))));
            var enterMove = M(typeof(moveCtrl), "CoroutinePlay", typeof(int), typeof(int));
            h.Patch(AccessTools.EnumeratorMoveNext(enterMove), transpiler: new HarmonyMethod(MByName(nameof(InputReadyTranspiler))));
        }

        internal static void InstallInspection(Harmony h)
        {
            // Builds HitAt as a copy of finger_pos_check rewritten by HitCoordinates, so the copy
            // reads x and y from HitAt's arguments instead of the live cursor; argument 0 stays
            // the bool flag.
            Harmony.ReversePatch(
                M(typeof(SubWindow_Inspect), "finger_pos_check", typeof(bool)),
                new HarmonyMethod(MByName(nameof(HitAt))),
                MByName(nameof(HitCoordinates)));

            // InspectExitTranspiler below rewrites this same MoveNext again; Harmony chains both
            // transpilers, and each counts only its own matches.
            var inspect = M(typeof(inspectCtrl), "CoroutinePlay");
            h.Patch(AccessTools.EnumeratorMoveNext(inspect), transpiler: new HarmonyMethod(MByName(nameof(InputReadyTranspiler))));
            After(h, typeof(inspectCtrl), "Set_InspectCursor", "CursorCommitted");
            var hitTest = M(typeof(SubWindow_Inspect), "finger_pos_check", typeof(bool));
            // The real hit test gets CaptureRegions, which reports each region it reads, and
            // NativeHit, which reports the returned value; both act only when the bool argument is
            // true.
            h.Patch(hitTest,
                postfix: new HarmonyMethod(MByName(nameof(NativeHit))),
                transpiler: new HarmonyMethod(MByName(nameof(CaptureRegions))));
            // The prefix and postfix share a bool through Harmony's __state, so a change is
            // reported only when Set actually changes what GSFlag.Check returns.
            h.Patch(M(typeof(GSFlag), "Set", typeof(uint), typeof(uint), typeof(uint)),
                prefix: new HarmonyMethod(MByName(nameof(FlagStarting))),
                postfix: new HarmonyMethod(MByName(nameof(FlagCommitted))));
            Before(h, typeof(inspectCtrl), "Set_InspectCursor", "CursorStarting");
            var inspectExit = M(typeof(inspectCtrl), "CoroutinePlay");
            h.Patch(AccessTools.EnumeratorMoveNext(inspectExit),
                transpiler: new HarmonyMethod(MByName(nameof(InspectExitTranspiler))));
            // Only set_active(false) counts as a close; set_active(true) does nothing here.
            After(h, typeof(inspectCtrl), "set_active", "InspectActive", typeof(bool));
            Before(h, typeof(inspectCtrl), "stop", "InspectClosed");
            Before(h, typeof(inspectCtrl), "end", "InspectClosed");
            After(h, typeof(bgCtrl), "SetSeal", "VisualChanged", typeof(int), typeof(bool));
            var slider = M(typeof(bgCtrl), "CoroutineSlider");
            h.Patch(AccessTools.EnumeratorMoveNext(slider),
                transpiler: new HarmonyMethod(MByName(nameof(SliderFinished))));
        }

        private static readonly MethodInfo Refresh = typeof(inspectCtrl).GetMethod(
            "Set_InspectCursor", BindingFlags.NonPublic | BindingFlags.Instance);

        /// <summary>
        /// InstallInspection's ReversePatch replaces this throwing body with the rewritten hit
        /// test; NoInlining keeps callers such as QueryAt from inlining the placeholder.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static uint HitAt(bool inspectCheck, float x, float y) { throw new NotSupportedException("Native hit-test reverse patch is not installed."); }
        /// <summary>
        /// RememberQuery writes this from inside HitAt and QueryAt reads it right after, so each
        /// query must finish before the next one starts.
        /// </summary>
        private static INSPECT_DATA _queryData;
        /// <summary>
        /// Clears _queryData, runs the copied hit test with inspectCheck true, then takes the last
        /// region whose message the copy read. A point over a region leaves that INSPECT_DATA in
        /// region; a point over nothing leaves region null.
        /// </summary>
        internal static uint QueryAt(float x, float y, out INSPECT_DATA region)
        {
            _queryData = null;
            uint result = HitAt(true, x, y);
            region = _queryData;
            return result;
        }
        /// <summary>
        /// Calls the private Set_InspectCursor by reflection; because that method is patched,
        /// CursorStarting and CursorCommitted run as well.
        /// </summary>
        internal static void RefreshCursor(inspectCtrl owner)
        {
            Refresh.Invoke(owner, null);
        }

        private static void RememberQuery(INSPECT_DATA data)
        {
            _queryData = data;
        }

        /// <summary>
        /// Gets the region just loaded and the hit test's bool argument from IL that CaptureRegions
        /// inserts; regions met during calls with false are not reported.
        /// </summary>
        private static void RememberNative(INSPECT_DATA data, bool inspectCheck)
        {
            if (inspectCheck)
            {
                UiRuntime.Safe("investigation-native-region", r =>
                {
                    if (r.Investigation != null) r.Investigation.NativeRegion(data);
                });
            }
        }

        /// <summary>
        /// Inserts dup, ldarg.0 and call RememberNative before every load of INSPECT_DATA.message.
        /// Trace: the stack [data] becomes [data, data], then [data, data, flag]; RememberNative
        /// takes two values and leaves [data] for the original ldfld, so the method's stack is
        /// unchanged.
        /// </summary>
        private static IEnumerable<CodeInstruction> CaptureRegions(IEnumerable<CodeInstruction> instructions)
        {
            var field = typeof(INSPECT_DATA).GetField("message");
            int matches = 0;
            foreach (var instruction in instructions)
            {
                if (instruction.opcode == OpCodes.Ldfld && Equals(instruction.operand, field))
                {
                    matches++;
                    // The dup takes over the ldfld's labels and exception blocks, so branches to
                    // this point also run the inserted calls; the ldfld's own copies are cleared
                    // so no label is defined twice.
                    yield return new CodeInstruction(OpCodes.Dup)
                    {
                        labels = new System.Collections.Generic.List<Label>(instruction.labels),
                        blocks = new System.Collections.Generic.List<ExceptionBlock>(instruction.blocks)
                    };
                    instruction.labels.Clear();
                    instruction.blocks.Clear();
                    yield return new CodeInstruction(OpCodes.Ldarg_0);
                    yield return new CodeInstruction(OpCodes.Call, MByName(nameof(RememberNative)));
                }
                yield return instruction;
            }
            // Throws after the whole body is enumerated if no message load was found, which makes
            // the Patch call fail.
            if (matches == 0) throw new InvalidOperationException("Native hit test no longer returns an investigation region.");
        }

        /// <summary>
        /// Transpiler for the HitAt copy. Each pair "call inspectCtrl.get_instance; call get_pos_x"
        /// (or get_pos_y) becomes a single ldarg.1 (or ldarg.2). Both forms push one float, so the
        /// stack shape is kept. Labels and blocks of both removed instructions move to the new one,
        /// and i++ skips the second. Loads of INSPECT_DATA.message get dup plus call RememberQuery,
        /// which leaves the region on the stack for the ldfld.
        /// </summary>
        private static IEnumerable<CodeInstruction> HitCoordinates(IEnumerable<CodeInstruction> instructions)
        {
            var source = new System.Collections.Generic.List<CodeInstruction>(instructions);
            var instanceMethod = M(typeof(inspectCtrl), "get_instance");
            int xMatches = 0;
            int yMatches = 0;
            for (int i = 0; i < source.Count; i++)
            {
                if (i + 1 < source.Count && source[i].Calls(instanceMethod))
                {
                    bool x = source[i + 1].Calls(M(typeof(inspectCtrl), "get_pos_x"));
                    bool y = source[i + 1].Calls(M(typeof(inspectCtrl), "get_pos_y"));
                    if (x || y)
                    {
                        var query = new CodeInstruction(x ? OpCodes.Ldarg_1 : OpCodes.Ldarg_2);
                        query.labels.AddRange(source[i].labels);
                        query.labels.AddRange(source[i + 1].labels);
                        query.blocks.AddRange(source[i].blocks);
                        query.blocks.AddRange(source[i + 1].blocks);
                        if (x) xMatches++; else yMatches++;
                        yield return query;
                        i++;
                        continue;
                    }
                }
                var field = typeof(INSPECT_DATA).GetField("message");
                if (source[i].opcode == OpCodes.Ldfld && Equals(source[i].operand, field))
                {
                    var data = new CodeInstruction(OpCodes.Dup);
                    data.labels.AddRange(source[i].labels);
                    source[i].labels.Clear();
                    data.blocks.AddRange(source[i].blocks);
                    source[i].blocks.Clear();
                    yield return data;
                    yield return new CodeInstruction(OpCodes.Call, MByName(nameof(RememberQuery)));
                }
                yield return source[i];
            }
            // Exactly one x read and one y read must be replaced; counts of 1/0 would mean the
            // copy still reads the live y, so installation stops.
            if (xMatches != 1 || yMatches != 1)
                throw new InvalidOperationException("Native hit-test coordinates changed: " + xMatches + "/" + yMatches);
        }

        /// <summary>
        /// Shared by the menu, move and inspect coroutines. Right after the stfld that stores the
        /// result of systemCtrl.get_key_wait, it appends ldarg.0, ldfld $this and call InputReady,
        /// which leaves the stack as it was. The instruction after get_key_wait must be a stfld,
        /// the iterator must have a $this field, and the body must have exactly one such place, or
        /// it throws.
        /// </summary>
        private static IEnumerable<CodeInstruction> InputReadyTranspiler(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            var source = new System.Collections.Generic.List<CodeInstruction>(instructions);
            var keyWait = M(typeof(systemCtrl), "get_key_wait");
            // $this on the iterator object holds the coroutine's owner; InputReady dispatches on
            // that owner's type.
            var owner = AccessTools.Field(__originalMethod.DeclaringType, "$this");
            int matches = 0;
            for (int i = 0; i < source.Count; i++)
            {
                yield return source[i];
                if (i == 0 || !source[i - 1].Calls(keyWait)) continue;
                if (source[i].opcode != OpCodes.Stfld || owner == null)
                    throw new InvalidOperationException("Native input-entry store changed.");
                matches++;
                yield return new CodeInstruction(OpCodes.Ldarg_0);
                yield return new CodeInstruction(OpCodes.Ldfld, owner);
                yield return new CodeInstruction(OpCodes.Call, MByName(nameof(InputReady)));
            }
            if (matches != 1) throw new InvalidOperationException("Native input entry is not unique: " + matches);
        }

        /// <summary>
        /// Matches "ldc.i4.1; stfld select_animation_playing_" in the inspect coroutine and calls
        /// InspectClosed with the owner right after that store. previous tracks only original
        /// instructions, and exactly one match is required.
        /// </summary>
        private static IEnumerable<CodeInstruction> InspectExitTranspiler(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            var owner = UiResources.Field(__originalMethod.DeclaringType, "$this");
            var field = UiResources.Field(typeof(inspectCtrl), "select_animation_playing_");
            int seen = 0;
            CodeInstruction previous = null;
            foreach (var instruction in instructions)
            {
                yield return instruction;
                if (instruction.opcode == OpCodes.Stfld
                    && Equals(instruction.operand, field)
                    && previous != null
                    && previous.opcode == OpCodes.Ldc_I4_1)
                {
                    seen++;
                    yield return new CodeInstruction(OpCodes.Ldarg_0);
                    yield return new CodeInstruction(OpCodes.Ldfld, owner);
                    yield return new CodeInstruction(OpCodes.Call, MByName(nameof(InspectClosed)));
                }
                previous = instruction;
            }
            if (seen != 1) throw new InvalidOperationException("Native inspection input-exit commit changed: " + seen);
        }

        /// <summary>
        /// Uses the same pattern on bgCtrl's slider coroutine: after "ldc.i4.0; stfld is_slider_"
        /// it calls SideReady, which takes no arguments, so nothing is loaded first.
        /// </summary>
        private static IEnumerable<CodeInstruction> SliderFinished(IEnumerable<CodeInstruction> instructions)
        {
            var isSlider = UiResources.Field(typeof(bgCtrl), "is_slider_");
            int seen = 0;
            CodeInstruction previous = null;
            foreach (var instruction in instructions)
            {
                yield return instruction;
                if (instruction.opcode == OpCodes.Stfld
                    && Equals(instruction.operand, isSlider)
                    && previous != null
                    && previous.opcode == OpCodes.Ldc_I4_0)
                {
                    seen++;
                    yield return new CodeInstruction(OpCodes.Call, MByName(nameof(SideReady)));
                }
                previous = instruction;
            }
            if (seen != 1) throw new InvalidOperationException("Native slide completion changed: " + seen);
        }

        /// <summary>
        /// Each hook below passes its own label and a callback to UiRuntime.Safe; the callback does
        /// nothing when r.Investigation is null.
        /// </summary>
        private static void MenuChanged(tanteiMenu __instance)
        {
            UiRuntime.Safe("investigation-menu", r => { if (r.Investigation != null) r.Investigation.MenuChanged(__instance); });
        }

        private static void MenuClosed(tanteiMenu __instance)
        {
            UiRuntime.Safe("investigation-menu-close", r => { if (r.Investigation != null) r.Investigation.MenuClosed(__instance); });
        }

        private static void MoveChanged(moveCtrl __instance)
        {
            UiRuntime.Safe("investigation-move", r => { if (r.Investigation != null) r.Investigation.MoveChanged(__instance); });
        }

        private static void MoveClosed(moveCtrl __instance)
        {
            UiRuntime.Safe("investigation-move-close", r => { if (r.Investigation != null) r.Investigation.MoveClosed(__instance); });
        }
        private static void ReadMark(selectPlateCtrl __instance, int __0)
        {
            UiRuntime.Safe("investigation-talk-mark", r =>
            {
                if (r.Investigation != null) r.Investigation.ReadMark(__instance, __0);
            });
        }

        /// <summary>
        /// __1 is entryCursor's second argument, the FromEntryRequest; the int argument is not
        /// passed on.
        /// </summary>
        private static void TopicsReady(selectPlateCtrl __instance,
            selectPlateCtrl.FromEntryRequest __1)
        {
            UiRuntime.Safe("investigation-talk-entry", r =>
            {
                if (r.Investigation != null) r.Investigation.TopicsReady(__instance, __1);
            });
        }
        /// <summary>
        /// Takes no parameters, so the same method serves as the prefix for both
        /// MessageSystem.Reset(bool) and advCtrl.end.
        /// </summary>
        private static void WorldReset()
        {
            UiRuntime.Safe("investigation-world-reset", r => { if (r.Investigation != null) r.Investigation.Reset(); });
        }

        /// <summary>
        /// __result is the uint that finger_pos_check returned; like RememberNative, this reports
        /// only calls whose bool argument is true.
        /// </summary>
        private static void NativeHit(bool __0, uint __result)
        {
            if (__0) UiRuntime.Safe("investigation-native-hit", r => { if (r.Investigation != null) r.Investigation.NativeHit(__result); });
        }

        /// <summary>
        /// Reads the flag from the first two of Set's three arguments before the write happens.
        /// </summary>
        private static void FlagStarting(uint __0, uint __1, out bool __state)
        {
            __state = GSFlag.Check(__0, __1);
        }

        /// <summary>
        /// For example, if Check returns false before Set and true after, StateChanged runs; a Set
        /// that leaves Check unchanged reports nothing.
        /// </summary>
        private static void FlagCommitted(uint __0, uint __1, bool __state)
        {
            if (GSFlag.Check(__0, __1) != __state)
                UiRuntime.Safe("investigation-flag", r => { if (r.Investigation != null) r.Investigation.StateChanged(); });
        }

        private static void CursorStarting(inspectCtrl __instance)
        {
            UiRuntime.Safe("investigation-cursor-start", r => { if (r.Investigation != null) r.Investigation.CursorStarting(__instance); });
        }

        private static void CursorCommitted(inspectCtrl __instance)
        {
            UiRuntime.Safe("investigation-cursor", r => { if (r.Investigation != null) r.Investigation.CursorCommitted(__instance); });
        }

        /// <summary>
        /// Reached from the stop and end prefixes, from set_active(false), and from the point
        /// InspectExitTranspiler marks, so the receiver may get it more than once for one screen.
        /// </summary>
        private static void InspectClosed(inspectCtrl __instance)
        {
            UiRuntime.Safe("investigation-inspect-close", r => { if (r.Investigation != null) r.Investigation.InspectClosed(__instance); });
        }

        private static void InspectActive(inspectCtrl __instance, bool __0)
        {
            if (!__0) InspectClosed(__instance);
        }

        /// <summary>
        /// Receives the coroutine owner as an object from rewritten IL; owners other than the three
        /// listed types are ignored.
        /// </summary>
        private static void InputReady(object owner)
        {
            UiRuntime.Safe("investigation-input-ready", r =>
            {
                if (r.Investigation == null) return;
                if (owner is tanteiMenu) r.Investigation.MenuReady((tanteiMenu)owner);
                else if (owner is moveCtrl) r.Investigation.MoveReady((moveCtrl)owner);
                else if (owner is inspectCtrl) r.Investigation.InspectReady((inspectCtrl)owner);
            });
        }
        private static void VisualChanged()
        {
            UiRuntime.Safe("investigation-visual", r => { if (r.Investigation != null) r.Investigation.VisualChanged(); });
        }
        /// <summary>
        /// Runs from bgCtrl's slider coroutine right after is_slider_ is set to false.
        /// </summary>
        private static void SideReady()
        {
            UiRuntime.Safe("investigation-side", r => { if (r.Investigation != null) r.Investigation.SideReady(); });
        }
    }
}
