// Stand-in for the game's settings category tab (Assembly-CSharp): a background sprite and a label.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public partial class optionCategoryItem : MonoBehaviour
{
    optionCtrl.Category m_Category;
    SpriteRenderer m_Bg;
    AssetBundleSprite m_abBg;
    Text m_Text;
    bool m_Select;

    public optionCtrl.Category category { get { return m_Category; } }

    /// <summary>Sets up a new tab's parts (the settings screen builds its tabs in code).</summary>
    internal void Build(optionCtrl.Category category)
    {
        m_Category = category;
        var bg = new GameObject("bg", typeof(SpriteRenderer));
        bg.transform.SetParent(transform, false);
        m_Bg = bg.GetComponent<SpriteRenderer>();
        var label = new GameObject("text", typeof(Text));
        label.transform.SetParent(transform, false);
        m_Text = label.GetComponent<Text>();
    }

    /// <summary>Loads the tab's background and writes its label from the category name table.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Init()
    {
        m_abBg = new AssetBundleSprite { sprite_renderer_ = m_Bg };
        m_abBg.load("/menu/option/", "option_list_menu_bg", false);
        m_Text.text = TextDataCtrl.GetOptionCategoryName((int)m_Category);
    }

    /// <summary>Marks the tab as focused or not.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void setSelect(bool select)
    {
        m_Select = select;
        if (m_abBg != null) m_abBg.spriteNo(select ? 1 : 0);
    }
}
