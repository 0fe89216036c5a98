// Stand-in for the game's key/button icon slots shown inside texts (Assembly-CSharp).
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class textKeyIconCtrl : MonoBehaviour
{
    /// <summary>One icon slot: a keyboard-key sprite; icon_active_ shows or hides it (the pad form of the icon).</summary>
    public partial class KeyIcon
    {
        public AssetBundleSprite icon;
        bool icon_active_value_;

        public bool icon_active_
        {
            get { return icon_active_value_; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                icon_active_value_ = value;
                if (icon != null) icon.active = value;
            }
        }
    }

    /// <summary>Number of slots made when the component wakes.</summary>
    const int SlotCount = 4;

    public KeyIcon[] key_icon;

    void Awake()
    {
        if (key_icon != null && key_icon.Length > 0) return;
        key_icon = new KeyIcon[SlotCount];
        for (int i = 0; i < SlotCount; i++)
        {
            var go = new GameObject("key_icon_" + i);
            go.transform.SetParent(transform, false);
            var renderer = go.AddComponent<SpriteRenderer>();
            go.SetActive(false);
            key_icon[i] = new KeyIcon { icon = new AssetBundleSprite { sprite_renderer_ = renderer } };
        }
    }

    /// <summary>Shows keyboard key <paramref name="key"/> in slot <paramref name="no"/> (sprite "option_list_bg_9_" + KeyCode value).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void iconSet(KeyCode key, int no)
    {
        if (key_icon == null || no < 0 || no >= key_icon.Length) return;
        AssetBundleSprite icon = key_icon[no].icon;
        icon.load("/menu/option/", "option_list_bg_9", false);
        icon.spriteNo((int)key);
        icon.active = true;
    }

    /// <summary>Shows or hides every slot.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void keyIconActiveSet(bool active)
    {
        if (key_icon == null) return;
        foreach (KeyIcon slot in key_icon) if (slot != null && slot.icon != null) slot.icon.active = active;
    }

    /// <summary>The text with room left after it for one key icon.</summary>
    public string changeTextToIconSpase(string text)
    {
        return text + "    ";
    }
}
