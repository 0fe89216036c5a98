/*
 * Draws the braille puzzle as a full-screen Unity UI overlay: a page of cells, a pool of source
 * tokens and two cell actions, with the focused spot highlighted. The canvas, the panel and five
 * fixed texts are built on the first Render and reused after that. Each later Render destroys the
 * previous tiles and labels and rebuilds them from the DyingMessageState passed in. Hide only
 * deactivates the root, while Dispose destroys it so that the next Render builds it afresh.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Soltaza.Accessibility.Ui
{
    internal sealed class DyingMessageView : IDisposable
    {
        /// <summary>
        /// _items holds only the objects made during a render; the fixed texts stay outside it.
        /// </summary>
        private GameObject _root, _panel; private Text _title, _status, _help, _left, _right; private Font _font; private readonly List<GameObject> _items=new List<GameObject>();
        internal bool Visible { get { return _root != null && _root.activeSelf; } }
        internal void Hide() { if (_root != null) _root.SetActive(false); }
        /// <summary>
        /// Positions are anchored at the top left with y counted downward, so y is negated for
        /// anchoredPosition.
        /// </summary>
        private static Text TextAt(Transform parent, Font font, string name, float x, float y, float w, float h, int size)
        { GameObject g = new GameObject(name, typeof(RectTransform), typeof(Text)); g.transform.SetParent(parent, false); RectTransform r = g.GetComponent<RectTransform>(); r.anchorMin = r.anchorMax = new Vector2(0f, 1f); r.pivot = new Vector2(0f, 1f); r.anchoredPosition = new Vector2(x, -y); r.sizeDelta = new Vector2(w, h); Text t = g.GetComponent<Text>(); t.font = font; t.fontSize = size; t.color = Color.white; t.raycastTarget = false; t.supportRichText = false; t.horizontalOverflow = HorizontalWrapMode.Wrap; t.verticalOverflow = VerticalWrapMode.Truncate; return t; }
        /// <summary>
        /// Colour shows focus first, then filled or empty. The token sprite appears only on filled
        /// tiles and sits below the strip used by the number label.
        /// </summary>
        private GameObject Tile(float x, float y, bool focused, bool filled, Sprite sprite, string label)
        { GameObject g = new GameObject("Dot", typeof(RectTransform), typeof(Image)); g.transform.SetParent(_panel.transform, false); RectTransform r = g.GetComponent<RectTransform>(); r.anchorMin = r.anchorMax = new Vector2(0f, 1f); r.pivot = new Vector2(0f, 1f); r.anchoredPosition = new Vector2(x, -y); r.sizeDelta = new Vector2(92f, 92f); Image image = g.GetComponent<Image>(); image.color = focused ? new Color(.08f, .48f, .75f, 1f) : filled ? new Color(.25f, .30f, .40f, 1f) : new Color(.09f, .12f, .18f, 1f); image.raycastTarget = false; TextAt(g.transform, _font, "Number", 4f, 2f, 84f, 26f, 22).text = label; if (sprite != null && filled) { GameObject p = new GameObject("NativePoint", typeof(RectTransform), typeof(Image)); p.transform.SetParent(g.transform, false); RectTransform pr = p.GetComponent<RectTransform>(); pr.anchorMin = new Vector2(.18f,.08f); pr.anchorMax = new Vector2(.82f,.70f); pr.offsetMax = pr.offsetMin = Vector2.zero; Image pi = p.GetComponent<Image>(); pi.sprite = sprite; pi.preserveAspect = true; pi.raycastTarget = false; } _items.Add(g); return g; }
        /// <summary>
        /// Area 0 is the grid, 1 the pool and 2 the actions. Each cell spans two grid columns (dots
        /// 1–3, then dots 4–6), so grid paging is column / 2 / 4 * 4: column 9 gives cell 4, and
        /// the page shows cells 4–7. Outside the grid, the last four cells are shown. Dot d of cell
        /// c is placed at x = 35 + 235·(c − first) + 102·(d / 3) and y = 180 + 104·(d % 3), so cell
        /// 5 with dot index 4 on that page sits at 372, 284. Pool tokens stack three per column and
        /// look empty once they are used.
        /// </summary>
        internal void Render(Font font, UiMessages m, DyingMessageState state, Sprite[] sources, int area, int column, int row, int action, string status, string help)
        { if (_root == null) { _font = font; _root = new GameObject("SoltazaDyingMessageBraille", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler)); Canvas canvas = _root.GetComponent<Canvas>(); canvas.renderMode = RenderMode.ScreenSpaceOverlay; canvas.sortingOrder = 32750; CanvasScaler scaler = _root.GetComponent<CanvasScaler>(); scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize; scaler.referenceResolution = new Vector2(1920f, 1080f); _panel = new GameObject("Puzzle", typeof(RectTransform), typeof(Image)); _panel.transform.SetParent(_root.transform, false); RectTransform r=_panel.GetComponent<RectTransform>(); r.anchorMin=new Vector2(.03f,.16f); r.anchorMax=new Vector2(.97f,.94f); r.offsetMin=r.offsetMax=Vector2.zero; _panel.GetComponent<Image>().color=new Color(.015f,.025f,.045f,1f); _panel.GetComponent<Image>().raycastTarget=false; _title=TextAt(_panel.transform,font,"Title",35,20,1700,65,36); _left=TextAt(_panel.transform,font,"Left",35,100,920,55,30); _right=TextAt(_panel.transform,font,"Right",1070,100,680,55,30); _status=TextAt(_panel.transform,font,"Status",35,565,1700,80,30); _help=TextAt(_panel.transform,font,"Help",35,660,1700,170,23);} _root.SetActive(true); foreach(GameObject g in _items)UnityEngine.Object.Destroy(g); _items.Clear(); _title.text=m.Get("dying.title"); _left.text=m.Get("dying.grid"); _right.text=m.Get("dying.pool"); _status.text=status; _help.text=help; int first = area==0 ? (column/2/4)*4 : Math.Max(0,state.CellCount-4), last=Math.Min(state.CellCount,first+4); for(int c=first;c<last;c++) for(int d=0;d<6;d++) { int token=state.At(c,d); Tile(35+(c-first)*235+(d/3)*102,180+(d%3)*104,area==0&&column==c*2+(d/3)&&row==d%3,token>=0,token<0?null:sources[token],(c+1)+":"+(d+1)); } for(int t=0;t<state.SourceCount;t++) Tile(1070+(t/3)*125,180+(t%3)*104,area==1&&column==t/3&&row==t%3,!state.Used(t),sources[t],(t+1).ToString()); Text add=TextAt(_panel.transform,font,"AddCell",35,500,410,45,27); add.text=(area==2&&action==0?"> ":"")+m.Get("dying.add"); _items.Add(add.gameObject); Text remove=TextAt(_panel.transform,font,"RemoveCell",470,500,470,45,27); remove.text=(area==2&&action==1?"> ":"")+m.Get("dying.remove-cell"); _items.Add(remove.gameObject); }
        /// <summary>
        /// The tiles are children of the root and are destroyed with it, so only the list needs
        /// clearing.
        /// </summary>
        public void Dispose() { if (_root != null) UnityEngine.Object.Destroy(_root); _root=null; _items.Clear(); }
    }
}
