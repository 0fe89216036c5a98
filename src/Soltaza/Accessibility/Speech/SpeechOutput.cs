/*
 * Speaks text through a native screen-reader library and can speak a localized startup test line,
 * with the library's expected SHA-256 read from an embedded resource. StartCore runs once from
 * Start: it loads preferences, reads the optional probe file, loads the library and marks speech
 * available. Say, OverlaySay and Review pass text to Submit. Submit either speaks at once or
 * queues the text in an input batch that a per-frame coroutine on the bound host drains. Output is
 * the only place text reaches the native output call, and it fills the review history. Bind must
 * be called before batching can happen, and Dispose stops both output and draining.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Xml;
using BepInEx.Logging;
using Soltaza.Accessibility.Ui;
using UnityEngine;

namespace Soltaza.Accessibility.Speech {
    internal sealed class SpeechOutput : IDisposable {
        private readonly ManualLogSource _log;
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private readonly InputSpeechBatch _batch = new InputSpeechBatch();
        internal readonly SpeechReviewHistory History = new SpeechReviewHistory();
        internal readonly InputSpeechPolicy InputPolicy = new InputSpeechPolicy();
        private NativeTolk _native;
        /// <summary>
        /// _overlayOutput is true only inside OverlaySay. _draining keeps a second Drain coroutine
        /// from starting. _pendingOverlay records whether the latest batched text was queued while
        /// overlay speech was active.
        /// </summary>
        private bool _available, _overlayOutput, _draining, _pendingOverlay, _disposed;
        private MonoBehaviour _host;

        internal double Clock { get { return _clock.Elapsed.TotalMilliseconds; } }
        internal void Bind(MonoBehaviour host) { _host = host; }
        internal AccessibilityPreferences Preferences { get; private set; }
        internal bool Available { get { return _available; } }

        private SpeechOutput(ManualLogSource log) { _log = log; }

        /// <summary>
        /// Start never throws. If StartCore fails, the error is logged and the instance is
        /// disposed, so callers get an object whose Available is false.
        /// </summary>
        internal static SpeechOutput Start(ManualLogSource log, string pluginPath) {
            SpeechOutput output = new SpeechOutput(log);
            try { output.StartCore(Path.GetDirectoryName(pluginPath)); }
            catch (Exception ex) { log.LogError("SOLTAZA_A11Y_SPEECH_START_FAILED " + ex); output.Dispose(); }
            return output;
        }

        private void StartCore(string directory) {
            // If construction with true throws, it is retried with false so the session still has
            // preferences. If that retry also throws, Start disposes the instance.
            try { Preferences = new AccessibilityPreferences(directory, true); }
            catch (Exception ex) {
                _log.LogError("Accessibility preferences invalid; original preserved and session defaults applied: " + ex);
                Preferences = new AccessibilityPreferences(directory, false);
            }
            bool enabled = false;
            string language = null;
            string probePath = Path.Combine(directory, "speech-probe.xml");
            // Without a probe file, enabled stays false and no test line is spoken. A file that
            // exists must have a speechProbe root with a parseable boolean enabled attribute, or
            // startup fails.
            if (File.Exists(probePath)) {
                XmlDocument d = new XmlDocument();
                using (XmlReader r = SafeReader(probePath)) { d.Load(r); }
                XmlElement e = d.DocumentElement;
                if (e == null || e.Name != "speechProbe" || !bool.TryParse(e.GetAttribute("enabled"), out enabled)) {
                    throw new InvalidDataException("Invalid speech probe configuration.");
                }
                language = e.GetAttribute("language");
            }
            string expected;
            using (Stream stream = RequiredResource("Soltaza.Accessibility.Tolk.sha256"))
            using (StreamReader reader = new StreamReader(stream)) { expected = reader.ReadToEnd().Trim(); }
            // 64 is the length of a SHA-256 digest written as hex (32 bytes, two characters each).
            // Any other length aborts startup before the library is touched.
            if (expected.Length != 64) { throw new InvalidDataException("Invalid embedded native identity."); }
            _native = new NativeTolk();
            string dllPath = Path.Combine(directory, "native/x86/Tolk.dll");
            _log.LogInfo("SOLTAZA_A11Y_TOLK_LOAD_REQUEST path=" + dllPath + " expectedSha256=" + expected);
            _native.Initialize(dllPath, expected);
            _log.LogInfo("SOLTAZA_A11Y_TOLK_READY path=" + _native.LoadedPath + " sha256=" + _native.Sha256 +
                         " reader=" + _native.Reader + " hasSpeech=" + _native.HasSpeech +
                         " ownerThread=" + System.Threading.Thread.CurrentThread.ManagedThreadId);
            // A backend without speech counts as a start failure, so Start disposes the instance
            // and Available ends up false.
            if (!_native.HasSpeech) { throw new InvalidOperationException("Selected backend reports no speech capability."); }
            // This is set before the probe test so that Say can run. A later throw still makes
            // Start dispose the instance and reset it.
            _available = true;
            if (!enabled) { _log.LogInfo("Startup speech test disabled; normal speech remains enabled."); return; }
            Dictionary<string, string> messages = ReadMessages();
            string text;
            // The lookup ignores case because ReadMessages builds the dictionary that way. A
            // culture not in the embedded messages aborts startup after the library is already
            // loaded.
            if (!messages.TryGetValue(language, out text)) { throw new InvalidDataException("Unsupported explicit probe language: " + language); }
            bool result = Say(text, false);
            _log.LogInfo("SOLTAZA_A11Y_SPEECH_TEST language=" + language + " languageSource=probe-config interrupt=false apiResult=" + result);
        }

        internal bool Say(string text, bool interrupt = false) {
            // Null, empty and whitespace-only text are all rejected without logging.
            if (string.IsNullOrEmpty(text) || text.Trim().Length == 0) { return false; }
            if (!_available || _native == null) { _log.LogError("Speech unavailable for current native UI event."); return false; }
            UiRuntime runtime = UiRuntime.Current;
            // While the assistance overlay is open, plain Say calls are dropped. Only OverlaySay,
            // which sets _overlayOutput, gets through.
            if (!_overlayOutput && runtime != null && runtime.Assistance != null && runtime.Assistance.IsOpen) { return false; }
            return Submit(text, true);
        }

        /// <summary>
        /// Returns true in the batched path even when nothing has been spoken yet. Only the
        /// immediate path reports the native result. The input serial is consumed on every call, so
        /// the policy sees every submission.
        /// </summary>
        private bool Submit(string text, bool remember) {
            double now = Clock;
            long inputSerial = InputPolicy.Consume(now);
            // In screen-reader mode, or with no host to run the coroutine, any text due from the
            // batch is flushed first and then the new text is spoken at once without interrupting.
            if (Preferences.Interruptions == InterruptionHandling.ScreenReader || _host == null) {
                InputSpeechBatch.Output pending = _batch.Take(now);
                if (pending != null) { Output(pending.Text, false, pending.Remember); }
                return Output(text, false, remember);
            }
            _pendingOverlay = _overlayOutput || (UiRuntime.Current != null && UiRuntime.Current.Assistance != null && UiRuntime.Current.Assistance.IsOpen);
            // Input.anyKey tells the batch whether a key is held right now. Add may hand back text
            // that must be spoken immediately.
            InputSpeechBatch.Output outgoing = _batch.Add(text, remember, inputSerial, now, Input.anyKey);
            if (outgoing != null) { Output(outgoing.Text, outgoing.Interrupt, outgoing.Remember); }
            if (!_draining) { _draining = true; _host.StartCoroutine(Drain()); }
            return true;
        }

        /// <summary>
        /// Checks the batch once per frame until it is empty or the output is disposed. If the UI
        /// runtime disappears, the queued text is dropped.
        /// </summary>
        private IEnumerator Drain() {
            while (!_disposed && _batch.Pending) {
                yield return null;
                if (UiRuntime.Current == null) { _batch.Clear(); break; }
                InputSpeechBatch.Output due = _batch.Due(Clock);
                if (due != null) { Output(due.Text, due.Interrupt, due.Remember); }
            }
            // Resetting the flag here lets the next Submit start a new coroutine.
            _draining = false;
        }

        private bool Output(string text, bool interrupt, bool remember) {
            if (_disposed || !_available || _native == null) { return false; }
            try {
                // The batch's interrupt request is honoured only in ModInput mode. For example,
                // interrupt true under ScreenReader sends false to the library.
                bool apiInterrupt = interrupt && Preferences.Interruptions == InterruptionHandling.ModInput;
                bool ok = _native.Output(text, apiInterrupt);
                // Only lines that were spoken successfully are remembered, so Review never replays
                // failed output.
                if (ok && remember) { History.Add(text); }
                if (!ok) { _log.LogError("Tolk_Output returned false; speech/braille result is not retried."); }
                return ok;
            }
            catch (Exception ex) { _log.LogError("Tolk output failed without retry: " + ex); return false; }
        }

        internal bool OverlaySay(string text) {
            _overlayOutput = true;
            // The finally block restores the flag even if Say throws, so later plain Say calls are
            // blocked again while the overlay is open.
            try { return Say(text, false); }
            finally { _overlayOutput = false; }
        }

        /// <summary>
        /// When overlay text is pending, this clears the whole batch, including any other text
        /// queued with it.
        /// </summary>
        internal void CancelOverlayPending() { if (_pendingOverlay) { _batch.Clear(); _pendingOverlay = false; } }

        internal bool Review(int delta) {
            string text = History.Move(delta);
            // Review skips Say's overlay and empty-text checks. It passes remember false so
            // reviewed lines are not added to the history again.
            return text != null && Submit(text, false);
        }

        private static Dictionary<string, string> ReadMessages() {
            XmlDocument doc = new XmlDocument();
            using (Stream stream = RequiredResource("Soltaza.Accessibility.SpeechProbeMessages.xml"))
            using (XmlReader reader = XmlReader.Create(stream, SafeReaderSettings())) { doc.Load(reader); }
            Dictionary<string, string> messages = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (XmlElement element in doc.SelectNodes("/messages/message")) {
                string culture = element.GetAttribute("culture");
                if (string.IsNullOrEmpty(culture) || string.IsNullOrEmpty(element.InnerText)) {
                    throw new InvalidDataException("Incomplete localized probe message.");
                }
                // A duplicate culture, even one that differs only in case, makes Add throw and
                // aborts startup.
                messages.Add(culture, element.InnerText);
            }
            return messages;
        }

        private static Stream RequiredResource(string name) {
            Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
            if (stream == null) { throw new InvalidDataException("Missing resource: " + name); }
            return stream;
        }

        private static XmlReader SafeReader(string path) {
            return XmlReader.Create(path, SafeReaderSettings());
        }

        private static XmlReaderSettings SafeReaderSettings() {
            // Prohibiting DTDs and using no resolver stops the parsed files from pulling in
            // external entities.
            return new XmlReaderSettings { ProhibitDtd = true, XmlResolver = null };
        }

        /// <summary>
        /// Calling Dispose again is harmless, because _native is already null and the method
        /// returns early. The running Drain loop stops at its next check of _disposed.
        /// </summary>
        public void Dispose() {
            _disposed = true;
            _batch.Clear();
            History.Clear();
            _available = false;
            if (_native == null) { return; }
            // The field is cleared before release, so a release that throws is neither retried nor
            // reachable afterwards.
            NativeTolk native = _native; _native = null;
            try { native.Dispose(); _log.LogInfo("SOLTAZA_A11Y_TOLK_RELEASED"); }
            catch (Exception ex) { _log.LogError("Tolk release failed: " + ex); }
        }
    }
}
