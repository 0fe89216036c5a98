// Stand-in for the game's court record detail page data (Assembly-CSharp).

public partial class piceDetailData
{
    /// <summary>Background shown behind a detail page that has no picture of its own.</summary>
    public uint bg_id;
}
