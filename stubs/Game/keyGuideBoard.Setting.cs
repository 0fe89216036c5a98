// Stand-in for the game's shared key guide board (Assembly-CSharp): setting a guide without the slide.
using System.Runtime.CompilerServices;

public partial class keyGuideBoard : keyGuideBase
{
    /// <summary>Shows guide <paramref name="type"/> at once (<paramref name="show"/> true) or sets it hidden.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void setting(keyGuideBase.Type type, bool show)
    {
        current_guide = type;
        active = show;
        ReLoadGuid();
    }
}
