// Stand-in for the game's title-screen key guide (Assembly-CSharp).
using System.Runtime.CompilerServices;

public partial class titleGuideCtrl : keyGuideBase
{
    /// <summary>Shows the title guide: OK decides, Cancel goes back.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void guideIconSet()
    {
        StandInGuide.Set(this, new[] { "Decide", "Back" }, new[] { KeyType.OK, KeyType.Cancel });
        active = true;
    }
}
