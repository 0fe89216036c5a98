// Stand-in for the game's shared key guide board (Assembly-CSharp): the direction keys joined to the first icon.
using System.Collections.Generic;

public partial class keyGuideBoard : keyGuideBase
{
    /// <summary>True when the direction keys are drawn in front of the first icon (picture guides).</summary>
    bool rot_union;
    /// <summary>The direction key sprites drawn in front of the first icon.</summary>
    List<AssetBundleSprite> rot_symbol_list_ = new List<AssetBundleSprite>();
}
