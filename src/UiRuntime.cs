/*
 * Sets up the game's accessibility layer: it binds speech, reads settings, checks the game
 * assembly against an embedded SHA-256 fingerprint, then installs Harmony hook groups one by one,
 * each wrapped so a failing group is rolled back without stopping the rest. Hooks reach the live
 * instance through the static Current and the Safe wrapper, which turn into no-ops once Current is
 * null. Current is set only after the fingerprint matches, and groups install in a fixed order
 * because some depend on handlers made by earlier ones. Dispose reverses the setup: it clears
 * Current, disposes each handler in its own guarded block, then unpatches every installed group.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using HarmonyLib;
using BepInEx.Logging;
using Soltaza.Accessibility.Speech;
using UnityEngine;

namespace Soltaza.Accessibility.Ui
{
    /// <summary>
    /// Owns every accessibility handler and every Harmony group it installs, and releases them in
    /// Dispose.
    /// </summary>
    internal sealed class UiRuntime : IDisposable
    {
        private readonly ManualLogSource _log;
        /// <summary>
        /// Holds only groups whose install action finished without throwing; Dispose unpatches
        /// exactly these.
        /// </summary>
        private readonly List<Harmony> _patches = new List<Harmony>();
        /// <summary>
        /// Number of trace lines written so far; Trace compares it with Settings.TraceBudget.
        /// </summary>
        private int _traceCount;
        /// <summary>
        /// Makes sure the budget-exhausted warning is logged once per runtime, not on every later
        /// Trace call.
        /// </summary>
        private bool _budgetReported;
        /// <summary>
        /// Counts the runtimes started in this process; each group id carries its runtime's number.
        /// </summary>
        private static int _started;
        /// <summary>
        /// Pre-increment makes the first runtime number 1, the second 2, and so on.
        /// </summary>
        private readonly int _number = ++_started;
        /// <summary>
        /// Null until the fingerprint check passes, and null again after this runtime's Dispose;
        /// Safe relies on that to ignore hook calls.
        /// </summary>
        internal static UiRuntime Current { get; private set; }
        internal SpeechOutput Speech { get; private set; }
        internal UiMessages Messages { get; private set; }
        internal UiSettings Settings { get; private set; }
        internal TitleMenuHandler Title { get; private set; }
        internal StartPromptHandler StartPrompt { get; private set; }
        internal LoadingStatusHandler Loading { get; private set; }
        internal DebugPageTrace Pages { get; private set; }
        internal MenuBatch Batch { get; private set; }
        internal AccessibilityHelpHandler Assistance { get; private set; }
        internal NativeAccessibilitySettings NativeSettings { get; private set; }
        internal FirstRunIntroduction Introduction { get; private set; }
        internal StoryPresentationHandler Presentation { get; private set; }
        internal StoryInputHandler StoryInput { get; private set; }
        internal StoryMessagesHandler Story { get; private set; }
        internal StoryUiHandler StoryUi { get; private set; }
        internal CourtRecordImages RecordImages { get; private set; }
        internal InvestigationHandler Investigation { get; private set; }
        internal InvestigationLabels InvestigationNames { get; private set; }
        internal PicturePointingHandler PicturePointing { get; private set; }
        internal PsycheLockHandler PsycheLocks { get; private set; }
        internal ScientificInvestigationHandler ScientificInvestigation { get; private set; }
        internal LuminolHandler Luminol { get; private set; }
        internal VasePuzzleHandler VasePuzzle { get; private set; }
        internal TanchikiHandler Tanchiki { get; private set; }
        internal DyingMessageHandler DyingMessage { get; private set; }
        internal VaseShowHandler VaseShow { get; private set; }
        internal FingerprintHandler Fingerprints { get; private set; }
        internal VideoTapeHandler VideoTape { get; private set; }
        internal SafePasswordHandler SafePassword { get; private set; }

        private UiRuntime(ManualLogSource log, SpeechOutput speech)
        {
            _log = log;
            Speech = speech;
        }

        /// <summary>
        /// Always returns a runtime, even when setup throws. In that case the error is logged and
        /// the partly built runtime is disposed, so Current stays or becomes null and its hooks do
        /// nothing.
        /// </summary>
        internal static UiRuntime Start(ManualLogSource log, SpeechOutput speech, MonoBehaviour host, string directory)
        {
            UiRuntime runtime = new UiRuntime(log, speech);
            try { runtime.Initialize(host, directory); }
            catch (Exception error) { log.LogError("UI initialization failed: " + error); runtime.Dispose(); }
            return runtime;
        }

        /// <summary>
        /// Steps run in order: speech, settings and messages first, then the fingerprint check,
        /// then Current, then the hook groups. If the check throws, Current is never set and no
        /// group installs.
        /// </summary>
        private void Initialize(MonoBehaviour host, string directory)
        {
            Speech.Bind(host);
            Settings = UiSettings.Read(directory);
            Messages = new UiMessages();
            // The embedded value is trimmed so trailing whitespace in the resource cannot break
            // the comparison.
            string fingerprint = UiResources.Embedded("Soltaza.Accessibility.GameAssembly.sha256").Trim();
            string actual;
            using (var stream = System.IO.File.OpenRead(typeof(mainTitleCtrl).Assembly.Location))
            using (var sha256 = System.Security.Cryptography.SHA256.Create())
                actual = BitConverter.ToString(sha256.ComputeHash(stream)).Replace("-", "");
            // Comparison ignores case, so a stored fingerprint in lowercase hex still matches.
            if (!string.Equals(fingerprint, actual, StringComparison.OrdinalIgnoreCase))
                throw new System.IO.InvalidDataException("UI hooks do not match the game assembly fingerprint.");
            // Current is set before any group installs, because handler constructors and hooks may
            // read it during installation.
            Current = this;
            Batch = new MenuBatch(this, host);
            Assistance = new AccessibilityHelpHandler(this);
            NativeSettings = new NativeAccessibilitySettings(this);
            Install("accessibility-settings", AccessibilityHooks.InstallSettings);
            Install("accessibility-help", AccessibilityHooks.InstallHelp);
            Install("guides", BatchHooks.InstallGuides);
            Install("menu-lifetime", BatchHooks.InstallLifetime);
            Install("choices", BatchHooks.InstallChoices);
            Install("options", BatchHooks.InstallOptions);
            Install("cursor-audio-input", CursorFeedbackAudio.Install);
            // Handler creation happens inside the group action, so an exception there is logged
            // and isolated like a hook failure.
            Install("first-run-introduction", delegate(Harmony harmony)
            {
                Introduction = new FirstRunIntroduction(this);
                FirstRunIntroduction.Install(harmony);
            });
            Install("save", BatchHooks.InstallSave);
            Install("gallery", BatchHooks.InstallGallery);
            // This group creates handlers but patches nothing itself; the story-* groups that
            // follow come after it in the same order.
            Install("story-presentation", delegate(Harmony harmony)
            {
                Presentation = new StoryPresentationHandler(this, host);
                StoryInput = new StoryInputHandler(this);
            });
            Install("story-evidence", StoryPresentationHooks.InstallEvidence);
            Install("story-guides", StoryPresentationHooks.InstallGuides);
            Install("story-health", StoryPresentationHooks.InstallHealth);
            Install("story-images", StoryPresentationHooks.InstallImages);
            Install("story-state", StoryPresentationHooks.InstallState);
            Install("story-ui", delegate(Harmony harmony) { StoryUi = new StoryUiHandler(this, host); });
            Install("story-messages", delegate(Harmony harmony)
            {
                Story = new StoryMessagesHandler(this);
                StoryHooks.InstallMessages(harmony);
            });
            Install("story-choices", StoryHooks.InstallChoices);
            Install("story-records", StoryHooks.InstallRecords);
            Install("court-record-images", delegate(Harmony harmony)
            {
                RecordImages = new CourtRecordImages(this);
                CourtRecordImageHooks.Install(harmony);
            });
            Install("story-dialogs", StoryHooks.InstallDialogs);
            // Labels load from the settings directory; a failure here leaves InvestigationNames
            // null without affecting other groups.
            Install("investigation-labels", delegate(Harmony harmony)
            { InvestigationNames = new InvestigationLabels(directory); });
            Install("investigation-menus", delegate(Harmony harmony)
            {
                Investigation = new InvestigationHandler(this);
                InvestigationHooks.InstallMenus(harmony);
            });
            // Depends on investigation-menus having run first. If that group failed before
            // assigning Investigation, this throws, so the cursor hooks are isolated instead of
            // running without a handler.
            Install("investigation-cursor", delegate(Harmony harmony)
            {
                if (Investigation == null) throw new InvalidOperationException("Investigation handler unavailable.");
                InvestigationHooks.InstallInspection(harmony);
                Investigation.InspectionInstalled();
            });
            Install("psyche-locks", delegate(Harmony harmony)
            {
                PsycheLocks = new PsycheLockHandler(this);
                PsycheLockHooks.Install(harmony);
            });
            Install("picture-pointing", delegate(Harmony harmony)
            {
                PicturePointing = new PicturePointingHandler(this);
                PicturePointingHooks.Install(harmony);
            });
            Install("scientific-investigation", delegate(Harmony harmony)
            {
                ScientificInvestigation = new ScientificInvestigationHandler(this);
                ScientificInvestigationHooks.Install(harmony);
                ScientificInvestigation.Installed();
            });
            Install("luminol", delegate(Harmony harmony)
            {
                Luminol = new LuminolHandler(this);
                LuminolHooks.Install(harmony);
            });
            Install("safe-password", delegate(Harmony harmony)
            {
                SafePassword = new SafePasswordHandler(this);
                SafePasswordHooks.Install(harmony);
            });
            Install("video-tape", delegate(Harmony harmony)
            {
                VideoTape = new VideoTapeHandler(this);
                VideoTapeHooks.Install(harmony);
            });
            Install("fingerprint", delegate(Harmony harmony)
            {
                Fingerprints = new FingerprintHandler(this);
                FingerprintHooks.Install(harmony);
            });
            Install("tanchiki", delegate(Harmony harmony)
            {
                Tanchiki = new TanchikiHandler(this);
                TanchikiHooks.Install(harmony);
            });
            Install("dying-message", delegate(Harmony harmony)
            {
                DyingMessage = new DyingMessageHandler(this);
                DyingMessageHooks.Install(harmony);
            });
            Install("vase-show", delegate(Harmony harmony)
            {
                VaseShow = new VaseShowHandler(this);
                VaseShowHooks.Install(harmony);
            });
            Install("vase-puzzle", delegate(Harmony harmony)
            {
                VasePuzzle = new VasePuzzleHandler(this);
                VasePuzzleHooks.Install(harmony);
            });
            // Optional groups are installed last and only when their setting is enabled; when
            // skipped, their handler properties stay null.
            if (Settings.MainMenu) Install("title", delegate(Harmony harmony)
                { Title = new TitleMenuHandler(this); NativeHooks.InstallTitle(harmony); });
            if (Settings.StartPrompt) Install("start", delegate(Harmony harmony)
                { StartPrompt = new StartPromptHandler(this, host); NativeHooks.InstallStart(harmony); });
            if (Settings.LoadingStatus) Install("loading", delegate(Harmony harmony)
                { Loading = new LoadingStatusHandler(this); NativeHooks.InstallLoading(harmony); });
            // Page tracing needs both Debug and TracePages enabled.
            if (Settings.Debug && Settings.TracePages) Install("page-trace", delegate(Harmony harmony)
                { Pages = new DebugPageTrace(this); Pages.Install(harmony); });
            // groups counts only successful groups, so comparing it with the GROUP_INSTALLED lines
            // shows which ones were isolated.
            _log.LogInfo("SOLTAZA_A11Y_UI_INSTALLED groups=" + _patches.Count +
                " debug=" + Settings.Debug + " tracePages=" + Settings.TracePages);
        }

        /// <summary>
        /// Each group gets its own Harmony id, numbered per runtime, so Unpatch removes only that group's
        /// patches, and an older runtime's Dispose leaves a newer runtime's groups in place. A
        /// failing group is unpatched, left out of _patches and logged, and the remaining groups
        /// still install.
        /// </summary>
        private void Install(string name, Action<Harmony> action)
        {
            // Example: runtime number 2 installing "luminol" uses the id
            // soltaza.accessibility.luminol.2.
            Harmony harmony = new Harmony("soltaza.accessibility." + name + "." + _number);
            // The group is added to _patches only after the action returns, so a throwing group is
            // never unpatched a second time by Dispose.
            try { action(harmony); _patches.Add(harmony); _log.LogInfo("SOLTAZA_A11Y_UI_GROUP_INSTALLED group=" + name); }
            catch (Exception error) { try { Unpatch(harmony); } catch (Exception cleanup) { _log.LogError("Failed partial-hook cleanup: " + name + " " + cleanup); } _log.LogError("UI feature isolated after installation failure: " + name + " " + error); }
        }

        /// <summary>
        /// Removes the patches this group owns. UnpatchAll with an id removes every patch that uses the
        /// same hook method, so it would also take a newer runtime's groups.
        /// </summary>
        private static void Unpatch(Harmony harmony)
        {
            // The patched methods are copied into a list first, so unpatching does not change the
            // sequence while it is being enumerated. Each Unpatch passes this group's id, so other
            // owners' patches on the same method stay in place.
            foreach (System.Reflection.MethodBase method in new List<System.Reflection.MethodBase>(harmony.GetPatchedMethods()))
                harmony.Unpatch(method, HarmonyPatchType.All, harmony.Id);
        }

        /// <summary>
        /// Entry point for hook code. It does nothing when no runtime is current, and any exception
        /// from the action is logged with its source and not rethrown to the caller.
        /// </summary>
        internal static void Safe(string source, Action<UiRuntime> action)
        {
            // Reading Current once into a local means a Dispose running partway through still
            // leaves this call one consistent runtime to use.
            UiRuntime runtime = Current;
            if (runtime == null) return;
            try { action(runtime); }
            catch (Exception error) { runtime._log.LogError("Native event failed: " + source + " " + error); }
        }

        /// <summary>
        /// Writes numbered debug events until the budget runs out. Example with TraceBudget 3:
        /// three calls log seq=1, 2 and 3, the fourth logs one warning, and later calls write
        /// nothing.
        /// </summary>
        internal void Trace(string kind, string details)
        {
            // Settings is null when initialization failed before reading it, so tracing is
            // silently skipped then.
            if (Settings == null || !Settings.Debug) return;
            if (_traceCount >= Settings.TraceBudget)
            {
                if (!_budgetReported) { _budgetReported = true; _log.LogWarning("Page/UI debug budget exhausted; assistance remains active."); }
                return;
            }
            _traceCount += 1;
            // Carriage returns and newlines are escaped so each event stays on one log line; a
            // null details would throw here.
            _log.LogInfo("SOLTAZA_A11Y_UI event=" + kind + " seq=" + _traceCount + " utc=" + DateTime.UtcNow.ToString("o") + " " + details.Replace("\r", "\\r").Replace("\n", "\\n"));
        }

        /// <summary>
        /// Logs the failure, then speaks the localized message for messageKey, which defaults to
        /// "read_failed".
        /// </summary>
        internal void ReadFailure(string source, Exception error, string messageKey = "read_failed")
        {
            LogReadFailure(source, error);
            Speech.Say(Messages.Get(messageKey), false);
        }

        /// <summary>
        /// Used on its own where a failure should be logged but not spoken.
        /// </summary>
        internal void LogReadFailure(string source, Exception error)
        {
            _log.LogError("Native UI read failed: " + source + " " + error);
        }

        /// <summary>
        /// Current is cleared only if it still points to this runtime, so disposing an older
        /// runtime does not detach a newer one. Handlers are checked for null because skipped
        /// groups, and groups that failed before assigning them, leave them unset.
        /// </summary>
        public void Dispose()
        {
            if (ReferenceEquals(Current, this)) Current = null;
            // Cursor audio is stopped before any handler is disposed.
            CursorFeedbackAudio.StopAll();
            // These three share one try block, so an exception in one skips the ones after it in
            // this block only.
            try { if (Introduction != null) Introduction.Dispose(); if (Assistance != null) Assistance.Dispose(); if (NativeSettings != null) NativeSettings.Dispose(); }
            catch (Exception error) { _log.LogError("Accessibility UI cleanup failed: " + error); }
            // Also shares a block: a failure disposing Investigation skips Story, StoryUi and
            // RecordImages.
            try {
                if (Investigation != null) Investigation.Dispose();
                if (Story != null) Story.Dispose();
                if (StoryUi != null) StoryUi.Dispose();
                if (RecordImages != null) RecordImages.Dispose();
            }
            catch (Exception error) { _log.LogError("Story request cleanup failed: " + error); }
            // From here on each handler has its own try block, so one failing Dispose does not
            // stop the others from being released.
            try { if (PsycheLocks != null) PsycheLocks.Dispose(); }
            catch (Exception error) { _log.LogError("Psyche-lock cleanup failed: " + error); }
            try { if (SafePassword != null) SafePassword.Dispose(); }
            catch (Exception error) { _log.LogError("Safe password cleanup failed: " + error); }
            try { if (VideoTape != null) VideoTape.Dispose(); }
            catch (Exception error) { _log.LogError("Video tape cleanup failed: " + error); }
            try { if (Fingerprints != null) Fingerprints.Dispose(); }
            catch (Exception error) { _log.LogError("Fingerprint cleanup failed: " + error); }
            try { if (Tanchiki != null) Tanchiki.Dispose(); }
            catch (Exception error) { _log.LogError("Detector cleanup failed: " + error); }
            try { if (DyingMessage != null) DyingMessage.Dispose(); }
            catch (Exception error) { _log.LogError("Dying message cleanup failed: " + error); }
            try { if (VaseShow != null) VaseShow.Dispose(); }
            catch (Exception error) { _log.LogError("Vase show cleanup failed: " + error); }
            try { if (VasePuzzle != null) VasePuzzle.Dispose(); }
            catch (Exception error) { _log.LogError("Vase puzzle cleanup failed: " + error); }
            try { if (Luminol != null) Luminol.Dispose(); }
            catch (Exception error) { _log.LogError("Luminol cleanup failed: " + error); }
            try { if (ScientificInvestigation != null) ScientificInvestigation.Dispose(); }
            catch (Exception error) { _log.LogError("Scientific investigation cleanup failed: " + error); }
            try { if (PicturePointing != null) PicturePointing.Dispose(); }
            catch (Exception error) { _log.LogError("Picture pointing cleanup failed: " + error); }
            try { if (Presentation != null) Presentation.Dispose(); }
            catch (Exception error) { _log.LogError("Story presentation cleanup failed: " + error); }
            try { if (Batch != null) Batch.Dispose(); }
            catch (Exception error) { _log.LogError("Batch request cleanup failed: " + error); }
            try { if (StartPrompt != null) StartPrompt.Dispose(); }
            catch (Exception error) { _log.LogError("Startup request cleanup failed: " + error); }
            try { if (Pages != null) Pages.Dispose(); }
            catch (Exception error) { _log.LogError("Page trace cleanup failed: " + error); }
            // Hooks are removed only after all handlers are disposed. Each group is unpatched
            // under its own id, and a failing group is logged and does not stop the rest.
            foreach (Harmony harmony in _patches)
            {
                try { Unpatch(harmony); }
                catch (Exception error) { _log.LogError("Own hook cleanup failed: " + harmony.Id + " " + error); }
            }
            // Clearing the list keeps a later Dispose call from unpatching the same groups again.
            _patches.Clear();
        }
    }

}
