// Stand-in for the game's settings screen (Assembly-CSharp): nine category tabs, 38 settings rows and a description panel,
// all built in code when the component wakes; arrows, OK and Cancel move through it while it is open.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public partial class optionCtrl : MonoBehaviour
{
    public enum Category { GAME, TEXT, SOUND, DISPLAY, KEYBOARD, CONTROLLER, LANGUAGE, STORY, OTHER }

    /// <summary>Absolute settings rows (index into option_item_).</summary>
    public enum OptionItem
    {
        OPTION_00, OPTION_01, OPTION_02, OPTION_03, OPTION_04, OPTION_05, OPTION_06, OPTION_07, OPTION_08, OPTION_09,
        OPTION_10, OPTION_11, OPTION_12, OPTION_13, OPTION_14, OPTION_15, OPTION_16, OPTION_17, OPTION_18, OPTION_19,
        OPTION_20, OPTION_21, OPTION_22, OPTION_23, OPTION_24, OPTION_25, OPTION_26, OPTION_27, OPTION_28, OPTION_29,
        OPTION_30, OPTION_31, OPTION_32, OPTION_33, OPTION_34, OPTION_35, OPTION_36, OPTION_37,
    }

    /// <summary>Row layout: Normal, or Small (tighter rows).</summary>
    public enum OptionType { Normal, Small }

    /// <summary>Whether the cursor is on the category tabs or on the rows of one category.</summary>
    public enum OptionMenuState { CATEGORY, OPTION }

    /// <summary>Number of native rows; row 34 is the story row.</summary>
    public const int ItemCount = 38;
    const int StoryItem = 34;

    public static optionCtrl instance;

    /// <summary>Categories shown, in tab order; one list per screen variant (the stand-in has one).</summary>
    static Category[][] useCats =
    {
        new[] { Category.GAME, Category.TEXT, Category.SOUND, Category.DISPLAY, Category.KEYBOARD, Category.CONTROLLER, Category.LANGUAGE, Category.STORY, Category.OTHER },
    };

    /// <summary>Row c: first and last absolute row of category c.</summary>
    OptionItem[,] cat2optionItemRange =
    {
        { OptionItem.OPTION_00, OptionItem.OPTION_04 }, { OptionItem.OPTION_05, OptionItem.OPTION_09 },
        { OptionItem.OPTION_10, OptionItem.OPTION_14 }, { OptionItem.OPTION_15, OptionItem.OPTION_19 },
        { OptionItem.OPTION_20, OptionItem.OPTION_24 }, { OptionItem.OPTION_25, OptionItem.OPTION_29 },
        { OptionItem.OPTION_30, OptionItem.OPTION_33 }, { OptionItem.OPTION_34, OptionItem.OPTION_35 },
        { OptionItem.OPTION_36, OptionItem.OPTION_37 },
    };

    /// <summary>Description table of each absolute row.</summary>
    TextDataCtrl.OptionTextID[] option_description_;
    /// <summary>Description table of each category.</summary>
    TextDataCtrl.OptionTextID[] option_category_description_;

    public List<optionCategoryItem> categoryItem = new List<optionCategoryItem>();
    public List<optionItem> option_item_ = new List<optionItem>();
    /// <summary>Rows of the current category, in screen order.</summary>
    List<optionItem> available_option_ = new List<optionItem>();
    /// <summary>Description panel lines.</summary>
    List<Text> title_back_text_ = new List<Text>();
    textKeyIconCtrl key_icon_;
    /// <summary>The yes/no confirmation list (hidden unless a row asks for confirmation).</summary>
    titleSelectPlate confirmation_select_;
    /// <summary>Key guide shown with the screen.</summary>
    public keyGuideBase key_guide;

    Category current_cat;
    int current_num_;
    int begin_num_;
    OptionMenuState menuState_ = OptionMenuState.CATEGORY;
    OptionType option_type_ = OptionType.Normal;
    bool key_pad_;
    bool is_open_value_;
    GameObject body_;
    Transform option_list_;

    /// <summary>Whether the settings screen is shown.</summary>
    public bool is_open
    {
        get { return is_open_value_; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        set { is_open_value_ = value; }
    }

    void Awake()
    {
        instance = this;
        if (body_ == null) Build();
    }

    /// <summary>Builds the tabs, the 38 rows, the description panel, the key icons and the confirmation list.</summary>
    void Build()
    {
        body_ = Child(transform, "body");
        Transform mask = Child(body_.transform, "category_mask").transform;
        for (int c = 0; c <= (int)Category.OTHER; c++)
        {
            var tab = new GameObject("category_" + c, typeof(optionCategoryItem));
            tab.transform.SetParent(mask, false);
            optionCategoryItem item = tab.GetComponent<optionCategoryItem>();
            item.Build((Category)c);
            categoryItem.Add(item);
        }
        option_list_ = Child(body_.transform, "option_list").transform;
        option_description_ = new TextDataCtrl.OptionTextID[ItemCount];
        for (int i = 0; i < ItemCount; i++)
        {
            option_description_[i] = TextDataCtrl.OptionTextID.OPTION_00 + i;
            option_item_.Add(NewRow(i));
        }
        option_category_description_ = new TextDataCtrl.OptionTextID[(int)Category.OTHER + 1];
        for (int c = 0; c < option_category_description_.Length; c++) option_category_description_[c] = TextDataCtrl.OptionTextID.CATEGORY_0 + c;
        GameObject panel = Child(body_.transform, "title_back");
        for (int i = 0; i < 2; i++)
        {
            Text line = NewText(panel.transform, "title_back_text_" + i, "");
            line.rectTransform.anchoredPosition = new Vector2(0f, -40f * i);
            title_back_text_.Add(line);
        }
        var icons = new GameObject("key_icon", typeof(textKeyIconCtrl));
        icons.transform.SetParent(panel.transform, false);
        key_icon_ = icons.GetComponent<textKeyIconCtrl>();
        var confirmation = new GameObject("confirmation_select", typeof(titleSelectPlate));
        confirmation.transform.SetParent(body_.transform, false);
        confirmation_select_ = confirmation.GetComponent<titleSelectPlate>();
        BuildGuide();
        body_.SetActive(false);
    }

    static GameObject Child(Transform parent, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        return go;
    }

    static Text NewText(Transform parent, string name, string value)
    {
        var go = new GameObject(name, typeof(Text));
        go.transform.SetParent(parent, false);
        Text text = go.GetComponent<Text>();
        text.text = value;
        return text;
    }

    /// <summary>One row: the component on the row object, a body_ child holding the title and a value text, and a touch area.</summary>
    optionItem NewRow(int index)
    {
        var row = new GameObject("option_" + index);
        row.transform.SetParent(option_list_, false);
        optionItem item = index == StoryItem ? row.AddComponent<optionStory>() : AddRow(row, index);
        item.body_ = Child(row.transform, "body");
        item.option_title_ = NewText(item.body_.transform, "option_title", "Setting " + (index + 1));
        NewText(Child(item.body_.transform, "value").transform, "value_text", "On");
        item.select_touch = item.body_.AddComponent<Collider>();
        item.touch_list.Add(item.select_touch);
        optionStory story = item as optionStory;
        if (story != null)
        {
            for (int i = 0; i < 2; i++)
            {
                Text line = NewText(item.body_.transform, "warning_text_" + i, i == 0 ? "Changing this restarts the chapter." : "Press OK to confirm.");
                line.rectTransform.anchoredPosition = new Vector2(0f, -60f - 40f * i);
                line.rectTransform.sizeDelta = new Vector2(600f, 40f);
                story.warning_text.Add(line);
            }
        }
        row.SetActive(false);
        return item;
    }

    /// <summary>Prepares the screen before it opens.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Init()
    {
        if (body_ == null) Build();
        body_.SetActive(true);
    }

    /// <summary>
    /// Opens the screen on the rows of the current category: tabs of useCats are set up (Init) and shown,
    /// the rows come from cat2optionItemRange, the cursor goes to the first row, and its description is written.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Open()
    {
        Init();
        Category[] cats = useCats[0];
        if (System.Array.IndexOf(cats, current_cat) < 0) current_cat = cats[0];
        foreach (optionCategoryItem tab in categoryItem)
        {
            tab.gameObject.SetActive(System.Array.IndexOf(cats, tab.category) >= 0);
            tab.Init();
        }
        SetOptionType(OptionType.Normal);
        ShowCategory(current_cat);
        is_open = true;
        menuState_ = OptionMenuState.OPTION;
        current_num_ = 0;
        begin_num_ = (int)cat2optionItemRange[(int)current_cat, 0];
        SelectItemSet();
        SetText();
    }

    /// <summary>Closes the rows and hides the screen.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Close()
    {
        HideCategory();
        is_open = false;
        if (body_ != null) body_.SetActive(false);
    }

    void HideCategory()
    {
        foreach (optionItem item in available_option_)
        {
            if (item == null) continue;
            item.Close();
            item.gameObject.SetActive(false);
        }
        available_option_.Clear();
    }

    /// <summary>Fills available_option_ with the rows of <paramref name="category"/> and sets each up.</summary>
    void ShowCategory(Category category)
    {
        HideCategory();
        current_cat = category;
        int first = (int)cat2optionItemRange[(int)category, 0], last = (int)cat2optionItemRange[(int)category, 1];
        for (int i = first; i <= last && i < option_item_.Count; i++)
        {
            optionItem item = option_item_[i];
            item.gameObject.SetActive(true);
            available_option_.Add(item);
            item.Init();
        }
    }

    /// <summary>Marks the focused row (SelectEntry) and every other row (SelectExit).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SelectItemSet()
    {
        for (int i = 0; i < available_option_.Count; i++)
        {
            if (i == current_num_) available_option_[i].SelectEntry();
            else available_option_[i].SelectExit();
        }
    }

    /// <summary>Writes the focused row's description (absolute row current_num_ + begin_num_) into the panel.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetText()
    {
        int id = current_num_ + begin_num_;
        WriteDescription(id >= 0 && id < option_description_.Length ? option_description_[id] : (TextDataCtrl.OptionTextID?)null, KeyType.AUTO_MODE);
    }

    /// <summary>Writes the focused category's description into the panel.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetTextCat()
    {
        int id = (int)current_cat;
        WriteDescription(id >= 0 && id < option_category_description_.Length ? option_category_description_[id] : (TextDataCtrl.OptionTextID?)null, KeyType.OK);
    }

    /// <summary>Line i of the table goes to panel line i; a 【】 slot gets room for the key icon of row i.</summary>
    void WriteDescription(TextDataCtrl.OptionTextID? source, KeyType key)
    {
        key_icon_.keyIconActiveSet(false);
        for (int i = 0; i < title_back_text_.Count; i++)
        {
            string line = source.HasValue ? TextDataCtrl.GetText(source.Value, i) : "";
            if (line.Contains("【】"))
            {
                line = line.Replace("【】", key_icon_.changeTextToIconSpase(string.Empty));
                key_icon_.iconSet(padCtrl.instance != null ? padCtrl.instance.GetKeyCode(key) : KeyCode.None, i);
            }
            title_back_text_[i].text = line;
        }
    }

    /// <summary>Switches the row layout.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetOptionType(OptionType type)
    {
        option_type_ = type;
        float step = type == OptionType.Small ? 64f : 72f;
        for (int i = 0; i < option_item_.Count; i++)
            if (option_item_[i] != null) option_item_[i].transform.localPosition = new Vector3(0f, -step * (i % 8), 0f);
    }

    /// <summary>Shows pad button icons in the description.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadKeyIcon_KeyPad()
    {
        key_pad_ = true;
        RefreshDescription();
    }

    /// <summary>Shows keyboard key icons in the description.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadKeyIcon_KeyBoard()
    {
        key_pad_ = false;
        RefreshDescription();
    }

    void RefreshDescription()
    {
        if (!is_open) return;
        if (menuState_ == OptionMenuState.OPTION) SetText(); else SetTextCat();
    }

    /// <summary>
    /// Rows: up/down move, left/right change the value, OK decides, Cancel goes to the tabs.
    /// Tabs: up/down change the category, OK enters its rows, Cancel closes the screen.
    /// </summary>
    void Update()
    {
        padCtrl pad = padCtrl.instance;
        if (!is_open || pad == null) return;
        if (menuState_ == OptionMenuState.OPTION)
        {
            int count = available_option_.Count;
            if (count == 0) return;
            if (pad.GetKeyDown(KeyType.UP)) MoveRow((current_num_ + count - 1) % count);
            else if (pad.GetKeyDown(KeyType.DOWN)) MoveRow((current_num_ + 1) % count);
            else if (pad.GetKeyDown(KeyType.LEFT)) available_option_[current_num_].ChangeValue(-1);
            else if (pad.GetKeyDown(KeyType.RIGHT)) available_option_[current_num_].ChangeValue(1);
            else if (pad.GetKeyDown(KeyType.OK)) available_option_[current_num_].SelectDecision();
            else if (pad.GetKeyDown(KeyType.Cancel))
            {
                menuState_ = OptionMenuState.CATEGORY;
                available_option_[current_num_].SelectExit();
                SelectCategory();
            }
            return;
        }
        Category[] cats = useCats[0];
        int at = System.Array.IndexOf(cats, current_cat);
        if (pad.GetKeyDown(KeyType.UP)) { current_cat = cats[(at + cats.Length - 1) % cats.Length]; SelectCategory(); }
        else if (pad.GetKeyDown(KeyType.DOWN)) { current_cat = cats[(at + 1) % cats.Length]; SelectCategory(); }
        else if (pad.GetKeyDown(KeyType.OK))
        {
            ShowCategory(current_cat);
            menuState_ = OptionMenuState.OPTION;
            current_num_ = 0;
            begin_num_ = (int)cat2optionItemRange[(int)current_cat, 0];
            SelectItemSet();
            SetText();
        }
        else if (pad.GetKeyDown(KeyType.Cancel)) Close();
    }

    void MoveRow(int row)
    {
        current_num_ = row;
        SelectItemSet();
        SetText();
    }

    void SelectCategory()
    {
        foreach (optionCategoryItem tab in categoryItem) tab.setSelect(tab.category == current_cat);
        SetTextCat();
    }
}
