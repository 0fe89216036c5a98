// Stand-in for the settings screen's key guide (Assembly-CSharp).
using System.Runtime.CompilerServices;

public partial class optionKeyGuide : keyGuideBase
{
    /// <summary>Shows the settings guide: OK decides, Cancel goes back.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void guideIconSet()
    {
        guide_list_.Clear();
        if (body_ != null) foreach (UnityEngine.Transform child in body_.transform) UnityEngine.Object.Destroy(child.gameObject);
        AddGuideIcon(KeyType.OK, "Decide");
        AddGuideIcon(KeyType.Cancel, "Back");
        active = true;
    }
}
