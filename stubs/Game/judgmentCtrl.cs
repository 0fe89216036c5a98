// Stand-in for the game's verdict display (Assembly-CSharp): the verdict letters appear with an impact sound.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class judgmentCtrl : MonoBehaviour
{
    public bool body_active;
    public bool result_active;
    /// <summary>One sprite per verdict letter of bundle /GS1/etc/etc014_en (sprite etc014_en_&lt;n&gt;, n = index in Letters).</summary>
    List<AssetBundleSprite> sprite_list_ = new List<AssetBundleSprite>();
    /// <summary>Letters of the first word ("not") and of the second ("guilty").</summary>
    int not_count_;
    int guilty_count_;
    const string Letters = "notguily";

    void Awake()
    {
        string bundle = "etc014" + GSUtility.GetResourceNameLanguage(GSStatic.global_work_ == null ? Language.USA : GSStatic.global_work_.language);
        for (int i = 0; i < 9; i++)
        {
            AssetBundleSprite sprite = StandInSprite.Make(transform, "verdict_" + i, "/GS1/etc/", bundle);
            sprite.active = false;
            sprite_list_.Add(sprite);
        }
    }

    /// <summary>Sets up verdict type (0 not guilty, 1 guilty) and plays it in the language's layout.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetSprite(int type)
    {
        string word = type == 0 ? "notguilty" : "guilty";
        not_count_ = type == 0 ? 3 : 0;
        guilty_count_ = 6;
        for (int i = 0; i < sprite_list_.Count; i++)
        {
            sprite_list_[i].active = false;
            if (i < word.Length) sprite_list_[i].spriteNo(Letters.IndexOf(word[i]));
        }
        body_active = true;
        result_active = false;
        Language language = GSStatic.global_work_ == null ? Language.USA : GSStatic.global_work_.language;
        if (GSUtility.GetLanguageLayoutType(language) == Language.JP) StartCoroutine(CoroutineJapanese(type));
        else if (language == Language.PT_BR) StartCoroutine(CoroutinePtBr(type));
        else StartCoroutine(CoroutineUSA(type));
    }

    /// <summary>Japanese layout: two impacts, one word each.</summary>
    public IEnumerator CoroutineJapanese(int type)
    {
        yield return null;
        result_active = true;
        sprite_list_[0].active = true;
        if (soundCtrl.instance != null) soundCtrl.instance.PlaySE(86, true);
        yield return null;
        sprite_list_[1].active = true;
        if (soundCtrl.instance != null) soundCtrl.instance.PlaySE(86, true);
        yield return null;
    }

    /// <summary>Western layout: "not" then "guilty" (type 0), or the whole verdict at once; a last impact ends it.</summary>
    public IEnumerator CoroutineUSA(int type)
    {
        yield return null;
        result_active = true;
        int first = type == 0 ? not_count_ : not_count_ + guilty_count_;
        for (int i = 0; i < first; i++) sprite_list_[i].active = true;
        if (soundCtrl.instance != null) soundCtrl.instance.PlaySE(86, true);
        yield return null;
        for (int i = first; i < not_count_ + guilty_count_; i++) sprite_list_[i].active = true;
        if (soundCtrl.instance != null) soundCtrl.instance.PlaySE(86, true);
        yield return null;
        if (soundCtrl.instance != null) soundCtrl.instance.PlaySE(86, true);
        yield return null;
    }

    /// <summary>Portuguese layout: the whole verdict with one impact.</summary>
    public IEnumerator CoroutinePtBr(int type)
    {
        yield return null;
        result_active = true;
        for (int i = 0; i < not_count_ + guilty_count_; i++) sprite_list_[i].active = true;
        if (soundCtrl.instance != null) soundCtrl.instance.PlaySE(86, true);
        yield return null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void end()
    {
        body_active = false;
        result_active = false;
        foreach (AssetBundleSprite sprite in sprite_list_) sprite.active = false;
    }
}
