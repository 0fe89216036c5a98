// Stand-in for the game's handheld-mode helper (Assembly-CSharp).

public static partial class SummaryLAUtil
{
    /// <summary>The stand-in never runs in handheld mode.</summary>
    public static bool IsSteamDeckMode()
    {
        return false;
    }
}
