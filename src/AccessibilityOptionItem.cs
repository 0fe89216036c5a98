/*
 * Adds an accessibility page to the game's native options menu through reflection.
 * NativeAccessibilitySettings.Ensure clones the category-8 entry and item 11, and replaces each
 * item clone's optionItem component with an AccessibilityOptionItem carrying the same base fields.
 * It then widens the category-to-item range table and the static per-type category lists so
 * category 9 maps to items 38 to 40. Each AccessibilityOptionItem shows one preference from
 * UiRuntime.Current.Speech.Preferences and cycles it, saving on every change and rolling back if
 * the save throws. Dispose puts the saved tables back, removes the added entries and destroys the
 * clones, and it must run before Ensure is given a different owner.
 */
using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace Soltaza.Accessibility.Ui
{
    // Native settings item. Shows localized label, value and description
    // strings and cycles the accessibility preferences on input.
    public sealed class AccessibilityOptionItem : optionItem
    {
        /// <summary>
        /// Which preference this item edits: 0 is guides, 1 is interruptions, and Label,
        /// Description and Value treat any other value as puzzle adaptation; Ensure assigns 0, 1
        /// and 2 in clone order.
        /// </summary>
        internal int Index;
        Text _value;

        internal Text DescriptionControl { get; private set; }
        internal string Label { get { return UiRuntime.Current.Messages.Get(Index == 0 ? "a11y.guides" : Index == 1 ? "a11y.interruptions" : "a11y.puzzle-adaptation"); } }
        internal string Description { get { return UiRuntime.Current.Messages.Get(Index == 0 ? "a11y.guides-description" : Index == 1 ? "a11y.interruptions-description" : "a11y.puzzle-adaptation-description"); } }
        internal string Value
        {
            get
            {
                AccessibilityPreferences p = UiRuntime.Current.Speech.Preferences;
                // The message key ends with the enum's integer or the bool as 1 or 0, e.g. Guides
                // at 2 reads "a11y.guides-2".
                return UiRuntime.Current.Messages.Get(Index == 0 ? "a11y.guides-" + ((int)p.Guides) : Index == 1 ? "a11y.interruptions-" + ((int)p.Interruptions) : "a11y.puzzle-adaptation-" + (p.PuzzleAdaptation ? 1 : 0));
            }
        }

        /// <summary>
        /// Must run before Init, since Refresh reads Index and both text controls; Ensure calls it
        /// right after adding the component.
        /// </summary>
        internal void Configure(int index, Text value, Text description)
        {
            Index = index; _value = value; DescriptionControl = description;
        }

        public override void Init()
        {
            base.Init();
            // Only the puzzle item has a description control; it stays registered with mainCtrl
            // until Close removes it.
            if (DescriptionControl != null) mainCtrl.instance.addText(DescriptionControl);
            Refresh();
        }

        void Refresh()
        {
            SetText(Label);
            if (_value != null) _value.text = "‹  " + Value + "  ›";
            if (DescriptionControl != null) DescriptionControl.text = Description;
        }

        public override void Close()
        {
            if (DescriptionControl != null) mainCtrl.instance.removeText(DescriptionControl);
            base.Close();
        }

        public override void ChangeValue(int amount)
        {
            // The three current values are captured first so a failed save can restore them all.
            UiRuntime r = UiRuntime.Current; AccessibilityPreferences p = r.Speech.Preferences;
            bool puzzleAdaptation = p.PuzzleAdaptation; GuideAnnouncement guides = p.Guides; InterruptionHandling interruptions = p.Interruptions;
            // Adding the cycle length before the modulo keeps the result non-negative for a step
            // of -1: Guides 0 with amount -1 gives (0 - 1 + 3) % 3 = 2, and Interruptions 1 with
            // amount 1 gives (1 + 1 + 2) % 2 = 0.
            if (Index == 0) p.Guides = (GuideAnnouncement)(((int)p.Guides + amount + 3) % 3);
            else if (Index == 1) p.Interruptions = (InterruptionHandling)(((int)p.Interruptions + amount + 2) % 2);
            // Any odd step, including -1 whose remainder is -1, flips the flag; even steps leave
            // it unchanged.
            if (Index == 2 && amount % 2 != 0) p.PuzzleAdaptation = !p.PuzzleAdaptation;
            try { p.Save(); }
            catch (Exception ex)
            {
                // On a save failure the in-memory preferences go back to their old values, the
                // failure is reported, and the refresh, notifications and sound below are skipped.
                p.Guides = guides; p.Interruptions = interruptions; p.PuzzleAdaptation = puzzleAdaptation;
                r.ReadFailure("accessibility-save", ex, "read_failed"); return;
            }
            // The text is refreshed before the guide assistance, when present, and the batch are
            // told about the new value.
            Refresh(); if (r.Assistance != null) r.Assistance.Guides.ChangedPreference(); r.Batch.OptionValueChanged(this);
            if (soundCtrl.instance != null) soundCtrl.instance.PlaySE(42, true);
        }

        /// <summary>
        /// Confirm and touch both step forward by one, so with only two or three values they wrap
        /// around.
        /// </summary>
        public override bool SelectDecision() { ChangeValue(1); return false; }
        public override void OnTouch(TouchParameter parameter) { ChangeValue(1); }
        /// <summary>
        /// Both hooks only redisplay the stored preferences; neither resets them.
        /// </summary>
        public override void InitValueSet() { Refresh(); }
        public override void DefaultValueSet() { Refresh(); }

        // Selected value text is black, unselected value text white.
        public override void SelectEntry() { base.SelectEntry(); if (_value != null) _value.color = Color.black; }
        public override void SelectExit() { base.SelectExit(); if (_value != null) _value.color = Color.white; }
    }

    // Appends the accessibility category and its three items to the native
    // settings tables, cloning existing panel objects, and restores them on dispose.
    internal sealed class NativeAccessibilitySettings : IDisposable
    {
        /// <summary>
        /// Ensure expects exactly 38 native items, so the three added items take indices 38, 39 and
        /// 40.
        /// </summary>
        internal const int CategoryId = 9, FirstItem = 38;
        readonly UiRuntime _runtime;
        optionCtrl _owner;
        optionCategoryItem _category;
        /// <summary>
        /// Both original tables are kept so Dispose can put them back unchanged.
        /// </summary>
        optionCtrl.Category[][] _originalCats;
        optionCtrl.OptionItem[,] _originalRanges;
        Vector3 _categoryScale;
        /// <summary>
        /// Every cloned GameObject, destroyed together in Dispose.
        /// </summary>
        readonly System.Collections.Generic.List<GameObject> _objects = new System.Collections.Generic.List<GameObject>();
        internal NativeAccessibilitySettings(UiRuntime runtime) { _runtime = runtime; }
        internal bool IsCategory(optionCtrl.Category category) { return category == (optionCtrl.Category)CategoryId; }

        internal void Ensure(optionCtrl owner)
        {
            // Repeated calls for the same owner after a successful append do nothing.
            if (_owner == owner && _category != null) return;
            // A second owner is refused while the first is still held; only Dispose clears _owner.
            if (_owner != null) throw new InvalidOperationException("Native settings instance replaced without cleanup.");
            var categories = (System.Collections.Generic.List<optionCategoryItem>)NativeFields.Get(owner, "categoryItem");
            var items = (System.Collections.Generic.List<optionItem>)NativeFields.Get(owner, "option_item_");
            if (items.Count != FirstItem || categories.Count < 9) throw new InvalidOperationException("Unexpected native settings shape.");
            _owner = owner;
            var template = categories.Find(c => c.category == (optionCtrl.Category)8);
            if (template == null) throw new InvalidOperationException("Native category template missing.");
            var catGo = UnityEngine.Object.Instantiate(template.gameObject, template.transform.parent, false);
            _objects.Add(catGo); catGo.name = "SoltazaAccessibilityCategory"; catGo.transform.SetAsLastSibling();
            _category = catGo.GetComponent<optionCategoryItem>();
            // The clone still carries category 8, so its id is rewritten to 9 for IsCategory and
            // the tables below.
            Set(_category, "m_Category", (optionCtrl.Category)CategoryId);
            categories.Add(_category);
            // The mask scale is saved before Layout changes it, and Dispose restores it.
            _categoryScale = template.transform.parent.localScale;
            var ranges = (optionCtrl.OptionItem[,])NativeFields.Get(owner, "cat2optionItemRange");
            _originalRanges = ranges;
            var newRanges = new optionCtrl.OptionItem[10,2];
            // Array.Copy walks a two-dimensional array in row-major order, so an original with
            // fewer than 10 rows of two lands in the same rows of the larger table.
            Array.Copy(ranges, newRanges, ranges.Length);
            // Row 9 holds 38 and 40, the first and last of the three new items.
            newRanges[CategoryId,0] = (optionCtrl.OptionItem)FirstItem; newRanges[CategoryId,1] = (optionCtrl.OptionItem)(FirstItem + 2);
            Set(owner, "cat2optionItemRange", newRanges);
            _originalCats = (optionCtrl.Category[][])NativeFields.Get(typeof(optionCtrl), "useCats");
            var newCats = new optionCtrl.Category[_originalCats.Length][];
            // Each static category list is copied into an array one longer, with category 9 placed
            // last.
            for (int i = 0; i < newCats.Length; ++i) { newCats[i] = new optionCtrl.Category[_originalCats[i].Length + 1]; Array.Copy(_originalCats[i], newCats[i], _originalCats[i].Length); newCats[i][newCats[i].Length-1] = (optionCtrl.Category)CategoryId; }
            Set(typeof(optionCtrl), "useCats", newCats);
            for (int n = 0; n < 3; ++n)
            {
                var source = items[11];
                var go = UnityEngine.Object.Instantiate(source.gameObject, source.transform.parent, false);
                _objects.Add(go); go.name = "SoltazaAccessibilityOption" + n;
                optionItem clonedItem = go.GetComponent<optionItem>();
                Text sourceTitle = (Text)NativeFields.Get(clonedItem, "option_title_");
                GameObject body = (GameObject)NativeFields.Get(clonedItem, "body_");
                // Hides the body's other children that contain Text, leaving the title and its
                // ancestors, so the source item's own value widgets do not show.
                foreach (Transform child in body.transform) if (child != sourceTitle.transform && !sourceTitle.transform.IsChildOf(child) && child.GetComponentInChildren<Text>() != null) child.gameObject.SetActive(false);
                var option = go.AddComponent<AccessibilityOptionItem>();
                // Copies every field declared on optionItem from the cloned component to the new
                // one, then removes the clone so only AccessibilityOptionItem handles input.
                foreach (FieldInfo field in typeof(optionItem).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) field.SetValue(option, field.GetValue(clonedItem));
                UnityEngine.Object.DestroyImmediate(clonedItem);
                // Touch input is limited to the selection target, dropping the source item's other
                // touch areas.
                option.touch_list.Clear(); if (option.select_touch != null) option.touch_list.Add(option.select_touch);
                var value = UnityEngine.Object.Instantiate(sourceTitle, sourceTitle.transform.parent, false);
                value.name = "AccessibilityValue";
                // The value text is a copy of the title moved 630 units right, 620 wide, centred,
                // with its font capped at 32.
                RectTransform rect = value.rectTransform; rect.anchoredPosition = sourceTitle.rectTransform.anchoredPosition + new Vector2(630f, 0f);
                rect.sizeDelta = new Vector2(620f, sourceTitle.rectTransform.sizeDelta.y); value.alignment = TextAnchor.MiddleCenter; value.fontSize = Math.Min(32, sourceTitle.fontSize);
                value.gameObject.SetActive(true); Text description = null;
                if (n == 2)
                {
                    // The puzzle item's title shrinks to fit, down to size 18, because that label
                    // is long.
                    sourceTitle.resizeTextForBestFit = true; sourceTitle.resizeTextMinSize = 18; sourceTitle.resizeTextMaxSize = sourceTitle.fontSize;
                    // Item 34 must be an optionStory, as its warning texts are the template for
                    // the description.
                    var story = items[34] as optionStory; if (story == null) throw new InvalidOperationException("Native story description template missing.");
                    description = CreatePuzzleDescription(story, body.transform);
                }
                option.Configure(n, value, description);
                items.Add(option);
            }
            _runtime.Trace("native_accessibility_append", "category=9 items=" + FirstItem + "," + (FirstItem + 1) + "," + (FirstItem + 2));
        }

        internal static Text CreatePuzzleDescription(optionStory story, Transform parent)
        {
            var warnings = (System.Collections.IList)NativeFields.Get(story, "warning_text"); var warning = (Text)warnings[0]; var press = (Text)warnings[1];
            Text description = UnityEngine.Object.Instantiate(warning, parent, false); description.name = "AccessibilityPuzzleDescription";
            // The description height is three times the gap between the two warning texts: at y
            // -100 and -140 the gap is 40 and the height 120.
            var r = description.rectTransform; var gap = Math.Abs(warning.rectTransform.anchoredPosition.y - press.rectTransform.anchoredPosition.y);
            // Moving up by height × (1 - pivot.y) before setting the pivot to the top keeps the
            // top edge in place; with pivot 0.5 and height 40 the text moves up 20.
            r.anchoredPosition += new Vector2(0f, r.sizeDelta.y * (1f - r.pivot.y)); r.pivot = new Vector2(r.pivot.x, 1f); r.sizeDelta = new Vector2(r.sizeDelta.x, gap * 3f);
            description.alignment = TextAnchor.UpperLeft; description.horizontalOverflow = HorizontalWrapMode.Wrap; description.verticalOverflow = VerticalWrapMode.Truncate;
            description.resizeTextForBestFit = true; description.resizeTextMinSize = 18; description.resizeTextMaxSize = warning.fontSize; description.raycastTarget = false; description.gameObject.SetActive(true);
            return description;
        }

        // Scales the category mask vertically for the small option layout.
        internal void Layout(optionCtrl owner, optionCtrl.OptionType type)
        {
            // Calls for another owner, or before Ensure has run, are ignored.
            if (_category == null || _owner != owner) return;
            Transform mask = _category.transform.parent;
            // The small layout scales the saved height by 32/36, about 0.89; because it starts
            // from the saved scale, repeated calls do not compound.
            float scale = type == optionCtrl.OptionType.Small ? 32f / 36f : 1f;
            mask.localScale = new Vector3(_categoryScale.x, _categoryScale.y * scale, _categoryScale.z);
            Canvas.ForceUpdateCanvases();
        }

        internal void InitCategory(optionCategoryItem owner)
        {
            // Loads the menu background sprite into the entry's renderer, stores the loader in
            // m_abBg and sets the localized category title.
            var bg = new AssetBundleSprite { sprite_renderer_ = (SpriteRenderer)NativeFields.Get(owner, "m_Bg") }; bg.load("/menu/optionLA/", "option_list_menu_bg", false);
            Set(owner, "m_abBg", bg); ((Text)NativeFields.Get(owner, "m_Text")).text = _runtime.Messages.Get("a11y.title");
        }

        /// <summary>
        /// When category is false, id must index one of the added items, since that entry is cast
        /// to AccessibilityOptionItem.
        /// </summary>
        internal void Description(optionCtrl owner, bool category, int id)
        {
            ((textKeyIconCtrl)NativeFields.Get(owner, "key_icon_")).keyIconActiveSet(false);
            var texts = (System.Collections.IList)NativeFields.Get(owner, "title_back_text_");
            string value = category ? _runtime.Messages.Get("a11y.description") : ((AccessibilityOptionItem)((System.Collections.IList)NativeFields.Get(owner, "option_item_"))[id]).Description;
            bool hasControl = !category && ((AccessibilityOptionItem)((System.Collections.IList)NativeFields.Get(owner, "option_item_"))[id]).DescriptionControl != null;
            // Only the first back text shows the description; if the item already has its own
            // description control, every back text is cleared so the text is not shown twice.
            for (int i = 0; i < texts.Count; ++i) ((Text)texts[i]).text = i == 0 && !hasControl ? value : string.Empty;
        }

        /// <summary>
        /// A Type owner means a static field, set with a null target; any other owner is an
        /// instance. The base-type walk is needed because DeclaredOnly searches one type at a time,
        /// and MissingFieldException is thrown if no type in the chain declares the name.
        /// </summary>
        internal static void Set(object owner, string name, object value)
        {
            Type t = owner as Type ?? owner.GetType();
            for (Type current = t; current != null; current = current.BaseType)
            {
                FieldInfo f = current.GetField(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                if (f != null) { f.SetValue(owner as Type == null ? owner : null, value); return; }
            }
            throw new MissingFieldException(t.FullName, name);
        }

        /// <summary>
        /// The static category lists are restored first because they do not depend on an owner.
        /// </summary>
        public void Dispose()
        {
            if (_originalCats != null) Set(typeof(optionCtrl), "useCats", _originalCats);
            if (_owner != null)
            {
                if (_originalRanges != null) Set(_owner, "cat2optionItemRange", _originalRanges);
                var cats = (System.Collections.Generic.List<optionCategoryItem>)NativeFields.Get(_owner, "categoryItem"); cats.Remove(_category);
                var items = (System.Collections.Generic.List<optionItem>)NativeFields.Get(_owner, "option_item_");
                // The list is trimmed only when it holds one to three items beyond the native 38,
                // so only appended entries are removed.
                if (items.Count > FirstItem && items.Count <= FirstItem + 3) items.RemoveRange(FirstItem, items.Count - FirstItem);
                if (_category != null) _category.transform.parent.localScale = _categoryScale;
            }
            // Destroy is deferred, whereas the component swap in Ensure uses DestroyImmediate.
            foreach (var go in _objects) if (go != null) UnityEngine.Object.Destroy(go);
            _objects.Clear(); _owner = null;
        }
    }
}
