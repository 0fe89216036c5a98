// Stand-in for the game's 3D evidence viewer (Assembly-CSharp): the turn used by the vase screen.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class evidenceObjectManager : MonoBehaviour
{
    /// <summary>Turns the shown model by the given degrees around x, y and z.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddRotate(float x, float y, float z)
    {
        if (get_operate_trans != null)
            get_operate_trans.localEulerAngles = get_operate_trans.localEulerAngles + new Vector3(x, y, z);
    }
}
