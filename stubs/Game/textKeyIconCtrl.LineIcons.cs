// Stand-in for the game's key/button icon slots shown inside texts (Assembly-CSharp): icons placed in a line of text.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public partial class textKeyIconCtrl : MonoBehaviour
{
    /// <summary>
    /// Shows the key bound to input <paramref name="type"/> in slot <paramref name="no"/>, over the spacing at the end of
    /// <paramref name="text"/>: the pad button ("/menu/common/" symbol_xbox) while keyguid_pad_.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void textIconSet(Text text, KeyType type, int no)
    {
        if (keyGuideBase.keyguid_pad_)
        {
            key_icon[no].icon.load("/menu/common/", "symbol_xbox", false);
            key_icon[no].icon.spriteNo(keyGuideBase.GuideIcon.GetKeyPadSpriteNum(type));
        }
        else iconSet(padCtrl.instance != null ? padCtrl.instance.GetKeyCode(type) : KeyCode.None, no);
        key_icon[no].icon_active_ = true;
    }

    /// <summary>Shows keyboard key <paramref name="key"/> in slot <paramref name="no"/>, over the spacing at the end of <paramref name="text"/>.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void textIconSet(Text text, KeyCode key, int no)
    {
        iconSet(key, no);
        key_icon[no].icon_active_ = true;
    }

    /// <summary>The text with room left after it for one pad button icon.</summary>
    public string changeTextToButtonIconSpace(string text)
    {
        return text + "    ";
    }
}
