/*
 * Patches the native investigation controller with Harmony and forwards its events to the
 * runtime's handler. Install checks that the native hit test exists, then patches input-ready,
 * icon-change and model-change points as postfixes and four teardown points as prefixes. Each hook
 * runs through UiRuntime.Safe and acts only when the runtime has a handler. A missing target
 * throws MissingMethodException and stops patching at that point.
 */
using System;
using System.Reflection;

namespace Soltaza.Accessibility.Ui
{
    internal static class ScientificInvestigationHooks
    {
        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        /// <summary>
        /// The native hit test behind SelectingIndex; Install refuses to patch anything without it.
        /// </summary>
        private static readonly MethodInfo Select = typeof(scienceInvestigationCtrl).GetMethod("GetSelectingCheckIndex", Flags);
        private static HarmonyLib.HarmonyMethod H(string name) { return new HarmonyLib.HarmonyMethod(typeof(ScientificInvestigationHooks).GetMethod(name, Flags)); }
        /// <summary>
        /// Looks up a method by exact parameter types and throws instead of returning null.
        /// </summary>
        private static MethodInfo M(Type type, string name, params Type[] args)
        {
            MethodInfo method = type.GetMethod(name, Flags, null, args, null);
            if (method == null) throw new MissingMethodException(type.FullName, name);
            return method;
        }
        internal static void Install(HarmonyLib.Harmony harmony)
        {
            if (Select == null) throw new MissingMethodException("Native scientific-investigation hit test missing.");
            harmony.Patch(M(typeof(scienceInvestigationCtrl), "StateMainInputCoroutine"), postfix: H("Ready"));
            harmony.Patch(M(typeof(scienceInvestigationCtrl), "ChangeGuideIconSprite"), postfix: H("Committed"));
            harmony.Patch(M(typeof(evidenceObjectManager), "ChangeModel", typeof(string)), postfix: H("ModelChanged"));
            // The teardown hooks are prefixes, so the handler clears its state before the native
            // teardown runs.
            harmony.Patch(M(typeof(scienceInvestigationCtrl), "Close", typeof(bool)), prefix: H("Closed"));
            harmony.Patch(M(typeof(scienceInvestigationCtrl), "Release"), prefix: H("Closed"));
            harmony.Patch(M(typeof(scienceInvestigationCtrl), "end"), prefix: H("Closed"));
            harmony.Patch(M(typeof(advCtrl), "end"), prefix: H("Closed"));
        }
        private static void Safe(string source, Action<ScientificInvestigationHandler> action)
        {
            UiRuntime.Safe(source, r => { if (r.ScientificInvestigation != null) action(r.ScientificInvestigation); });
        }
        private static void Ready(scienceInvestigationCtrl __instance) { Safe("science-ready", h => h.Ready(__instance)); }
        private static void Committed(scienceInvestigationCtrl __instance) { Safe("science-commit", h => h.Committed(__instance)); }
        private static void ModelChanged(evidenceObjectManager __instance) { Safe("science-model", h => h.ModelChanged(__instance)); }
        private static void Closed() { Safe("science-close", h => h.Close()); }
        /// <summary>
        /// Calls the native hit test with no arguments and unboxes the result as an int.
        /// </summary>
        internal static int SelectingIndex(scienceInvestigationCtrl owner) { return (int)Select.Invoke(owner, null); }
    }
}
