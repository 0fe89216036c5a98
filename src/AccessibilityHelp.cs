using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace Soltaza.Accessibility.Ui
{
    /// <summary>
    /// The F1 help panel and the automatic-guide policy. While the panel is open it speaks through
    /// OverlaySay and owns input; BlocksInput stays true for the rest of the frame it closes in, so
    /// the closing key does not reach the game.
    /// </summary>
    internal sealed class AccessibilityHelpHandler : IDisposable
    {
        private readonly UiRuntime _runtime;
        private readonly List<string> _lines = new List<string>();
        private bool _open;
        private int _line, _closedFrame = -1;
        internal AccessibilityHelpHandler(UiRuntime runtime) { _runtime = runtime; }
        internal GuideAnnouncementPolicy Guides { get; } = new GuideAnnouncementPolicy();
        internal bool IsOpen { get { return _open; } }
        internal bool BlocksInput { get { return _open || _closedFrame == Time.frameCount; } }

        /// <summary>
        /// Reads the help of the mode in front: its own help text, the bracket keys where it has a
        /// directional cursor, then the hotkeys and the panel's keys.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void Open()
        {
            if (_open) return;
            _lines.Clear();
            string page = Page();
            string mode = page == null ? "general" : page.Substring(0, page.IndexOf(':') < 0 ? page.Length : page.IndexOf(':'));
            string help = mode == "dying-message" ? _runtime.DyingMessage.Help : mode == "fingerprint" ? _runtime.Fingerprints.Help
                : mode == "video" ? _runtime.VideoTape.Help : _runtime.Messages.Get("help." + mode);
            _lines.Add(_runtime.Messages.Get("help.title"));
            _lines.AddRange(help.Split('\n'));
            if ((mode == "fingerprint" && _runtime.Fingerprints.HasDirectionalCursor) || (mode == "video" && _runtime.VideoTape.HasDirectionalCursor)
                || mode == "luminol" || mode == "science" || mode == "picture-pointing" || mode == "inspect")
                _lines.Add(_runtime.Messages.Get("help.brackets"));
            _lines.Add(_runtime.Messages.Get("help.hotkeys"));
            _lines.Add(_runtime.Messages.Get("help.controls"));
            if (_runtime.VideoTape != null) _runtime.VideoTape.PauseForHelp();
            _open = true;
            _line = 0;
            _runtime.Trace("help_opened", "page=" + page);
            _runtime.Speech.OverlaySay(string.Join("\n", _lines.ToArray()));
        }

        /// <summary>
        /// The panel's own keys: Up and Down read the previous or next line, Escape or F1 closes.
        /// </summary>
        internal void InputFrame()
        {
            if (!_open) return;
            if (Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(KeyCode.F1)) { Close(); return; }
            int move = Input.GetKeyDown(KeyCode.UpArrow) ? -1 : Input.GetKeyDown(KeyCode.DownArrow) ? 1 : 0;
            if (move == 0) return;
            _line = Math.Max(0, Math.Min(_lines.Count - 1, _line + move));
            _runtime.Speech.OverlaySay(_lines[_line]);
        }

        private void Close()
        {
            _open = false;
            _closedFrame = Time.frameCount;
            _runtime.Speech.CancelOverlayPending();
            if (_runtime.VideoTape != null) { _runtime.VideoTape.RestoreAfterHelp(); _runtime.VideoTape.HelpReturned(); }
            _runtime.Trace("help_closed", "frame=" + _closedFrame);
        }

        /// <summary>
        /// The page of the mode in front, in the order F2 repeats them; null in menus and story.
        /// </summary>
        private string Page()
        {
            UiRuntime r = _runtime;
            if (r.DyingMessage != null && r.DyingMessage.Page != null) return r.DyingMessage.Page;
            if (r.VaseShow != null && r.VaseShow.Page != null) return r.VaseShow.Page;
            if (r.SafePassword != null && r.SafePassword.Page != null) return r.SafePassword.Page;
            if (r.VideoTape != null && r.VideoTape.CanRead()) return r.VideoTape.Page;
            if (r.Fingerprints != null && r.Fingerprints.Page != null) return r.Fingerprints.Page;
            if (r.VasePuzzle != null && r.VasePuzzle.Page != null) return r.VasePuzzle.Page;
            if (r.Luminol != null && r.Luminol.Page != null) return r.Luminol.Page;
            if (r.ScientificInvestigation != null && r.ScientificInvestigation.Page != null) return r.ScientificInvestigation.Page;
            if (r.PicturePointing != null && r.PicturePointing.Page != null) return r.PicturePointing.Page;
            return r.Investigation == null ? null : r.Investigation.Page();
        }

        /// <summary>
        /// Returns the guide text to speak, or null when the guide preference or the policy
        /// silences it on this page.
        /// </summary>
        internal string AutomaticGuide(keyGuideBase guide, string text)
        {
            string owner = guide == null ? "guide" : guide.GetType().Name + ":" + guide.GetInstanceID();
            return Guides.Announce(Page() ?? "general", owner, text, _runtime.Speech.Preferences.Guides) ? text : null;
        }

        internal string AutomaticHint(string id, string text)
        {
            return Guides.Announce(Page() ?? "general", id, text, _runtime.Speech.Preferences.Guides) ? text : null;
        }

        /// <summary>
        /// A hidden guide leaves the page, so its text is announced again when it shows.
        /// </summary>
        internal void GuideHidden(keyGuideBase guide) { Guides.Leave(); }

        public void Dispose()
        {
            if (_open) Close();
            Guides.Leave();
            _lines.Clear();
        }
    }

    /// <summary>
    /// Installs the settings-screen hooks that add the accessibility category, and the help-panel
    /// hooks that hold the game's input back while the panel owns it.
    /// </summary>
    internal static class AccessibilityHooks
    {
        private const BindingFlags Flags = BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;

        internal static void InstallSettings(Harmony harmony)
        {
            Patch(harmony, AccessTools.Method(typeof(optionCtrl), "Open", Type.EmptyTypes), "SettingsOpening", "SettingsOpened");
            Patch(harmony, AccessTools.Method(typeof(optionCategoryItem), "Init", Type.EmptyTypes), "CategoryInit", null);
            Patch(harmony, AccessTools.Method(typeof(optionCtrl), "SetOptionType", new Type[] { typeof(optionCtrl.OptionType) }), null, "LayoutChanged");
            Patch(harmony, AccessTools.Method(typeof(optionCtrl), "SetText", Type.EmptyTypes), "ItemDescription", null);
            Patch(harmony, AccessTools.Method(typeof(optionCtrl), "SetTextCat", Type.EmptyTypes), "CategoryDescription", null);
        }

        internal static void InstallHelp(Harmony harmony)
        {
            int count = 0;
            foreach (MethodInfo method in typeof(padCtrl).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                if (method.Name == "GetKey" || method.Name == "GetKeyDown") { Patch(harmony, method, "HoldInput", null); count++; }
            if (count == 0) throw new MissingMethodException("padCtrl", "GetKey");
        }

        private static void Patch(Harmony harmony, MethodBase original, string prefix, string postfix)
        {
            if (original == null) throw new MissingMethodException("Accessibility hook target is missing.");
            harmony.Patch(original, prefix: H(prefix), postfix: H(postfix));
        }

        private static HarmonyMethod H(string name)
        {
            if (name == null) return null;
            MethodInfo m = typeof(AccessibilityHooks).GetMethod(name, Flags); if (m == null) throw new MissingMethodException(name); return new HarmonyMethod(m);
        }

        // Ensure runs after the native tables are filled and before Open builds the visible lists.
        private static void SettingsOpening(optionCtrl __instance) { UiRuntime.Safe("accessibility-settings", r => r.NativeSettings.Ensure(__instance)); }
        private static void SettingsOpened(optionCtrl __instance) { UiRuntime.Safe("accessibility-settings", r => r.Batch.OptionsEntered(__instance)); }
        private static bool CategoryInit(optionCategoryItem __instance)
        {
            UiRuntime runtime = UiRuntime.Current;
            if (runtime == null || !runtime.NativeSettings.IsCategory(__instance.category)) return true;
            UiRuntime.Safe("accessibility-settings", r => r.NativeSettings.InitCategory(__instance));
            return false;
        }
        private static void LayoutChanged(optionCtrl __instance, optionCtrl.OptionType __0) { UiRuntime.Safe("accessibility-settings", r => r.NativeSettings.Layout(__instance, __0)); }
        private static bool ItemDescription(optionCtrl __instance)
        {
            int id = NativeFields.Number(__instance, "current_num_") + NativeFields.Number(__instance, "begin_num_");
            if (UiRuntime.Current == null || id < NativeAccessibilitySettings.FirstItem) return true;
            UiRuntime.Safe("accessibility-settings", r => r.NativeSettings.Description(__instance, false, id));
            return false;
        }
        private static bool CategoryDescription(optionCtrl __instance)
        {
            UiRuntime runtime = UiRuntime.Current;
            if (runtime == null || !runtime.NativeSettings.IsCategory((optionCtrl.Category)NativeFields.Get(__instance, "current_cat"))) return true;
            UiRuntime.Safe("accessibility-settings", r => r.NativeSettings.Description(__instance, true, NativeAccessibilitySettings.CategoryId));
            return false;
        }
        private static bool HoldInput(ref bool __result)
        {
            UiRuntime runtime = UiRuntime.Current;
            if (runtime == null || runtime.Assistance == null || !runtime.Assistance.BlocksInput) return true;
            __result = false;
            return false;
        }
    }
}
