// Stand-in for the game's global state holder (Assembly-CSharp): the global work area and the saved agreement data.

public static partial class GSStatic
{
    /// <summary>Game-wide state (language, title, ...).</summary>
    public static GlobalWork global_work_ = new GlobalWork();
    /// <summary>Saved first-start data (terms agreement, last release note seen).</summary>
    public static SummaryLAData summaryla_data = new SummaryLAData();
}
