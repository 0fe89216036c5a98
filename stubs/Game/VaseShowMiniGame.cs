// Stand-in for the game's vase turning screen (Assembly-CSharp): turn the 3D vase until it matches an answer pose.
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class VaseShowMiniGame : MonoBehaviour
{
    public static VaseShowMiniGame instance;

    public GameObject body_;
    public GameObject vase_camera_;
    /// <summary>The vase model; its local Euler angles are the pose.</summary>
    public GameObject vase_;
    public evidenceObjectManager evidence_manager_;
    /// <summary>The two accepted poses and the per-axis tolerance, in degrees.</summary>
    public Vector3 answer_rotate_1_;
    public Vector3 answer_rotate_2_;
    public Vector3 safe_range_ = new Vector3(5f, 5f, 5f);

    /// <summary>Touch down, drag and release handlers; the drag turns the vase.</summary>
    private Action<Vector3>[] touch_events_;
    private Vector3 touch_pos_;

    void Awake() { instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Init()
    {
        instance = this;
        InitTouch();
        StartCoroutine(VaseShowMain());
    }

    /// <summary>Shows the vase one frame after Init, turns it until Ok, then hides it.</summary>
    private IEnumerator VaseShowMain()
    {
        yield return null;
        body_.SetActive(true);
        vase_camera_.SetActive(true);
        while (true)
        {
            yield return null;
            if (padCtrl.instance.GetKeyDown(KeyType.Ok)) break;
            InputRotateKey();
        }
        vase_camera_.SetActive(false);
        body_.SetActive(false);
    }

    /// <summary>The left stick turns the vase around x and y.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InputRotateKey()
    {
        Vector2 axis = padCtrl.instance.axis_pos_L;
        evidence_manager_.AddRotate(axis.y * 2f, -axis.x * 2f, 0f);
    }

    private void InitTouch()
    {
        touch_events_ = new Action<Vector3>[]
        {
            pos => { touch_pos_ = pos; },
            pos => { evidence_manager_.AddRotate(pos.y - touch_pos_.y, touch_pos_.x - pos.x, 0f); touch_pos_ = pos; },
            pos => { touch_pos_ = pos; },
        };
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void end()
    {
        body_.SetActive(false);
    }
}
