// Stand-in for the game's base class of on-screen key guides (Assembly-CSharp): touch activation and icon rows.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public partial class keyGuideBase : MonoBehaviour
{
    /// <summary>Makes the touch areas of the shown icons respond (the guide is ready for input).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ActiveTouch()
    {
        foreach (GuideIcon icon in guide_list_)
            if (icon != null && icon.touch_ != null) icon.touch_.enabled = icon.active;
    }

    /// <summary>
    /// Adds a shown icon for <paramref name="key"/> with description <paramref name="description"/> under body_:
    /// the keyboard key sprite ("/menu/option/" option_list_bg_9), or the pad button sprite
    /// ("/menu/common/" symbol_xbox) while keyguid_pad_.
    /// </summary>
    public GuideIcon AddGuideIcon(KeyType key, string description)
    {
        if (body_ == null)
        {
            body_ = new GameObject("body");
            body_.transform.SetParent(transform, false);
        }
        GameObject root = new GameObject("guide_" + guide_list_.Count);
        root.transform.SetParent(body_.transform, false);
        GameObject sprite = new GameObject("icon");
        sprite.transform.SetParent(root.transform, false);
        GameObject label = new GameObject("text");
        label.transform.SetParent(root.transform, false);
        GuideIcon icon = new GuideIcon
        {
            active = true,
            sprite_ = new AssetBundleSprite { sprite_renderer_ = sprite.AddComponent<SpriteRenderer>() },
            touch_ = root.AddComponent<Collider>(),
            text_ = label.AddComponent<Text>(),
        };
        if (keyguid_pad_)
        {
            icon.sprite_.load("/menu/common/", "symbol_xbox", false);
            icon.sprite_.spriteNo(GuideIcon.GetKeyPadSpriteNum(key));
        }
        else
        {
            icon.sprite_.load("/menu/option/", "option_list_bg_9", false);
            icon.sprite_.spriteNo(GuideIcon.GetKeyCodeSpriteNum(padCtrl.instance != null ? padCtrl.instance.GetKeyCode(key) : KeyCode.None));
        }
        icon.text_.text = description;
        guide_list_.Add(icon);
        return icon;
    }
}
