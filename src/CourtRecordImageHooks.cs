/*
 * Lets the RecordImages and StoryUi services on UiRuntime follow the court record screen by
 * patching its game methods with Harmony. Install registers every hook. Postfixes on coroutine
 * methods swap the returned coroutine for a wrapper that calls the runtime at its start, its end
 * or its normal completion, while two hooks call the runtime directly.
 */
using System;
using System.Collections;
using System.Reflection;
using HarmonyLib;

namespace Soltaza.Accessibility.Ui
{
    internal static class CourtRecordImageHooks
    {
        /// <summary>
        /// Finds one of this class's private static hooks by its name as a string.
        /// </summary>
        private static HarmonyMethod H(string name)
        {
            return new HarmonyMethod(typeof(CourtRecordImageHooks)
                .GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic));
        }

        /// <summary>
        /// DeclaredOnly plus an exact parameter list selects one overload on the type itself, and a
        /// missing target throws instead of reaching Patch as null.
        /// </summary>
        private static MethodInfo M(Type type, string name, params Type[] signature)
        {
            MethodInfo method = type.GetMethod(name,
                BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public,
                null, signature, null);
            if (method == null) throw new MissingMethodException(type.FullName, name);

            return method;
        }

        internal static void Install(Harmony harmony)
        {
            harmony.Patch(M(typeof(recordDetailCtrl), "CoroutineViewDetail", typeof(int)),
                postfix: H("View"));
            harmony.Patch(M(typeof(recordDetailCtrl), "ChengPage", typeof(int)),
                postfix: H("Page"));
            harmony.Patch(M(typeof(keyGuideBoard), "CoroutineOpen", typeof(keyGuideBase.Type)),
                postfix: H("Guide"));
            harmony.Patch(M(typeof(recordListCtrl), "infoLoad"), postfix: H("Hint"));
            // As a prefix, Closing runs before the close coroutine is created.
            harmony.Patch(M(typeof(keyGuideBoard), "CoroutineClose"), prefix: H("Closing"));
        }

        private static void View(recordDetailCtrl __instance, ref IEnumerator __result)
        {
            // The wrapper's body does not run until the caller first advances it, so Starting runs
            // on that first MoveNext, not here.
            __result = ViewLifetime(__result, __instance);
        }

        private static IEnumerator ViewLifetime(IEnumerator native, recordDetailCtrl owner)
        {
            // Stays -1 when RecordImages is null, and is still passed to Ended.
            int generation = -1;
            UiRuntime.Safe("record-image-start", r =>
            {
                if (r.RecordImages != null) generation = r.RecordImages.Starting(owner);
            });
            try
            {
                while (native.MoveNext()) yield return native.Current;
            }
            finally
            {
                // Once the wrapper has started, this finally also runs if it is disposed early, so
                // Ended is reported either way.
                if (native is IDisposable disposable) disposable.Dispose();
                UiRuntime.Safe("record-image-end", r =>
                {
                    if (r.RecordImages != null) r.RecordImages.Ended(owner, generation);
                });
            }
        }

        private static void Page(recordDetailCtrl __instance, int __0,
            ref IEnumerator __result)
        {
            UiRuntime runtime = UiRuntime.Current;
            // Unlike View, the generation is read when ChengPage is called, so Page later receives
            // the value from call time; __0 is Harmony's positional name for the page argument.
            int generation = runtime == null || runtime.RecordImages == null
                ? -1 : runtime.RecordImages.Generation;
            __result = Completed(__result, r =>
            {
                if (r.RecordImages != null)
                    r.RecordImages.Page(__instance, __0, generation);
            });
        }

        private static void Closing(keyGuideBoard __instance)
        {
            UiRuntime.Safe("record-image-closing", r =>
            {
                if (r.RecordImages != null) r.RecordImages.Closing(__instance);
            });
        }


        private static void Guide(keyGuideBoard __instance, ref IEnumerator __result)
        {
            __result = Completed(__result, r =>
            {
                if (r.RecordImages != null) r.RecordImages.Opened(__instance);
            });
        }

        /// <summary>
        /// read runs only when the native coroutine finishes; an early Dispose runs the finally but
        /// skips the line after it.
        /// </summary>
        private static IEnumerator Completed(IEnumerator native, Action<UiRuntime> read)
        {
            try
            {
                while (native.MoveNext()) yield return native.Current;
            }
            finally
            {
                if (native is IDisposable disposable) disposable.Dispose();
            }
            UiRuntime.Safe("record-image-commit", read);
        }

        private static void Hint(recordListCtrl __instance)
        {
            UiRuntime.Safe("record-image-hint", r =>
            {
                if (r.StoryUi != null) r.StoryUi.Record(__instance);
            });
        }
    }
}
