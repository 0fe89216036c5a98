// Stand-in for the game's court record key guide (Assembly-CSharp): the button hints of the record list.
using System.Runtime.CompilerServices;

public partial class recordGuideCtrl : keyGuideBase
{
    /// <summary>Hints of a note with detail pages (type unused by the stand-in).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void uniqueGuideSet(int type)
    {
        StandInGuide.Set(this, new[] { "Examine", "Back" }, new[] { KeyType.OK, KeyType.Cancel });
        active = true;
    }

    /// <summary>Hints of record list type (0 profiles, 1 evidence).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void recordGuideSet(int type)
    {
        StandInGuide.Set(this, new[] { type == 0 ? "Evidence" : "Profiles", "Back" }, new[] { KeyType.MOVE_U, KeyType.Cancel });
        active = true;
    }

    /// <summary>Refreshes the icons (keyboard or pad form); the stand-in shows keyboard keys only.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReLoadGuid()
    {
        foreach (GuideIcon icon in guide_list_) if (icon.sprite_ != null) icon.sprite_.active = icon.active;
    }
}
