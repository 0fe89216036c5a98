/*
 * Option sets shared by the accessibility UI.
 */
namespace Soltaza.Accessibility.Ui {
    /// <summary>
    /// In SpeechOutput, ScreenReader speaks immediately and never interrupts.
    /// </summary>
    internal enum InterruptionHandling { ModInput, ScreenReader }
    internal enum FingerprintPhase { None, Select, Dust, Compare, Scan }
    internal enum GuideAnnouncement { Off, OncePerRun, EveryEntry }
}
