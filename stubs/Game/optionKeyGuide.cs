// Stand-in for the settings screen's key guide (Assembly-CSharp).
using System.Runtime.CompilerServices;

public partial class optionKeyGuide : keyGuideBase
{
    /// <summary>Shows the settings guide: OK decides, Cancel goes back.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void guideIconSet()
    {
        StandInGuide.Set(this, new[] { "Decide", "Back" }, new[] { KeyType.OK, KeyType.Cancel });
        active = true;
    }
}
