// Stand-in for one hidden bloodstain of the game's luminol minigame (Assembly-CSharp).
using System.Runtime.CompilerServices;

public partial class luminolBloodstain
{
    public BloodstainState state_;
    /// <summary>How often the stain has been sprayed.</summary>
    public int discovery_count_;

    /// <summary>The stain glows where it was sprayed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AppearBlood()
    {
        discovery_count_++;
    }
}
