// Stand-in for the game's saved first-start data (Assembly-CSharp): GSStatic.summaryla_data.

public partial class SummaryLAData
{
    /// <summary>Whether the terms of service were agreed to.</summary>
    public bool isAgreedPrivacyPolicy = true;
    /// <summary>Release note version last shown.</summary>
    public int releaseNoteVersion = 1;
}
