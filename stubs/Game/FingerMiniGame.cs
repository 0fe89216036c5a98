// Stand-in for the game's fingerprint minigame (Assembly-CSharp): choose a finger, dust it with powder, compare it with the suspects.
using System.Collections;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public partial class FingerMiniGame : MonoBehaviour
{
    /// <summary>One finger polygon of a print sheet.</summary>
    public partial class FingerRow
    {
        public INSPECT_DATA finger_inspect;
        /// <summary>0 or 1: in sheet 0 the row counts only when it equals the scenario flag.</summary>
        public byte hit;
        /// <summary>Index into chk_inf_finger.</summary>
        public byte init_finger;
    }

    /// <summary>One print sheet (one per game_id).</summary>
    public partial class FingerInfo
    {
        public FingerRow[] ptbl;
    }

    public static FingerMiniGame instance;
    /// <summary>Print sheets; sheet 0 holds three fingers, the middle one only after the second print message.</summary>
    public static FingerInfo[] finger_info =
    {
        new FingerInfo
        {
            ptbl = new[]
            {
                Row(400, 300, 520, 500, 0),
                Row(600, 280, 720, 480, 1),
                Row(800, 300, 920, 500, 0),
            }
        },
    };
    /// <summary>Clear checks: 2 times 15 stamps reveal a print.</summary>
    public static MG_CHECK_INFO[] chk_inf_finger =
    {
        new MG_CHECK_INFO { ptbl = new[] { new MG_CHECK_INFO.Table { min_cnt = 2 } } },
    };

    /// <summary>The people whose prints can be compared: a name and a line about each.</summary>
    static readonly string[][] comp_people_ = { new[] { "Ann Reed", "The neighbour" }, new[] { "Bo Hart", "The shop owner" } };
    /// <summary>The person who left the print.</summary>
    const int comp_answer_ = 1;

    public bool is_running;
    public int game_id;

    /// <summary>Per sheet: where and how large the sheet is drawn on screen.</summary>
    public Vector2[] select_finger_offset_ = { Vector2.zero };
    public Vector2[] select_finger_scale_ = { Vector2.one };
    public int finger_index_;
    public byte[] mask_data_;
    public int mask_width_;
    public int mask_height_;
    public RenderTexture render_texture_;
    public Material render_material_;
    public Sprite[] powder_sprites_;
    public int score_;
    public bool comp_hit_;
    public int comp_cursor_;
    public Text[] info_texts_;
    public GameObject main_root_;
    public GameObject comp_main_root_;

    void Awake() { instance = this; }

    static FingerRow Row(int left, int top, int right, int bottom, byte hit)
    {
        return new FingerRow
        {
            finger_inspect = new INSPECT_DATA
            {
                x0 = (ushort)left, y0 = (ushort)top, x1 = (ushort)right, y1 = (ushort)top,
                x2 = (ushort)right, y2 = (ushort)bottom, x3 = (ushort)left, y3 = (ushort)bottom,
            },
            hit = hit,
            init_finger = 0,
        };
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Init(ushort id)
    {
        game_id = id;
        finger_index_ = 0;
        score_ = 0;
        comp_cursor_ = 0;
        comp_hit_ = false;
        StartCoroutine(ProcCoroutine());
    }

    private IEnumerator ProcCoroutine()
    {
        is_running = true;
        yield return TutorialCoroutine(0);
        yield return SelectCoroutine();
        LoadMainCoroutineData();
        yield return MainCoroutine();
        yield return CompMainCoroutine();
        is_running = false;
    }

    /// <summary>Shows the select guide, moves the cursor and waits for Ok on a finger polygon; finger_index_ becomes that row.</summary>
    private IEnumerator SelectCoroutine()
    {
        keyGuideCtrl.instance.open(keyGuideBase.Type.fingerprint1);
        while (true)
        {
            yield return null;
            MiniGameCursor.instance.Process();
            if (padCtrl.instance.GetKeyDown(KeyType.Ok))
            {
                int hit = SelectedFinger();
                if (hit >= 0)
                {
                    finger_index_ = hit;
                    break;
                }
            }
        }
    }

    private int SelectedFinger()
    {
        FingerRow[] rows = finger_info[game_id].ptbl;
        var points = new GSPoint4[rows.Length];
        for (int i = 0; i < rows.Length; i++)
        {
            INSPECT_DATA d = rows[i].finger_inspect;
            points[i] = new GSPoint4(d.x0, d.y0, d.x1, d.y1, d.x2, d.y2, d.x3, d.y3);
        }
        var converted = new System.Collections.Generic.List<GSPoint4>(
            MiniGameGSPoint4Hit.ConvertPoint(points, select_finger_offset_[game_id], select_finger_scale_[game_id]));
        Vector3 p = MiniGameCursor.instance.cursor_position;
        return MiniGameGSPoint4Hit.CheckHit(new GSRect((short)p.x, (short)p.y, 4, 4), converted.ToArray());
    }

    /// <summary>Shows the dusting guide; the cursor moves, Ok dusts under it, B blows; ends with a blow once the print is clear.</summary>
    private IEnumerator MainCoroutine()
    {
        main_root_.SetActive(true);
        keyGuideCtrl.instance.open(keyGuideBase.Type.fingerprint2);
        while (true)
        {
            yield return null;
            MiniGameCursor.instance.Process();
            if (padCtrl.instance.GetKeyDown(KeyType.Ok))
            {
                Vector3 p = MiniGameCursor.instance.cursor_position;
                DropPowder((int)p.x, (int)p.y);
            }
            else if (padCtrl.instance.GetKeyDown(KeyType.B))
            {
                yield return Blow(false);
                if (CheckClear()) break;
            }
        }
        main_root_.SetActive(false);
    }

    /// <summary>Shows the compare guide; Left/Right choose a person, Ok compares; ends on a match.</summary>
    private IEnumerator CompMainCoroutine()
    {
        comp_main_root_.SetActive(true);
        keyGuideCtrl.instance.open(keyGuideBase.Type.fingerprint3);
        UpdateCompCursor();
        while (true)
        {
            yield return null;
            int count = comp_people_.Length;
            if (padCtrl.instance.GetKeyDown(KeyType.Left))
            {
                comp_cursor_ = (comp_cursor_ + count - 1) % count;
                UpdateCompCursor();
            }
            else if (padCtrl.instance.GetKeyDown(KeyType.Right))
            {
                comp_cursor_ = (comp_cursor_ + 1) % count;
                UpdateCompCursor();
            }
            else if (padCtrl.instance.GetKeyDown(KeyType.Ok))
            {
                yield return ComparisonCoroutine();
                yield return CompResultMessageCoroutine();
                if (comp_hit_) break;
            }
        }
        comp_main_root_.SetActive(false);
    }

    /// <summary>The scan over the chosen person's print: it matches when that person left the print.</summary>
    private IEnumerator ComparisonCoroutine()
    {
        yield return null;
        comp_hit_ = comp_cursor_ == comp_answer_;
    }

    private IEnumerator TutorialCoroutine(int no)
    {
        yield return null;
    }

    /// <summary>Blows the loose powder away; a demonstration blow only shows the effect.</summary>
    private IEnumerator Blow(bool demo)
    {
        yield return null;
    }

    /// <summary>Shows the result message until Ok closes it.</summary>
    private IEnumerator CompResultMessageCoroutine()
    {
        do yield return null;
        while (!padCtrl.instance.GetKeyDown(KeyType.Ok));
    }

    private IEnumerator CompResultMessage_U_Coroutine()
    {
        yield return null;
    }

    /// <summary>Prepares the dusting target of the chosen finger.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LoadMainCoroutineData()
    {
        if (render_texture_ == null) render_texture_ = new RenderTexture(mask_width_, mask_height_, 0);
    }

    /// <summary>Stamps one powder sprite centred on (x, y) into the dusting target.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DropPowder(int x, int y)
    {
        Rect brush = powder_sprites_[0].rect;
        RenderTexture previous = RenderTexture.active;
        GL.PushMatrix();
        GL.LoadPixelMatrix(0, render_texture_.width, render_texture_.height, 0);
        Graphics.SetRenderTarget(render_texture_);
        Graphics.DrawTexture(new Rect(x - brush.width / 2, y - brush.height / 2, brush.width, brush.height),
            Texture2D.whiteTexture, new Rect(0, 0, 1, 1), 0, 0, 0, 0, Color.white, render_material_);
        Graphics.SetRenderTarget(previous);
        GL.PopMatrix();
        score_++;
    }

    /// <summary>Shows the chosen person's lines in the info texts.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateCompCursor()
    {
        if (info_texts_ == null) return;
        for (int i = 0; i < info_texts_.Length; i++)
            info_texts_[i].text = i < comp_people_[comp_cursor_].Length ? comp_people_[comp_cursor_][i] : "";
    }

    /// <summary>Clear once the score reaches the finger's minimum count times 15.</summary>
    private bool CheckClear()
    {
        int mask = finger_info[game_id].ptbl[finger_index_].init_finger;
        return score_ >= (int)(chk_inf_finger[mask].ptbl[0].min_cnt * 15f);
    }
}
