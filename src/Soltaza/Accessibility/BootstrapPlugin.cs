/*
 * Starts the accessibility layer inside the game process. On Awake it appends one diagnostic line
 * to a log under the BepInEx root, then creates the speech output and the UI runtime that uses it.
 * Each frame it forwards input to cursor audio and story hotkeys. Quit or destroy tears both down,
 * UI first.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using HarmonyLib;
using Soltaza.Accessibility.Speech;
using Soltaza.Accessibility.Ui;

namespace Soltaza.Accessibility {
    [BepInPlugin("soltaza.accessibility", "SOLTAZA Accessibility", "0.20.3")]
    [BepInProcess("SOLTAZA.exe")]
    public sealed class BootstrapPlugin : BaseUnityPlugin {
        /// <summary>
        /// Written into the bootstrap line so log entries identify the exact build; it differs from
        /// the version string in the plugin attribute.
        /// </summary>
        private const string BuildId = "0.20.3-cursor-boundary.1";
        private SpeechOutput _speech;
        private UiRuntime _ui;
        private void Awake() {
            try {
                // Invariant culture keeps the timestamp and numbers stable whatever the player's
                // locale; pointerBits is 64 in a 64-bit process because IntPtr.Size is 8.
                string line = string.Format(CultureInfo.InvariantCulture,
                    "SOLTAZA_A11Y_BOOTSTRAP utc={0} build={1} pointerBits={2} loader={3} executable={4} plugin={5}",
                    DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture), BuildId, IntPtr.Size * 8,
                    typeof(BaseUnityPlugin).Assembly.GetName().Version, OneLine(Paths.ExecutablePath),
                    OneLine(Assembly.GetExecutingAssembly().Location));
                // Opens in append mode with a UTF-8 encoding that writes no byte order mark, so
                // each launch adds one line to the same file.
                using (StreamWriter writer = new StreamWriter(Path.Combine(Paths.BepInExRootPath, "Soltaza.Accessibility.bootstrap.log"), true, new UTF8Encoding(false))) {
                    writer.WriteLine(line);
                    writer.Flush();
                }
                Logger.LogInfo(line);
            } catch (Exception e) { Logger.LogError("Bootstrap evidence could not be written: " + e); }
            // Runs after the try block, so speech and UI start even when the log line could not be
            // written.
            _speech = SpeechOutput.Start(Logger, Assembly.GetExecutingAssembly().Location);
            _ui = UiRuntime.Start(Logger, _speech, this, Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
        }
        /// <summary>
        /// Safe runs the delegate under the label story-hotkey. Cursor audio sees the frame's input
        /// before story input is dispatched, and dispatch is skipped while StoryInput is null.
        /// </summary>
        private void Update() { UiRuntime.Safe("story-hotkey", delegate(UiRuntime r) { CursorFeedbackAudio.InputFrame(); if (r.StoryInput != null) r.StoryInput.Dispatch(); }); }
        private void OnApplicationFocus(bool focused) { if (!focused) CursorFeedbackAudio.StopAll(); }
        private void OnApplicationQuit() { ShutdownSpeech(); }
        private void OnDestroy() { ShutdownSpeech(); }
        /// <summary>
        /// Both quit and destroy call this, and nulling each field makes the second call do
        /// nothing. The UI is disposed before speech because the UI runtime was given the speech
        /// object.
        /// </summary>
        private void ShutdownSpeech() {
            if (_ui != null) { _ui.Dispose(); _ui = null; }
            if (_speech != null) { _speech.Dispose(); _speech = null; }
        }
        /// <summary>
        /// Escapes carriage returns and newlines so a path cannot split the bootstrap record across
        /// lines.
        /// </summary>
        private static string OneLine(string value) { return value == null ? "<null>" : value.Replace("\r", "\\r").Replace("\n", "\\n"); }
    }
}
