// Stand-in for the game's scientific investigation (Assembly-CSharp): a cursor over a 3D evidence model.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class scienceInvestigationCtrl : MonoBehaviour
{
    public static scienceInvestigationCtrl instance;

    public bool is_play;
    public bool is_play_ready;
    public bool active;
    public bool active_cursor;
    public bool active_message;
    public bool called_check;
    public bool called_back;
    public bool called_present;
    public bool is_ending_failed;
    public GameObject body;
    public evidenceObjectManager evidence_manager;
    /// <summary>Collider index under the cursor, -1 for none (set by ChangeGuideIconSprite).</summary>
    public int hit_point_index = -1;
    /// <summary>Collider indexes already examined; the cursor shows frame 3 on them.</summary>
    public List<int> checked_list = new List<int>();

    /// <summary>The cursor sprite; it lives on a plane in front of camera_.</summary>
    AssetBundleSprite cursor_;
    Camera camera_;
    RectTransform movable_area_;
    Rect taboo_area_;
    float guide_limit_;
    /// <summary>Screen-x offset between the cursor and the ray that picks the model.</summary>
    float ray_adjust_x_;
    bool is_drag_;
    bool is_cursor_drag_;
    bool is_cursor_down_;

    void Awake() { instance = this; }

    /// <summary>
    /// The collider index under the cursor: the ray from camera_ through the cursor (shifted by ray_adjust_x_)
    /// against the bounds of each collider of the shown model; the nearest wins; -1 for none.
    /// </summary>
    public int GetSelectingCheckIndex()
    {
        if (camera_ == null || cursor_ == null || evidence_manager == null) return -1;
        Vector3 screen = camera_.WorldToScreenPoint(cursor_.transform.position);
        screen.x += ray_adjust_x_;
        Ray ray = camera_.ScreenPointToRay(screen);
        int index = -1;
        float nearest = float.MaxValue;
        foreach (StModelSet set in evidence_manager.evidences_)
        {
            if (!set.active || set.model_ == null) continue;
            HitModel(set.model_, ray, ref index, ref nearest);
            HitModel(set.hit_, ray, ref index, ref nearest);
        }
        return index;
    }

    static void HitModel(GameObject root, Ray ray, ref int index, ref float nearest)
    {
        if (root == null || !root.activeInHierarchy) return;
        foreach (MeshCollider collider in root.GetComponentsInChildren<MeshCollider>())
        {
            if (!collider.enabled || collider.sharedMesh == null) continue;
            string name = collider.transform.name;
            if (name.Contains("nuki") || name.Contains("nuke")) continue;
            Transform t = collider.transform;
            Vector3 origin = t.InverseTransformPoint(ray.origin);
            Vector3 direction = t.InverseTransformPoint(ray.origin + ray.direction) - origin;
            Bounds b = collider.sharedMesh.bounds;
            float enter;
            if (!RayBox(origin, direction, b.min, b.max, out enter)) continue;
            float distance = Vector3.Distance(ray.origin, t.TransformPoint(origin + direction * enter));
            if (distance >= nearest) continue;
            nearest = distance;
            index = 0;
            foreach (char c in name)
            {
                if (c >= '0' && c <= '9') { index = c - '1'; break; }
            }
        }
    }

    static bool RayBox(Vector3 origin, Vector3 direction, Vector3 min, Vector3 max, out float enter)
    {
        float[] o = { origin.x, origin.y, origin.z }, d = { direction.x, direction.y, direction.z };
        float[] lo = { min.x, min.y, min.z }, hi = { max.x, max.y, max.z };
        float near = float.MinValue, far = float.MaxValue;
        for (int axis = 0; axis < 3; axis++)
        {
            if (System.Math.Abs(d[axis]) < 1e-9f)
            {
                if (o[axis] < lo[axis] || o[axis] > hi[axis]) { enter = 0; return false; }
                continue;
            }
            float t0 = (lo[axis] - o[axis]) / d[axis], t1 = (hi[axis] - o[axis]) / d[axis];
            if (t0 > t1) { float swap = t0; t0 = t1; t1 = swap; }
            near = System.Math.Max(near, t0);
            far = System.Math.Min(far, t1);
        }
        enter = near < 0f ? 0f : near;
        return near <= far && far >= 0f;
    }

    /// <summary>Updates hit_point_index and the cursor frame (0 nothing, 1 a point, 3 an examined point).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChangeGuideIconSprite()
    {
        hit_point_index = GetSelectingCheckIndex();
        if (cursor_ == null) return;
        cursor_.sprite_no_ = hit_point_index < 0 ? 0 : checked_list.Contains(hit_point_index) ? 3 : 1;
        if (cursor_.sprite_renderer_ != null && cursor_.sprite_data_ != null)
        {
            cursor_.sprite_renderer_.sprite = cursor_.sprite_data_[cursor_.sprite_no_];
        }
    }

    /// <summary>The main input state: the cursor is live and its frame follows what it points at.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator StateMainInputCoroutine()
    {
        is_play = true;
        is_play_ready = true;
        active = true;
        active_cursor = true;
        while (is_play)
        {
            ChangeGuideIconSprite();
            yield return null;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Close(bool is_back)
    {
        active_cursor = false;
        is_play = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Release()
    {
        is_play_ready = false;
        active = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void end()
    {
        is_play = false;
        is_play_ready = false;
        active = false;
    }
}
