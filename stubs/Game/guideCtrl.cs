// Stand-in for the game's story key guide (Assembly-CSharp): the button hints under the message board.
using System.Collections;
using System.Runtime.CompilerServices;

public partial class guideCtrl : keyGuideBase
{
    /// <summary>Which hint set is shown: the story text's, or none.</summary>
    public enum GuideType { NONE, MESSAGE }

    public GuideType current_guide;
    bool enables_ = true;
    bool open_close_;

    public bool getEnables()
    {
        return enables_;
    }

    /// <summary>True while the guide is sliding in or out.</summary>
    public bool is_open_close_guid()
    {
        return open_close_;
    }

    /// <summary>Shows the hints of type: OK reads on, START opens the court record.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void settingSprite(GuideType type)
    {
        current_guide = type;
        if (type == GuideType.MESSAGE) StandInGuide.Set(this, new[] { "Next", "Court Record" }, new[] { KeyType.OK, KeyType.START });
        else StandInGuide.Set(this, new string[0], new KeyType[0]);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void setEnables(bool enable)
    {
        enables_ = enable;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator CoroutineOpen(GuideType type)
    {
        open_close_ = true;
        settingSprite(type);
        active = true;
        yield return null;
        open_close_ = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator CoroutineRotationChange(GuideType type)
    {
        open_close_ = true;
        yield return null;
        settingSprite(type);
        open_close_ = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator CoroutineClose()
    {
        open_close_ = true;
        yield return null;
        active = false;
        current_guide = GuideType.NONE;
        open_close_ = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Close()
    {
        active = false;
        current_guide = GuideType.NONE;
    }
}
