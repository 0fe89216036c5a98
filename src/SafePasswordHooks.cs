/*
 * Patches the safe-combination mini-game with Harmony so the accessibility layer is told about its
 * lifecycle. Install attaches prefixes, postfixes and IL transpilers to the mini-game, the message
 * system and the adventure controller. Every hook forwards through Safe to the runtime's
 * SafePassword handler and does nothing when that handler is absent. The transpilers insert
 * callbacks right after native flag stores and reroute native key reads through ReadKey. Each one
 * throws when the expected instruction count differs, so a changed game method makes the patch
 * fail instead of being hooked in the wrong place.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine.UI;

namespace Soltaza.Accessibility.Ui
{
    internal static class SafePasswordHooks
    {
        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        /// <summary>
        /// Resolved once during type initialization; if the native key reader cannot be found,
        /// Method throws and the class fails to load, so Install never runs.
        /// </summary>
        private static readonly MethodInfo NativeKey = Method(typeof(padCtrl), "GetKeyDown", typeof(KeyType), typeof(int), typeof(bool), typeof(KeyType));
        /// <summary>
        /// Looks up one exact overload, public or not, by parameter types, and throws
        /// MissingMethodException instead of returning null, so every patch target and injected
        /// callback is checked when it is resolved.
        /// </summary>
        private static MethodInfo Method(Type type, string name, params Type[] args)
        {
            var m = type.GetMethod(name, Flags, null, args, null);
            if (m == null) throw new MissingMethodException(type.FullName, name);
            return m;
        }
        /// <summary>
        /// Wraps a hook method of this class, found by name, for Harmony; each name passed here
        /// must match one of the private static methods below.
        /// </summary>
        private static HarmonyMethod H(string name)
        {
            return new HarmonyMethod(typeof(SafePasswordHooks).GetMethod(name, Flags));
        }
        internal static void Install(Harmony harmony)
        {
            harmony.Patch(Method(typeof(KinkoMiniGame), "Process"), prefix: H("ProcessAllowed"));
            harmony.Patch(Method(typeof(KinkoMiniGame), "Init"), postfix: H("Started"));
            // Usage boxes, every digit mutation, accepted-only end and message close are commits.
            harmony.Patch(Method(typeof(KinkoMiniGame), "StartAnimUpdate"), transpiler: H("ReadyCommit"));
            harmony.Patch(Method(typeof(KinkoMiniGame), "CursorUpDate"), transpiler: H("InputCommit"));
            harmony.Patch(Method(typeof(KinkoMiniGame), "SetNumber", typeof(int)), prefix: H("NumberBefore"), postfix: H("NumberAfter"));
            harmony.Patch(Method(typeof(KinkoMiniGame), "EndFadeInUpdate"), transpiler: H("EndCommit"));
            harmony.Patch(Method(typeof(MessageSystem), "Reset", typeof(bool)), prefix: H("Closed"));
            harmony.Patch(Method(typeof(advCtrl), "end"), prefix: H("Closed"));
        }

        private static void Safe(string source, Action<SafePasswordHandler> action)
        {
            UiRuntime.Safe(source, r => { if (r.SafePassword != null) action(r.SafePassword); });
        }
        /// <summary>
        /// As a Harmony prefix, returning false skips the native Process for that call. That
        /// happens only when a runtime exists with assistance that blocks input; with no runtime or
        /// no assistance the game runs normally.
        /// </summary>
        private static bool ProcessAllowed()
        {
            var r = UiRuntime.Current;
            return r == null || r.Assistance == null || !r.Assistance.BlocksInput;
        }
        private static void Started(KinkoMiniGame __instance)
        {
            Safe("safe-password-start", p => p.Start(__instance));
        }
        private static void Closed()
        {
            Safe("safe-password-close", p => p.Close());
        }
        private static void Ready(KinkoMiniGame owner)
        {
            Safe("safe-password-ready", p => p.Ready(owner));
        }
        private static void Ended(KinkoMiniGame owner)
        {
            Safe("safe-password-end", p => p.Ended(owner));
        }
        /// <summary>
        /// __state carries a value from this prefix to the postfix of the same SetNumber call; it
        /// stays -1 when no handler exists or the handler call does not complete.
        /// </summary>
        private static void NumberBefore(KinkoMiniGame __instance, out int __state)
        {
            int previous = -1;
            Safe("safe-password-number-before", p => previous = p.BeforeNumber(__instance));
            __state = previous;
        }
        /// <summary>
        /// __0 is the new digit passed to SetNumber, so the handler gets both the new value and the
        /// one captured before the change.
        /// </summary>
        private static void NumberAfter(KinkoMiniGame __instance, int __0, int __state)
        {
            Safe("safe-password-number-after", p => p.NumberCommitted(__instance, __0, __state));
        }
        /// <summary>
        /// Copies the method body and, after each store to the named field, pushes argument 0 (the
        /// instance) and calls the named static callback with it, so the callback sees the field
        /// already updated. Exactly one such store must exist; zero or several throw, which makes
        /// the Harmony patch fail.
        /// </summary>
        private static IEnumerable<CodeInstruction> AfterStore(IEnumerable<CodeInstruction> source,
            string fieldName, string callback)
        {
            var list = new List<CodeInstruction>();
            int injected = 0;
            var target = UiResources.Field(typeof(KinkoMiniGame), fieldName);
            foreach (var ins in source)
            {
                list.Add(ins);
                if (ins.opcode == OpCodes.Stfld && target.Equals(ins.operand))
                {
                    list.Add(new CodeInstruction(OpCodes.Ldarg_0));
                    list.Add(new CodeInstruction(OpCodes.Call,
                        Method(typeof(SafePasswordHooks), callback, typeof(KinkoMiniGame))));
                    injected++;
                }
            }
            if (injected != 1) throw new InvalidOperationException(
                "Native safe password lifecycle commit changed: " + fieldName);
            return list;
        }
        private static IEnumerable<CodeInstruction> ReadyCommit(IEnumerable<CodeInstruction> source)
        {
            return AfterStore(source, "is_answer_", "Ready");
        }
        private static IEnumerable<CodeInstruction> EndCommit(IEnumerable<CodeInstruction> source)
        {
            return AfterStore(source, "is_end_", "Ended");
        }
        private static IEnumerable<CodeInstruction> InputCommit(IEnumerable<CodeInstruction> source)
        {
            var list = new List<CodeInstruction>();
            int replaced = 0;
            foreach (var ins in source)
            {
                // Both call and callvirt forms are matched; the replacement is a static call whose
                // first parameter takes the pad instance already on the stack, so no argument
                // needs reordering.
                if ((ins.opcode == OpCodes.Call || ins.opcode == OpCodes.Callvirt)
                    && NativeKey.Equals(ins.operand))
                {
                    ins.opcode = OpCodes.Call;
                    ins.operand = Method(typeof(SafePasswordHooks), "ReadKey",
                        typeof(padCtrl), typeof(KeyType), typeof(int), typeof(bool), typeof(KeyType));
                    replaced++;
                }
                list.Add(ins);
            }
            // Six message-confirm checks plus three digit checks are the complete native input vocabulary.
            if (replaced != 9) throw new InvalidOperationException("Native safe password input consumers changed.");
            return list;
        }
        /// <summary>
        /// Returns exactly the native result so the mini-game behaves as before; the handler is
        /// notified only when the key reports a press.
        /// </summary>
        private static bool ReadKey(padCtrl pad, KeyType type, int ext, bool debug, KeyType controller)
        {
            bool pressed = pad.GetKeyDown(type, ext, debug, controller);
            if (pressed) Safe("safe-password-input", p => p.InputObserved());
            return pressed;
        }
    }
}
